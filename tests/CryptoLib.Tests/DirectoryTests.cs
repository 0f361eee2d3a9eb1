/*
 * Checks CryptoLib's LDAP lookups and LDAP-backed verification against a local directory whose
 * entries hold the signer's and the CA's certificates. Lookups go by the config entry, by explicit
 * server arguments or by decimal serial. Verification without a certificate argument fetches the
 * signer from the directory. The last test turns saveLdapSearchResult on, so a found certificate
 * is kept in the CurrentUser My store and served from there when the directory cannot be reached.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace MiteRel.Tests
{
    // Against the directory that tests/run.sh starts: localhost:10389, holding the signer's and the CA's certificates.
    public class DirectoryTests
    {
        private const string Server = "localhost", Port = "10389", SearchDn = "cn=Certificates";
        private const string User = "cn=admin,cn=Certificates", Password = "secret";

        private readonly CryptoLib lib = new CryptoLib();

        [Fact]
        public void CertificateIsFoundByIssuerAndSerial()
        {
            Assert.Equal(Pki.Cert("signer"), lib.GetCertificate(Pki.Serial, "1"));
            // The CA's serial in lower case still finds its certificate, so serials are matched
            // regardless of case.
            Assert.Equal(Pki.Cert("ca"), lib.GetCertificate(Pki.Issuer, Pki.CaSerial.ToLower(), "1"));
            Assert.Equal(Pki.Cert("signer"), lib.GetCertificateWithDecSerial(Server, Port, SearchDn, User, Password, Pki.Issuer, "14283006751596033"));
            // An unknown serial gives an empty string.
            Assert.Equal("", lib.GetCertificate(Pki.Issuer, "0BADC0DE", "1"));
        }

        [Fact]
        public void CmsIsVerifiedWithTheSignerFromTheDirectory()
        {
            string signature = lib.SignData("payment 100.00", "1");

            Assert.Equal("verified", lib.VerifyData("payment 100.00", signature));
            // Without a certificate argument a failed check gives bare "not verified", unlike the
            // overloads that take a certificate and append a reason.
            Assert.Equal("not verified", lib.VerifyData("payment 900.00", signature));
            Assert.Equal("verified", lib.VerifyData("payment 100.00", signature, Server, Port, SearchDn, User, Password));
            // the signer is not below the CA's entry
            Pki.WithConfig(">cn=Certificates<", ">cn=Test CA,cn=Certificates<",
                () => Assert.Equal("not verified", lib.VerifyData("payment 100.00", signature)));
        }

        [Fact]
        public void TransportDataIsVerifiedWithTheSignerFromTheDirectory()
        {
            string signature = lib.SignTransportData("Ödəniş 100 ₼", "1");

            Assert.Equal("verified", lib.VerifyTransportData("Ödəniş 100 ₼", signature));
            // Empty user and password still find the signer here, and a changed amount fails with
            // a reason appended.
            Assert.StartsWith("not verified: ", lib.VerifyTransportData("Ödəniş 900 ₼", signature, Server, Port, SearchDn, "", ""));
            // A search base below the CA's entry misses the signer, and the verdict carries the
            // fixed reason text shown.
            Assert.Equal("not verified: Sertifikat LDAP direktoriyasında tapılmadı",
                lib.VerifyTransportData("Ödəniş 100 ₼", signature, Server, Port, "cn=Test CA," + SearchDn, "", ""));
        }

        [Fact]
        public void SavedSearchResultIsKeptInTheStoreAndReadFromThere()
        {
            // The store is shared across tests and runs, so the CA copy is removed before and
            // after to start and end without a saved certificate.
            RemoveFromMyStore(Pki.CaSerial);
            try
            {
                Pki.WithConfig("<saveLdapSearchResult>0<", "<saveLdapSearchResult>1<", () =>
                {
                    // This first lookup reaches the directory and, with saving on, leaves the CA
                    // certificate in the store.
                    Assert.Equal(Pki.Cert("ca"), lib.GetCertificate(Pki.Issuer, Pki.CaSerial, "1"));
                    // no directory listens on port 1: the certificate comes from the store
                    Assert.Equal(Pki.Cert("ca"), lib.GetCertificate(Server, "1", SearchDn, "", "", Pki.Issuer, Pki.CaSerial));
                });
            }
            finally
            {
                RemoveFromMyStore(Pki.CaSerial);
            }
        }

        private static void RemoveFromMyStore(string serial)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // validOnly false also matches expired or untrusted copies, so every stored
            // certificate with that serial is removed.
            foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false))
            {
                store.Remove(cert);
            }
            store.Close();
        }
    }
}
