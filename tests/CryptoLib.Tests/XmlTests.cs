/*
 * Exercises CryptoLib's XML signing: XAdES signatures over an ISO 20022 Document node, head.002
 * files with several DataPDUs, and the Block4 and Normalize helpers. Message is a minimal envelope
 * with an AppHdr and a pacs.008 Document. Head002 wraps two copies of it, differing only in
 * amount, in a head.002 BizData payload. Signatures use QuavoTec entry 1 or the test issuer and
 * serial, and verification looks the signer up in the local directory.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Xunit;

namespace MiteRel.Tests
{
    public class XmlTests
    {
        private const string Message =
            "<Message xmlns=\"urn:test:message\">" +
            "<AppHdr xmlns=\"urn:iso:std:iso:20022:tech:xsd:head.001.001.01\"><Fr>BANKAZ22</Fr><To>CBARAZ2X</To></AppHdr>" +
            "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pacs.008.001.08\"><FIToFICstmrCdtTrf>" +
            "<IntrBkSttlmAmt Ccy=\"AZN\">100.00</IntrBkSttlmAmt></FIToFICstmrCdtTrf></Document></Message>";

        /// <summary>
        /// The second DataPDU differs only in its amount, so a change to one PDU can be told apart
        /// from a change to the other.
        /// </summary>
        private static readonly string Head002 =
            "<BizData xmlns=\"urn:iso:std:iso:20022:tech:xsd:head.002.001.01\">" +
            "<PyldDesc><PyldDtls><PyldIdr>P1</PyldIdr></PyldDtls><ApplSpcfcInf></ApplSpcfcInf></PyldDesc>" +
            "<Pyld><DataPDU>" + Message + "</DataPDU><DataPDU>" + Message.Replace("100.00", "250.00") + "</DataPDU></Pyld></BizData>";

        private readonly CryptoLib lib = new CryptoLib();

        [Fact]
        public void SignedMessageVerifiesUntilItChanges()
        {
            string signed = lib.SignXMLDocument(Message, "Document", "1");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signed);
            // The ds:Signature lands as the first child of AppHdr/Sgntr, not beside the signed
            // Document.
            Assert.Equal("Signature", doc["Message"]["AppHdr"]["Sgntr"].FirstChild.LocalName);

            XadesVerificationResult result = lib.VerifyXmlDocumentEx(signed, "Document");
            Assert.Equal("verified", result.Result);
            Assert.Equal(Pki.Issuer, result.Issuer);
            Assert.Equal(Pki.Serial, result.SerialNumber);
            X509Certificate2 signer = new X509Certificate2(Convert.FromBase64String(Pki.Cert("signer")));
            // ValidFrom and ValidTo report the signer certificate's NotBefore and NotAfter.
            Assert.Equal(signer.NotBefore, result.ValidFrom);
            Assert.Equal(signer.NotAfter, result.ValidTo);

            Assert.Equal("not verified", lib.VerifyXmlDocument(signed.Replace(">100.00<", ">900.00<"), "Document"));
            XmlNode signingTime = doc.GetElementsByTagName("SigningTime", "http://uri.etsi.org/01903/v1.3.2#")[0];
            // Changing only SigningTime also fails, so the XAdES SignedProperties are covered by
            // the signature.
            string otherTime = signed.Replace(signingTime.InnerText, "2020-01-01T00:00:00+00:00");
            Assert.Equal("not verified", lib.VerifyXmlDocument(otherTime, "Document", "localhost", "10389", "cn=Certificates", "", ""));
        }

        [Fact]
        public void SigningNeedsTheNodeAndTheAppHdr()
        {
            // Assert.Throws matches the exact type, so CryptoLib throws System.Exception itself,
            // with the missing tag name in the message.
            Exception noNode = Assert.Throws<Exception>(() => lib.SignXMLDocument(Message, "Nothing", Pki.Issuer, Pki.Serial, Pki.Sha256));
            Assert.Equal("Nothing tag-i tapılmadı", noNode.Message);

            string noAppHdr = Message.Replace("AppHdr", "Hdr");
            Exception noHeader = Assert.Throws<Exception>(() => lib.SignXMLDocument(noAppHdr, "Document", Pki.Issuer, Pki.Serial, Pki.Sha256));
            Assert.Equal("AppHdr tag-i tapılmadı", noHeader.Message);
        }

        [Fact]
        public void SignedHead002VerifiesEachDataPduAndThePayload()
        {
            string signed = lib.SignHead002(Head002, Pki.Issuer, Pki.Serial, Pki.Sha256);

            Head002VerificationResult result = lib.VerifyHead002Ex(signed);
            Assert.Equal("verified", result.Result);
            Assert.Equal(Pki.Serial, result.SerialNumber);
            // There is one result per DataPDU, in document order.
            Assert.Equal(2, result.DataPduVerificationResult.Count);
            Assert.All(result.DataPduVerificationResult, pdu => Assert.Equal("verified", pdu.Result));

            Head002VerificationResult changed = lib.VerifyHead002Ex(signed.Replace(">250.00<", ">950.00<"));
            Assert.Equal("not verified", changed.Result);
            // Changing the second PDU's amount fails that PDU and the whole file, while the first
            // PDU still verifies.
            Assert.Equal("not verified", changed.DataPduVerificationResult[1].Result);
            Assert.Equal("verified", changed.DataPduVerificationResult[0].Result);
        }

        [Fact]
        public void Head002SignedByCerIdNeedsApplSpcfcInf()
        {
            // the DataPDUs too are checked with the server given, not with the one of QuavoTec.xml
            Pki.WithConfig("<ldapPort>10389<", "<ldapPort>1<", () =>
                Assert.Equal("verified", lib.VerifyHead002(lib.SignHead002(Head002, "1"), "localhost", "10389", "cn=Certificates", "", "")));

            // Without ApplSpcfcInf, signing by entry id throws an Exception with this message.
            Exception missing = Assert.Throws<Exception>(() => lib.SignHead002(Head002.Replace("ApplSpcfcInf", "Other"), "1"));
            Assert.Equal("ApplSpcfcInf node does not exists !", missing.Message);
        }

        [Fact]
        public void Block4IsReencodedAndXmlNormalized()
        {
            // Worked example: "A\r\nB" loses the CR, and each remaining character A, LF and B is
            // followed by a zero character.
            Assert.Equal("A\0\n\0B\0", lib.ConvBlock4("A\r\nB"));
            // Normalize returns UTF-16LE bytes. Tracing the example: a start tag becomes its name
            // plus "<", text is wrapped in "=", each end tag becomes ">", and the empty c element
            // becomes "c<>".
            Assert.Equal("a<b<=x=>c<>>", Encoding.Unicode.GetString(lib.Normalize("<a><b>x</b><c/></a>")));
        }
    }
}
