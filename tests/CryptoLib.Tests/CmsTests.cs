/*
 * Signs and verifies CMS messages through CryptoLib with the test signer's key from the
 * CurrentUser My store, then checks the verdict strings. The tests cover detached and attached
 * signatures, signing by explicit issuer and serial or by a QuavoTec.xml entry, reading signer and
 * digest facts back from a message, UTF-8 transport signing, and an envelope round trip.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Text;
using Xunit;

namespace MiteRel.Tests
{
    public class CmsTests
    {
        private readonly CryptoLib lib = new CryptoLib();

        [Fact]
        public void DetachedSignatureByIssuerAndSerialVerifiesOnlyTheSignedData()
        {
            // With the last argument 0 the signature is detached, so VerifyData needs the data
            // again; changed data gives a verdict that starts with "not verified: ".
            string signature = lib.SignData("payment 100.00", Pki.Issuer, Pki.Serial, 1, 2, Pki.Sha256, 0);

            Assert.Equal("verified", lib.VerifyData("payment 100.00", signature, Pki.Cert("signer")));
            Assert.StartsWith("not verified: ", lib.VerifyData("payment 900.00", signature, Pki.Cert("signer")));
        }

        [Fact]
        public void AttachedSignatureCarriesTheData()
        {
            // With 1 the content travels inside the message, so verifying passes an empty string
            // for the data.
            string signature = lib.SignData(Encoding.ASCII.GetBytes("attached"), Pki.Issuer, Pki.Serial, 1, 2, Pki.Sha256, 1);

            SignedCms cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(signature));
            Assert.Equal("attached", Encoding.ASCII.GetString(cms.ContentInfo.Content));
            Assert.Equal("verified", lib.VerifyData("", signature, Pki.Cert("signer")));
        }

        [Fact]
        public void SignatureByCerIdUsesTheConfiguredEntry()
        {
            string signature = lib.SignData("by config", "1");

            Assert.Equal("verified", lib.VerifyData("by config", signature, Pki.Cert("signer")));
            // An unknown serial gives an empty string rather than an exception.
            Assert.Equal("", lib.SignData("x", Pki.Issuer, "0BADC0DE", 1, 2, Pki.Sha256, 0));
        }

        [Fact]
        public void MessageFactsNameTheSignerAndTheHash()
        {
            // The signature OID 1.2.840.113549.1.1.13 is sha512WithRSAEncryption, so the message's
            // digest is SHA-512, whose OID is 2.16.840.1.101.3.4.2.3.
            string signature = lib.SignData("facts", Pki.Issuer, Pki.Serial, 1, 0, "1.2.840.113549.1.1.13", 0);

            Assert.Equal(Pki.Serial, lib.GetCMSSerNum(signature));
            Assert.Equal(Pki.Issuer, lib.GetCMSIssuer(signature));
            Assert.Equal("sha512", lib.GetCMSAlgorithmName(signature));
            Assert.Equal("2.16.840.1.101.3.4.2.3", lib.GetCMSAlgorithmOID(signature));
        }

        [Fact]
        public void TransportDataIsSignedAsUtf8()
        {
            const string text = "Ödəniş məbləği: 100 ₼";
            string signature = lib.SignTransportData(text, "1");

            Assert.Equal("verified", lib.VerifyTransportData(text, signature, Pki.Cert("signer")));
            // A transliterated copy fails, so the characters beyond ASCII are part of the signed
            // bytes.
            Assert.StartsWith("not verified: ", lib.VerifyTransportData("Odenis meblegi: 100", signature, Pki.Cert("signer")));
        }

        [Fact]
        public void EnvelopeOpensWithTheRecipientKeyFromTheStore()
        {
            string envelope = lib.EncryptData("gizli məlumat", Pki.Cert("signer"));

            Assert.Equal("gizli məlumat", lib.DecryptData(envelope));
            // Input that is not an envelope gives the string "error" instead of throwing.
            Assert.Equal("error", lib.DecryptData("AAAA"));
        }
    }
}
