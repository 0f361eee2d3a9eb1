/*
 * Checks CryptoLib's certificate helpers against the fixed test PKI. It covers reading a
 * certificate back from a file URL, matching issuers, checking validity dates, trusting chains,
 * converting decimal serials to hex and reading an entry of QuavoTec.xml. Inputs come from
 * Pki.Cert as base64 DER.
 */
using System;
using System.IO;
using Xunit;

namespace MiteRel.Tests
{
    public class CertificateTests
    {
        private readonly CryptoLib lib = new CryptoLib();

        [Fact]
        public void CertificateIsReadFromAUrl()
        {
            string file = Path.GetTempFileName();
            string pem = "-----BEGIN CERTIFICATE-----\n" + Pki.Cert("signer") + "\n-----END CERTIFICATE-----\n";
            File.WriteAllText(file, pem);

            // The file's PEM text comes back unchanged, not re-encoded as base64 DER.
            Assert.Equal(pem, lib.GetCertificate(new Uri(file).AbsoluteUri));
            File.Delete(file);
        }

        [Fact]
        public void AuthorityIsTheIssuer()
        {
            Assert.True(lib.CheckCerAuthority(Pki.Cert("signer"), Pki.Cert("ca")));
            Assert.False(lib.CheckCerAuthority(Pki.Cert("signer"), Pki.Cert("other")));
            // Text that is not a certificate gives false; an exception would fail this assertion.
            Assert.False(lib.CheckCerAuthority("not a certificate", Pki.Cert("ca")));
        }

        [Fact]
        public void ValidityIsBetweenTheCertificateDates()
        {
            Assert.True(lib.CheckCerValidity(Pki.Cert("signer"), DateTime.Now));
            // The dates 2020 and 2200 lie on either side of the signer's validity window, so both
            // bounds are tested.
            Assert.False(lib.CheckCerValidity(Pki.Cert("signer"), new DateTime(2020, 1, 1)));
            Assert.False(lib.CheckCerValidity(Pki.Cert("signer"), new DateTime(2200, 1, 1)));
        }

        [Fact]
        public void OnlyATrustedChainVerifies()
        {
            Assert.True(lib.VerifyCertificate(Pki.Cert("ca")));
            Assert.False(lib.VerifyCertificate(Pki.Cert("other")));
        }

        [Fact]
        public void DecimalSerialBecomesHex()
        {
            // Worked example: 14283006751596033 = 0x32BE51A7C0DE01, and the result comes back in
            // uppercase hex digits.
            Assert.Equal(Pki.Serial, CryptoLib.DecToHex("14283006751596033"));
        }

        [Fact]
        public void ConfigReadsTheServerAndTheCertificateEntry()
        {
            CryptoLib.Config config = lib.LoadConfig("1");

            Assert.Equal("localhost", config.ldapServer);
            Assert.Equal("10389", config.ldapPort);
            Assert.Equal(Pki.Issuer, config.cer_issuer);
            Assert.Equal(Pki.Serial, config.cer_serial);
            Assert.Equal(1, config.cer_select);
            Assert.Equal(0, config.detached);
            Assert.Equal(2, config.cer_include);
            Assert.Equal(Pki.Sha256, config.hash_oid);
            // A null entry id still yields a Config object, with cer_issuer left null rather than
            // an exception.
            Assert.Null(lib.LoadConfig(null).cer_issuer);
        }
    }
}
