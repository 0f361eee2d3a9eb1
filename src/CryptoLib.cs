/*
 * Provides CMS (PKCS #7) signing, verification and enveloped encryption, XAdES signing and
 * verification of XML messages, and certificate lookup, all as methods on one class. Signing
 * methods take the signer certificate from the current user's personal store by issuer and serial.
 * These come either from the arguments or, by ID, from a settings XML file next to the assembly,
 * read through LoadConfig. Verifiers decode the signature and read the signer's issuer and serial,
 * then check the signature against a certificate passed as text or fetched through
 * GetCertificateX509. That method queries an LDAP directory and, when the settings ask for it,
 * caches hits in the personal store. The Head002 methods nest the XML path: each payload element
 * is signed or verified on its own before one outer signature covers the whole payload. String
 * overloads encode text as ASCII in the SignData/VerifyData family and as UTF-8 in the
 * TransportData family, so both sides of a signature must use the same family.
 */
using Microsoft.Xades;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;   //webclient
using System.Xml;   // handle xml and xmldocument
using System.Runtime.InteropServices;

using System.Resources;
using System.Xml.Linq;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Numerics;
using System.Deployment.Internal.CodeSigning;

namespace MiteRel
{
    /// <summary>
    /// Holds no fields; every call reloads settings and opens stores afresh, so the public methods
    /// can be called in any order and from separate instances with the same effect.
    /// </summary>
    public class CryptoLib
    {
        public CryptoLib()
        {
            
        }

        #region CMS

        /// <summary>
        /// Returns the encoded signed CMS as base64, or an empty string when cer_select is 1 and no
        /// store certificate matches the issuer and serial. hash_oid goes through
        /// GetDigestAlgNameByOid, so for example "1.2.840.113549.1.1.11" signs with sha256.
        /// </summary>
        public string SignData(byte[] inputdata, string cer_issuer, string cer_serial, int cer_select, int cer_include, string hash_oid, int detached)
        {
            // create CMS
            ContentInfo contentInfo = new ContentInfo(inputdata);

            // Zero maps to true: detached == 0 builds a SignedCms that leaves the content out of
            // the encoding, so the verifier must supply the same bytes again; any other value
            // embeds the content.
            bool detachedCms = detached == 0;

            SignedCms cms = new SignedCms(contentInfo, detachedCms);

            // create local CMS signer object builder
            CmsSigner signer;

            // Only cer_select 1 pins a store certificate. Any other value leaves the signer
            // without one, and ComputeSignature below, called with silent set to false, may then
            // ask the user to choose a certificate.
            if (cer_select == 1)
            {
                X509Certificate2 cer = GetCertificateFromStore(cer_issuer, cer_serial);
                if (cer == null) return "";

                signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cer);
            }
            else
            {
                signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber);
            }

            // The signing time uses local DateTime.Now and is added as a signed attribute, so it
            // is covered by the signature.
            Pkcs9SigningTime signingTime = new Pkcs9SigningTime(DateTime.Now);

            // Add signing date
            signer.SignedAttributes.Add(signingTime);

            // An OID not listed in GetDigestAlgNameByOid yields an empty name, which is passed
            // straight to the Oid constructor.
            string oidAlgName = GetDigestAlgNameByOid(hash_oid);

            // Specify Hash algorithm
            signer.DigestAlgorithm = new Oid(oidAlgName);

            // Values 0 to 3 select None, ExcludeRoot, EndCertOnly and WholeChain; any other value
            // matches no case and keeps the CmsSigner default.
            switch (cer_include)
            {
                case 0:
                    signer.IncludeOption = X509IncludeOption.None;
                    break;
                case 1:
                    signer.IncludeOption = X509IncludeOption.ExcludeRoot;
                    break;
                case 2:
                    signer.IncludeOption = X509IncludeOption.EndCertOnly;
                    break;
                case 3:
                    signer.IncludeOption = X509IncludeOption.WholeChain;
                    break;
            }



            // compute the CMS signature with the specified local signer object
            cms.ComputeSignature(signer, false);

            // encode CMS
            byte[] encodedCms = cms.Encode();

            // create a CMS object and load
            SignedCms cms2 = new SignedCms();
            // Parses the bytes just encoded; any parse failure throws here, before the base64 text
            // is returned.
            cms2.Decode(encodedCms);

            return Convert.ToBase64String(encodedCms);
        }

        /// <summary>
        /// ASCII encoding turns every character above 127 into '?', so text signed here has to be
        /// verified through an ASCII overload such as VerifyData(string, ...) to produce the same
        /// bytes.
        /// </summary>
        public string SignData(string inputdata, string cer_issuer, string cer_serial, int cer_select, int cer_include, string hash_oid, int detached)
        {
            byte[] encodedMessage = System.Text.Encoding.ASCII.GetBytes(inputdata);

            return SignData(encodedMessage, cer_issuer, cer_serial, cer_select, cer_include, hash_oid, detached);
        }

        /// <summary>
        /// The certificate settings come from LoadConfig. If the ID is missing or the file cannot
        /// be read, the issuer and serial stay null and cer_select stays 0, so the signing proceeds
        /// without a pinned certificate.
        /// </summary>
        public string SignData(byte[] inputdata, string cer_id)
        {
            //read settings from config file

            Config config = LoadConfig(cer_id);


            return SignData(inputdata, config.cer_issuer, config.cer_serial, config.cer_select, config.cer_include, config.hash_oid, config.detached);
        }

        /// <summary>
        /// Same ASCII conversion as the other string overload, followed by the configured signing
        /// path.
        /// </summary>
        public string SignData(string inputdata, string cer_id)
        {
            byte[] encodedMessage = System.Text.Encoding.ASCII.GetBytes(inputdata);

            return SignData(encodedMessage, cer_id);
        }


        /// <summary>
        /// Returns "verified" or "not verified" using the LDAP settings from the settings file;
        /// exceptions from base64 decoding, CMS decoding or the lookup are not caught here.
        /// </summary>
        public string VerifyData(string inputdata, string cmsSignature)
        {
            byte[] signedMessage = System.Text.Encoding.ASCII.GetBytes(inputdata);

            return VerifyData(signedMessage, cmsSignature);

        }


        /// <summary>
        /// An empty inputData means the content is expected inside the CMS. Any non-empty input is
        /// treated as the detached content that the signature must match.
        /// </summary>
        public string VerifyData(byte[] inputData, string cmsSignature)
        {
            // Open the message.
            bool detachedSignature = inputData.Length != 0;
            // No certificate ID is passed because only the LDAP fields of the settings are used
            // here.
            Config config = LoadConfig(null);

            ContentInfo contentInfo = new ContentInfo(inputData);

            SignedCms signedCms = new SignedCms(contentInfo, detachedSignature);

            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);

            signedCms.Decode(cmsSignatureByteArr);

            // Query the SignerInfos property to list the information about
            // each signer.
            SignerInfoCollection signers = signedCms.SignerInfos;

            // The cast requires the first signer to be identified by issuer and serial, as the
            // signing methods here produce; another identifier type makes it throw. Only the first
            // signer is examined.
            System.Security.Cryptography.Xml.X509IssuerSerial issuerSerial = ((System.Security.Cryptography.Xml.X509IssuerSerial)(signers[0].SignerIdentifier.Value));

            // The hex serial is lowercased to line up with the lowercase comparisons in
            // GetCertificateFromStore and the LDAP filter.
            X509Certificate cerX509 = GetCertificateX509(config.ldapServer, config.ldapPort, config.ldapCertSearchDN, config.ldapUser, config.ldapPassword, issuerSerial.IssuerName, issuerSerial.SerialNumber.ToLower());

            if (cerX509 == null) return "not verified";

            X509Certificate2 cerX509Cer = ConvertCertToCert2(cerX509);

            X509Certificate2Collection cerX509CerColl = new X509Certificate2Collection(cerX509Cer);

            string res = "verified";
            try
            {
                // With verifySignatureOnly true, only the signature and signed attributes are
                // checked against this certificate; its chain, revocation and validity dates are
                // not.
                signedCms.CheckSignature(cerX509CerColl, true);
            }
            catch
            {
                res = "not verified";
            }

            return res;
        }


        /// <summary>
        /// Wraps the void overload below and turns any exception into "not verified: " followed by
        /// the exception message.
        /// </summary>
        public string VerifyData(string inputdata, string CMSSignature, string signercer)
        {
            byte[] signedMessage = System.Text.Encoding.ASCII.GetBytes(inputdata);

            string res = "verified";
            try
            {
                VerifyData(signedMessage, CMSSignature, signercer);
            }
            catch(Exception ex)
            {
                res = "not verified: " + ex.Message;
            }

            return res;
        }


        /// <summary>
        /// Checks the CMS against a certificate given as base64 or PEM text and reports failure
        /// only by throwing; callers that want a status string use the wrapper above.
        /// </summary>
        public void VerifyData(byte[] inputData, string cmsSignature, string signerCer)
        {
            // Open the message.
            bool detachedSignature = inputData.Length != 0;

            ContentInfo contentInfo = new ContentInfo(inputData);

            SignedCms signedCms = new SignedCms(contentInfo, detachedSignature);

            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);

            signedCms.Decode(cmsSignatureByteArr);

            // ParseCertificate2 strips the PEM header and footer before base64 decoding, so both
            // bare base64 and PEM text are accepted.
            X509Certificate2 cerX509Cer = ParseCertificate2(signerCer);

            X509Certificate2Collection cerX509CerColl = new X509Certificate2Collection(cerX509Cer);

            signedCms.CheckSignature(cerX509CerColl, true);
        }



        /// <summary>
        /// Same wrapping as above, but the failure text is "not verified " without a colon before
        /// the message.
        /// </summary>
        public string VerifyData(string inputdata, string cmsSignature, string ldapServer, string ldapPort, string ldapCertSearchDN,
            string ldp_usr, string ldp_pass)
        {
            byte[] signedMessage = System.Text.Encoding.ASCII.GetBytes(inputdata);

            string res = "verified";
            try
            {
                VerifyData(signedMessage, cmsSignature, ldapServer, ldapPort, ldapCertSearchDN, ldp_usr, ldp_pass);
            }
            catch(Exception ex)
            {
                res = "not verified " + ex.Message;
            }

            return res;
        }


        /// <summary>
        /// Unlike the two-argument byte overload, a certificate absent from LDAP is not turned into
        /// a status string here; every failure surfaces as an exception.
        /// </summary>
        public void VerifyData(byte[] inputData, string cmsSignature, string ldapServer, string ldapPort, string ldapCertSearchDn,
            string ldapUser, string ldapPassword)
        {
            // Open the message.
            bool detachedSignature = inputData.Length != 0;

            ContentInfo contentInfo = new ContentInfo(inputData);

            SignedCms signedCms = new SignedCms(contentInfo, detachedSignature);

            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);

            signedCms.Decode(cmsSignatureByteArr);

            // Query the SignerInfos property to list the information about
            // each signer.
            SignerInfoCollection signers = signedCms.SignerInfos;

            System.Security.Cryptography.Xml.X509IssuerSerial issuerSerial = ((System.Security.Cryptography.Xml.X509IssuerSerial)(signers[0].SignerIdentifier.Value));

            X509Certificate cerX509 = GetCertificateX509(ldapServer, ldapPort, ldapCertSearchDn, ldapUser, ldapPassword, issuerSerial.IssuerName, issuerSerial.SerialNumber.ToLower());

            X509Certificate2 cerX509Cer = ConvertCertToCert2(cerX509);

            X509Certificate2Collection cerX509CerColl = new X509Certificate2Collection(cerX509Cer);

            signedCms.CheckSignature(cerX509CerColl, true);
        }

        #endregion
        #region Encryption Signature


        /// <summary>
        /// Returns a base64 enveloped CMS encrypted for the one recipient certificate, or an empty
        /// string on any failure, for example certificate text that does not parse.
        /// </summary>
        private string EncryptData(byte[] inputdata, string recipientCert)
        {
            try
            {
                X509Certificate2 recepint_cert = ParseCertificate2(recipientCert);

                ContentInfo contentInfo = new ContentInfo(inputdata);

                // Encrypt message and return a CMS/PKCS #7 message.
                EnvelopedCms ecms = new EnvelopedCms(contentInfo);

                // Specify recipient.
                CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recepint_cert);

                //Encrypt bytes
                ecms.Encrypt(recipient);

                //Encode
                byte[] encodedEcms = ecms.Encode();

                return Convert.ToBase64String(encodedEcms);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Text is encoded as UTF-8, matching the UTF-8 decoding in DecryptData.
        /// </summary>
        public string EncryptData(string inputdata, string recipientCert)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(inputdata);

            return EncryptData(messageBytes, recipientCert);
        }



        /// <summary>
        /// Decrypts a base64 enveloped CMS with a private key from the current user's personal
        /// store and returns the content as UTF-8 text, or "error" on any failure.
        /// </summary>
        public string DecryptData(string encodedCms)
        {
            try
            {
                byte[] encodedCmsByte = Convert.FromBase64String(encodedCms);

                EnvelopedCms ecms = new EnvelopedCms();

                //Decode the message.
                ecms.Decode(encodedCmsByte);

                //Decrypting message which is enveloped with current user certificate
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Only the first recipient is tried; if the store lacks that recipient's
                // certificate with its private key, Decrypt throws and "error" is returned.
                ecms.Decrypt(ecms.RecipientInfos[0], store.Certificates);

                return System.Text.Encoding.UTF8.GetString(ecms.ContentInfo.Content);
            }
            catch
            {
                return "error";
            }
        }

        #endregion


        #region Extension functions
        /// <summary>
        /// Downloads the text at the given address with WebClient and returns it as is; nothing is
        /// parsed or checked.
        /// </summary>
        public string GetCertificate(string cerDirectory)
        {
            WebClient client = new WebClient();
            string body = client.DownloadString(cerDirectory);

            return body;
        }



        /// <summary>
        /// Takes the issuer from the configured certificate entry but the serial from the argument,
        /// so any serial under that configured issuer can be looked up.
        /// </summary>
        public string GetCertificate(string cer_serial, string cer_id)
        {
            Config config = LoadConfig(cer_id);

            return GetCertificate(config.ldapServer, config.ldapPort, config.ldapCertSearchDN, config.ldapUser, config.ldapPassword, config.cer_issuer, cer_serial);
        }

        /// <summary>
        /// Uses only the LDAP settings from the configuration; issuer and serial are both supplied
        /// by the caller.
        /// </summary>
        public string GetCertificate(string cer_issuer, string cer_serial, string cer_id)
        {
            Config config = LoadConfig(cer_id);

            return GetCertificate(config.ldapServer, config.ldapPort, config.ldapCertSearchDN, config.ldapUser, config.ldapPassword, cer_issuer, cer_serial);
        }

        /// <summary>
        /// Returns the certificate as base64 DER without PEM markers, or an empty string when
        /// neither the store cache nor the directory has it.
        /// </summary>
        public string GetCertificate(string ldapServer, string ldapPort, string ldapCertSearchDn,
            string ldapUser, string ldapPassword, string cerIssuer, string cerSerial)
        {
            X509Certificate cer = GetCertificateX509(ldapServer, ldapPort, ldapCertSearchDn, ldapUser, ldapPassword, cerIssuer, cerSerial);

            if(cer != null)
            return X509CertificateToBase64String(cer);

            return "";
        }

        /// <summary>
        /// Accepts the serial in decimal; for example "4660" becomes "1234" through DecToHex before
        /// the lookup.
        /// </summary>
        public string GetCertificateWithDecSerial(string ldapServer, string ldapPort, string ldapCertSearchDn,
            string ldapUser, string ldapPassword, string cerIssuer, string cerSerial)
        {
            string cerSerialHex = DecToHex(cerSerial);

            return GetCertificate(ldapServer, ldapPort, ldapCertSearchDn, ldapUser, ldapPassword, cerIssuer, cerSerialHex);
        }



        /// <summary>
        /// Returns the first signer's serial as hex text, relying on the same issuer-and-serial
        /// cast as the verifiers.
        /// </summary>
        public string GetCMSSerNum(string cmsSignature)
        {
            SignedCms signedCms = new SignedCms();
            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);
            signedCms.Decode(cmsSignatureByteArr);
            SignerInfoCollection signers = signedCms.SignerInfos;

            return ((System.Security.Cryptography.Xml.X509IssuerSerial)(signers[0].SignerIdentifier.Value)).SerialNumber;
        }

        /// <summary>
        /// Returns the first signer's issuer name; throws like the serial reader when the signer is
        /// identified another way.
        /// </summary>
        public string GetCMSIssuer(string cmsSignature)
        {
            SignedCms signedCms = new SignedCms();
            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);
            signedCms.Decode(cmsSignatureByteArr);
            SignerInfoCollection signers = signedCms.SignerInfos;

            string issuer = ((System.Security.Cryptography.Xml.X509IssuerSerial)(signers[0].SignerIdentifier.Value)).IssuerName;
            return issuer;
        }

        /// <summary>
        /// Returns the friendly name of the first signer's digest algorithm, such as sha256;
        /// GetCMSAlgorithmOID below returns the dotted OID of the same algorithm.
        /// </summary>
        public string GetCMSAlgorithmName(string cmsSignature)
        {
            SignedCms signedCms = new SignedCms();
            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);
            signedCms.Decode(cmsSignatureByteArr);
            SignerInfoCollection signers = signedCms.SignerInfos;

            return signers[0].DigestAlgorithm.FriendlyName;
        }

        public string GetCMSAlgorithmOID(string cmsSignature)
        {
            SignedCms signedCms = new SignedCms();
            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);
            signedCms.Decode(cmsSignatureByteArr);
            SignerInfoCollection signers = signedCms.SignerInfos;

            return signers[0].DigestAlgorithm.Value;
        }


        /// <summary>
        /// Compares names only: true when the end certificate's Issuer string equals the
        /// authority's Subject string exactly, with no signature check. Certificate text that fails
        /// to parse returns false.
        /// </summary>
        public bool CheckCerAuthority(string endcer, string authcer)
        {
            try
            {
                X509Certificate2 endcert = ParseCertificate2(endcer);
                X509Certificate2 authcert = ParseCertificate2(authcer);

                string endCreIssuer = endcert.Issuer;
                string authCreSubject = authcert.Subject;

                return endCreIssuer.Equals(authCreSubject);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when val_date lies strictly between the effective and expiration dates; a date
        /// equal to either bound gives false. Certificate text that fails to parse throws.
        /// </summary>
        public bool CheckCerValidity(string certificate, DateTime val_date)
        {
            X509Certificate cerby64 = ParseCertificate(certificate);

            //get the effective and expiration date strings from the certificate as DateTime

            string expDateString = cerby64.GetExpirationDateString();
            string effectiveDateString = cerby64.GetEffectiveDateString();

            // GetEffectiveDateString and GetExpirationDateString format in local time and the
            // current culture, and Convert.ToDateTime parses with the current culture, so both
            // steps must run under the same culture.
            DateTime expirationDate = Convert.ToDateTime(expDateString);
            DateTime effectiveDate = Convert.ToDateTime(effectiveDateString);

            // A val_date after the effective date and before the expiration date makes both
            // Compare results positive; either comparison at zero or below makes the result false.
            int isValidAfter = DateTime.Compare(expirationDate, val_date);

            int isValidBefore = DateTime.Compare(val_date, effectiveDate);

            return (isValidBefore > 0) && (isValidAfter > 0);
        }



        /// <summary>
        /// Builds a chain for the certificate with online revocation checking of the end
        /// certificate only, a 30-second retrieval timeout and time validity ignored. Returns the
        /// Build result, or false on any exception.
        /// </summary>
        public bool VerifyCertificate(string certificate)
        {
            try
            {
                X509Certificate2 cerX509Cer = ParseCertificate2(certificate);

                X509Chain testChain = new X509Chain();

                testChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                testChain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(30);

                // IgnoreNotTimeValid lets expired or not-yet-valid certificates pass the chain
                // build; dates can be checked separately with CheckCerValidity.
                testChain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;


                testChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

                return testChain.Build(cerX509Cer);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region block4
        /// <summary>
        /// Exposed to COM. Converts CRLF to LF, takes the UTF-16LE bytes and decodes them with the
        /// system default code page. Under a single-byte code page, "A\r\nB" becomes "A\nB", then
        /// bytes 41 00 0A 00 42 00, then six characters with a NUL after each original one.
        /// </summary>
        [ComVisible(true)]
        public string ConvBlock4(string block4)
        {
            string blockCrLf = block4.Replace("\r\n", "\n");
            byte[] inByte = System.Text.Encoding.Unicode.GetBytes(blockCrLf);

            string outX = System.Text.Encoding.Default.GetString(inByte);

            return outX;
        }


        /// <summary>
        /// Parses elem, flattens it with Canonicalise into a name-and-value string and returns that
        /// string as UTF-16LE bytes; invalid XML throws from LoadXml.
        /// </summary>
        public Byte[] Normalize(string elem)
        {
            StringBuilder b = new StringBuilder();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(elem);
            Canonicalise(doc.ChildNodes, b);

            byte[] res = System.Text.Encoding.Unicode.GetBytes(b.ToString());

            return res;
        }

        #endregion block4


        #region XML


        /// <summary>
        /// Signs with the store certificate matching the given issuer and serial and throws when
        /// none matches.
        /// </summary>
        public string SignXMLDocument(string xmlDoc, string nodeToSign, string cerIssuer, string cerSerial, string hashOID)
        {
            X509Certificate2 signingCert = GetCertificateFromStore(cerIssuer, cerSerial);

            if (signingCert == null)
            {
                throw new Exception("Sertifikat tapılmadı");
            }

            return SignXMLDocument(xmlDoc, nodeToSign, hashOID, signingCert);
        }

        /// <summary>
        /// Same as above, with issuer, serial and hash OID taken from the settings entry for cerId.
        /// </summary>
        public string SignXMLDocument(string xmlDoc, string nodeToSign, string cerId)
        {
            //read settings from config file
            Config config = LoadConfig(cerId);

            X509Certificate2 signingCert = GetCertificateFromStore(config.cer_issuer, config.cer_serial);

            if (signingCert == null)
            {
                throw new Exception("Sertifikat tapilmadi");
            }

            return SignXMLDocument(xmlDoc, nodeToSign, config.hash_oid, signingCert);
        }

        /// <summary>
        /// Signs the first element named nodeToSign with a XAdES signature and stores the signature
        /// in an Sgntr child of the first AppHdr element, then returns the whole document. The
        /// signed element itself is not modified. Throws for malformed XML, a missing target or
        /// AppHdr element, or an unusable private key.
        /// </summary>
        private string SignXMLDocument(string xmlDoc, string nodeToSign, string hashOID, X509Certificate2 signingCert)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace is preserved so the OuterXml hashed below is byte-for-byte what a
            // verifier reading the document back gets.
            doc.PreserveWhitespace = true;

            try
            {
                doc.LoadXml(xmlDoc);
            }
            catch
            {
                throw new Exception("XmlDoc formatı düzgün deyil");
            }

            XmlNodeList nodeList = doc.GetElementsByTagName(nodeToSign);

            if (nodeList.Count == 0)
            {
                throw new Exception(nodeToSign + " tag-i tapılmadı");
            }

            // Only the first match is signed when the tag name occurs more than once.
            XmlNode xmlElem = nodeList[0];

            XmlDocument docForInnerXml = new XmlDocument();
            docForInnerXml.PreserveWhitespace = true;

            // The copy gives XadesSignedXml a document of its own; the original doc is only
            // changed where Sgntr is inserted below.
            docForInnerXml.LoadXml(xmlElem.OuterXml);

            if (signingCert == null)
            {
                throw new Exception("Sertifikat tapılmadı");
            }


            // AppHdr is searched in the whole document, so it can sit anywhere relative to the
            // signed element.
            XmlNodeList nListAppHdr = doc.GetElementsByTagName("AppHdr");

            if (nListAppHdr.Count == 0)
            {
                throw new Exception("AppHdr tag-i tapılmadı");
            }

            XmlNode appHdr = nListAppHdr[0];

            XadesSignedXml signedXml = new XadesSignedXml(docForInnerXml);

            // The reference digests the UTF-8 bytes of the element's OuterXml after exclusive
            // canonicalisation. With Uri null it carries no URI attribute, which is why the
            // verifiers reconnect it to the element by reflection.
            var signedDataReference = new System.Security.Cryptography.Xml.Reference(new MemoryStream(Encoding.UTF8.GetBytes(xmlElem.OuterXml)));

            signedDataReference.Uri = null;
            signedDataReference.AddTransform(new XmlDsigExcC14NTransform());
            signedDataReference.DigestMethod = GetDigestMethodByHashOID(hashOID);


            signedXml.AddReference(signedDataReference);


            ///////////////////////////// pemeriksaan privateKey
            AsymmetricAlgorithm signingKey = null;

            // If PrivateKey returns a key that is not an RSACryptoServiceProvider, the cast throws
            // after signingKey is already set, so that key is kept and the ECDsa branch is
            // skipped. A certificate without a usable RSA key leaves signingKey null instead.
            try
            {
                signingKey = signingCert.PrivateKey;
                // UpgradeCsp registers the RSA SHA-256 and SHA-512 signature descriptions; the key
                // it returns is not used here.
                UpgradeCsp((RSACryptoServiceProvider)signingKey);
            }
            catch
            {

            }


            if (signingKey == null)
            {
                try
                {
                    // GetECDsaPrivateKey gives null when the certificate has no ECDsa private key,
                    // and the check below then throws.
                    signingKey = signingCert.GetECDsaPrivateKey();

                    // CryptoConfig.AddAlgorithm registers process-wide, mapping each ECDSA
                    // signature URI to a description type so SignedXml can create the signature
                    // formatter for it.
                    CryptoConfig.AddAlgorithm(typeof(ECDsaSHA1SignatureDescription), "http://www.w3.org/2000/09/xmldsig#ecdsa-sha1");
                    CryptoConfig.AddAlgorithm(typeof(ECDsaP256SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
                    CryptoConfig.AddAlgorithm(typeof(ECDsaP512SHA512SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512");
                }
                catch
                {

                }
            }

            if (signingKey == null) throw new Exception("Gizli açarda (private key) problem var");
            /////////////////////////////////



            signedXml.SigningKey = signingKey;

            // A fresh "_"-prefixed GUID Id lets the second reference point at this KeyInfo, so the
            // issuer and serial written into it are covered by the signature as well.
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.Id = "_" + System.Guid.NewGuid().ToString();
            KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data();
            keyInfoX509Data.AddIssuerSerial(signingCert.Issuer, signingCert.SerialNumber);
            keyInfo.AddClause(keyInfoX509Data);
            signedXml.KeyInfo = keyInfo;


            System.Security.Cryptography.Xml.Reference signatureKeyInfoReference = new System.Security.Cryptography.Xml.Reference();
            signatureKeyInfoReference.Uri = "#" + keyInfo.Id;

            signatureKeyInfoReference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());


            signatureKeyInfoReference.DigestMethod = GetDigestMethodByHashOID(hashOID);

            signedXml.AddReference(signatureKeyInfoReference);




            // MS-Office/LibreOffice does not understand the default http://www.w3.org/TR/2001/REC-xml-c14n-20010315 which contains comments
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;


            // The URI depends on both key type and OID; GetSignatureMethodByHashOID lists which
            // OIDs map for each key type.
            signedXml.SignedInfo.SignatureMethod = GetSignatureMethodByHashOID(signingKey, hashOID);



            // add the XAdES Object
            XadesObject xadesObject = new XadesObject();

            // Element that qualifies the signing certificate
            Cert cert = new Cert();

            // A new GUID-based Id per call keeps SignedProperties Ids distinct when several
            // signatures share one document, as happens in SignHead002.
            xadesObject.QualifyingProperties.SignedProperties.Id = "_" + System.Guid.NewGuid().ToString() + "-SignedPropertiesId";
            // Add signer certificate
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            // Add signer Timestamp
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
            // Add SignaturePolicyIdentifier
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;

            // The XAdES object gets the same digest URI as the two references, so every digest in
            // the signature uses one algorithm.
            signedXml.AddXadesObject(xadesObject, GetDigestMethodByHashOID(hashOID));



            // sign the XML document.
            signedXml.ComputeSignature();



            // SignatureValue lies outside SignedInfo, so setting its Id after ComputeSignature
            // does not change what was signed; the Id appears in the XML returned by GetXml.
            signedXml.SignatureValueId = "SignatureValueId";


            XmlElement signatureElement = signedXml.GetXml();

            XmlElement nodeToInsert = null;

            // An existing Sgntr child is reused and its whole content is replaced below, so
            // signing the same document twice keeps only the newest signature.
            XmlNodeList chekedSiglist = appHdr.ChildNodes;
            foreach (XmlNode node in chekedSiglist)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "Sgntr")
                {
                    nodeToInsert = (XmlElement)node;
                    break;
                }
            }

            // Check if the signature has not already been entered
            if (nodeToInsert == null)
            {
                // The new Sgntr element takes AppHdr's namespace so it stays in the same namespace
                // as its parent.
                nodeToInsert = doc.CreateElement("Sgntr", appHdr.NamespaceURI);
                appHdr.AppendChild(nodeToInsert);
            }

            nodeToInsert.InnerXml = signatureElement.OuterXml;


            return doc.OuterXml;
        }

        /// <summary>
        /// Registers RSA SHA-256 and SHA-512 signature descriptions in the process-wide
        /// CryptoConfig, choosing one pair of types when the key's CSP provider name differs from
        /// the compared name and another pair when it equals it. Returns the key in the first case
        /// and null in the second.
        /// </summary>
        private static RSACryptoServiceProvider UpgradeCsp(RSACryptoServiceProvider currentKey)
        {
            CspKeyContainerInfo currentKeyInfo = currentKey.CspKeyContainerInfo;
            if (currentKeyInfo.ProviderName != "Microsoft Strong Cryptographic Provider") {
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA512SignatureDescriptionSinam), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512");

                return currentKey;
            } 


            CryptoConfig.AddAlgorithm(typeof(ManagedSHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            CryptoConfig.AddAlgorithm(typeof(ManagedSHA512SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512");

            return null;
        }

        /// <summary>
        /// Verifies using the LDAP settings from the settings file and returns "verified" or "not
        /// verified"; structural and lookup errors throw.
        /// </summary>
        public string VerifyXmlDocument(string signedXmlDoc, string signedNode)
        {
            Config config = LoadConfig(null);

            return VerifyXmlDocument(signedXmlDoc, signedNode, config.ldapServer, config.ldapPort,
                config.ldapCertSearchDN, config.ldapUser, config.ldapPassword);
        }

        /// <summary>
        /// Same as above, but returns the full result with issuer, hex serial and validity dates.
        /// </summary>
        public XadesVerificationResult VerifyXmlDocumentEx(string signedXmlDoc, string signedNode)
        {
            Config config = LoadConfig(null);

            return VerifyXmlDocumentEx(signedXmlDoc, signedNode, config.ldapServer, config.ldapPort,
                config.ldapCertSearchDN, config.ldapUser, config.ldapPassword);
        }

        /// <summary>
        /// Reduces the detailed result to its status text.
        /// </summary>
        public string VerifyXmlDocument(string signedXmlDoc, string signedNode, string ldapServer, 
            string ldapPort, string ldapCertSearchDN,
            string ldapUser, string ldapPassword)
        {
            XadesVerificationResult result = VerifyXmlDocumentEx(signedXmlDoc, signedNode, ldapServer, ldapPort, ldapCertSearchDN, ldapUser, ldapPassword);

            return result.Result;
        }

        /// <summary>
        /// Reads the first element named signedNode and the first Signature element, then the
        /// issuer and decimal serial from KeyInfo. It fetches the signer certificate through
        /// GetCertificateX509 and checks the signature against it. Structure or lookup problems
        /// throw, while a failed cryptographic check only sets Result to "not verified".
        /// </summary>
        public XadesVerificationResult VerifyXmlDocumentEx(string signedXmlDoc, string signedNode, string ldapServer, 
            string ldapPort, string ldapCertSearchDN,
            string ldapUser, string ldapPassword)
        {
            XadesVerificationResult res = new XadesVerificationResult();

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.LoadXml(signedXmlDoc);
            }
            catch
            {
                throw new Exception("Sənədin formatı düzgün deyil");
            }

            XmlNodeList nodeList = doc.GetElementsByTagName(signedNode);

            if (nodeList.Count == 0)
            {
                throw new Exception(signedNode + " tag-i tapılmadı");
            }

            XmlNode xmlElem = nodeList[0];


            XmlDocument docForInnerXml = new XmlDocument();
            docForInnerXml.PreserveWhitespace = true;
            docForInnerXml.LoadXml(xmlElem.OuterXml);


            // The first search matches elements whose qualified name is exactly Signature, that is
            // without a prefix. The fallback matches local name Signature in the XML-DSig
            // namespace, so a prefixed ds:Signature is found too.
            XmlNodeList nList = doc.GetElementsByTagName("Signature");

            if (nList.Count == 0)
            {
                nList = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");


                if (nList.Count == 0)
                {
                    throw new Exception("Sənəddə imza tapılmadı");
                }
            }


            XmlNode node = nList[0];

            string nodeOuterXml = node.OuterXml;
            XmlDocument doc2 = new XmlDocument();
            doc2.LoadXml(nodeOuterXml);


            // As in SignXMLDocument, the context is a copy of the signed element; LoadXml reads
            // the Signature element from the original document.
            XadesSignedXml signedXml = new XadesSignedXml(docForInnerXml.DocumentElement);
            signedXml.LoadXml((XmlElement)nList[0]);



            // Issuer and serial are taken from the first matching elements anywhere in the
            // document, in document order.
            XmlNodeList listIssuerName = doc.GetElementsByTagName("X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");

            if (listIssuerName == null || listIssuerName.Count == 0)
            {
                throw new Exception("X509IssuerName tag-i tapılmadı");
            }

            string issuer = listIssuerName[0].InnerText;

            res.Issuer = issuer;

            XmlNodeList listSerialNumber = doc.GetElementsByTagName("X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");

            if (listSerialNumber == null || listSerialNumber.Count == 0)
            {
                throw new Exception("X509SerialNumber tag-i tapılmadı");
            }

            string serialNumber = listSerialNumber[0].InnerText;
            // XML-DSig stores the serial in decimal; it is converted to hex for the store and LDAP
            // lookups. For example "255" becomes "00FF", because BigInteger adds a zero sign byte
            // when the top bit is set.
            string serialNumberHex = DecToHex(serialNumber);

            res.SerialNumber = serialNumberHex;

            




            X509Certificate cerX509 = GetCertificateX509(ldapServer, ldapPort, ldapCertSearchDN, ldapUser, 
                ldapPassword, issuer, serialNumberHex);

            if (cerX509 == null) throw new Exception("Sertifikat LDAP direktoriyasında tapılmadı");

            X509Certificate2 cert = ConvertCertToCert2(cerX509);

            if (cert == null) throw new Exception("Sertifikat LDAP direktoriyasında tapılmadı");

            // Validity dates are filled in before the signature check, so they are reported even
            // when verification fails.
            res.ValidFrom = cert.NotBefore;
            res.ValidTo = cert.NotAfter;

            //http://stackoverflow.com/questions/4752873/verifying-a-pades-signed-pdf-with-an-xmldocument-by-getting-the-reference

            foreach (System.Security.Cryptography.Xml.Reference reference in signedXml.Signature.SignedInfo.References)
            {
                // A reference without a URI is the kind SignXMLDocument builds from element bytes;
                // SignedXml cannot resolve it alone, so private fields of Reference are set to
                // point at the element. Either field-name spelling is accepted, and the target
                // type is set to member value 1 of that enum. If neither field exists, SetValue
                // throws out of the method.
                if (reference.Uri == null)
                {
                    Type type = typeof(System.Security.Cryptography.Xml.Reference);
                    FieldInfo refTargetFI = type.GetField("m_refTarget", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? type.GetField("_refTarget", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The target is xmlElem from the loaded document, not its copy in
                    // docForInnerXml.
                    refTargetFI.SetValue(reference, xmlElem);
                    FieldInfo refTargetTypeFI = type.GetField("m_refTargetType", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? type.GetField("_refTargetType", BindingFlags.Instance | BindingFlags.NonPublic);
                    var refTargetTypeType = type.Assembly.GetType("System.Security.Cryptography.Xml.ReferenceTargetType");
                    refTargetTypeFI.SetValue(reference, Enum.ToObject(refTargetTypeType, 1));
                }
            }

            bool verified = false;
            try
            {
                // With the second argument true only the signature is checked, not the
                // certificate's chain or dates; any exception counts as not verified.
                verified = signedXml.CheckSignature(cert, true);
            }
            catch { }

            res.Result = verified ? "verified" : "not verified";

            return res;
        }

        #endregion


        #region SignTransportData


        /// <summary>
        /// Same CMS signing as SignData, but text is encoded as UTF-8, so it pairs with the
        /// VerifyTransportData string overloads.
        /// </summary>
        public string SignTransportData(string inputData, string cerIssuer, string cerSerial, int cerSelect, int cerInclude, string hashOID, int detached)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(inputData);

            return SignTransportData(messageBytes, cerIssuer, cerSerial, cerSelect, cerInclude, hashOID, detached);
        }
        /// <summary>
        /// Follows the same steps as the byte SignData overload: detached 0 again yields a detached
        /// signature and cerSelect 1 picks a store certificate.
        /// </summary>
        public string SignTransportData(byte[] inputData, string cerIssuer, string cerSerial, int cerSelect, int cerInclude, string hashOID, int detached)
        {
            // create CMS
            ContentInfo contentInfo = new ContentInfo(inputData);

            bool detachedCms = detached == 0;

            SignedCms cms = new SignedCms(contentInfo, detachedCms);

            // create local CMS signer object builder
            CmsSigner signer;

            if (cerSelect == 1)
            {
                X509Certificate2 cer = GetCertificateFromStore(cerIssuer, cerSerial);
                // A missing store certificate yields an empty string rather than an exception.
                if (cer == null) return "";

                signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cer);
            }
            else
            {
                signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber);
            }

            Pkcs9SigningTime signingTime = new Pkcs9SigningTime(DateTime.Now);

            // Add signing date
            signer.SignedAttributes.Add(signingTime);

            string oidAlgName = GetDigestAlgNameByOid(hashOID);

            // Specify Hash algorithm
            signer.DigestAlgorithm = new Oid(oidAlgName);

            switch (cerInclude)
            {
                case 0:
                    signer.IncludeOption = X509IncludeOption.None;
                    break;
                case 1:
                    signer.IncludeOption = X509IncludeOption.ExcludeRoot;
                    break;
                case 2:
                    signer.IncludeOption = X509IncludeOption.EndCertOnly;
                    break;
                case 3:
                    signer.IncludeOption = X509IncludeOption.WholeChain;
                    break;
            }



            // compute the CMS signature with the specified local signer object
            cms.ComputeSignature(signer, false);

            // encode CMS
            byte[] encodedCms = cms.Encode();

            // create a CMS object and load
            SignedCms cms2 = new SignedCms();
            // Parses the bytes just encoded, so any parse failure throws before the base64 text is
            // returned.
            cms2.Decode(encodedCms);

            return Convert.ToBase64String(encodedCms);
        }

        /// <summary>
        /// The text is encoded before the settings are loaded by cerId; see LoadConfig for what an
        /// unknown ID yields.
        /// </summary>
        public string SignTransportData(string inputData, string cerId)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(inputData);

            //read settings from config file
            Config config = LoadConfig(cerId);
            return SignTransportData(messageBytes, config.cer_issuer, config.cer_serial, config.cer_select, config.cer_include, config.hash_oid, config.detached);
        }

        public string SignTransportData(byte[] inputData, string cerId)
        {
            //read settings from config file
            Config config = LoadConfig(cerId);
            return SignTransportData(inputData, config.cer_issuer, config.cer_serial, config.cer_select, config.cer_include, config.hash_oid, config.detached);
        }

        /// <summary>
        /// Encodes as UTF-8 and verifies with the LDAP settings from the settings file.
        /// </summary>
        public string VerifyTransportData(string inputData, string cmsSignature)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(inputData);

            return VerifyTransportData(messageBytes, cmsSignature);
        }
        /// <summary>
        /// Only the LDAP fields of the settings are used, so no certificate ID is passed.
        /// </summary>
        public string VerifyTransportData(byte[] inputData, string cmsSignature)
        {
            Config config = LoadConfig(null);

            return VerifyTransportData(inputData, cmsSignature, config.ldapServer, config.ldapPort,
                config.ldapCertSearchDN, config.ldapUser, config.ldapPassword);
        }

        public string VerifyTransportData(string inputData, string cmsSignature, string signerCer)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(inputData);

            return VerifyTransportData(messageBytes, cmsSignature, signerCer);
        }
        /// <summary>
        /// Returns "verified" or "not verified: " plus the exception message. Only CheckSignature
        /// failures are caught, so bad base64 or certificate text still throws.
        /// </summary>
        public string VerifyTransportData(byte[] inputData, string cmsSignature, string signerCer)
        {
            // Open the message.
            bool detachedSignature = inputData.Length != 0;

            ContentInfo contentInfo = new ContentInfo(inputData);

            SignedCms signedCms = new SignedCms(contentInfo, detachedSignature);

            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);

            signedCms.Decode(cmsSignatureByteArr);

            X509Certificate2 cerX509Cer = ParseCertificate2(signerCer);

            X509Certificate2Collection cerX509CerColl = new X509Certificate2Collection(cerX509Cer);

            string res = "verified";
            try
            {
                signedCms.CheckSignature(cerX509CerColl, true);
            }
            catch (Exception ex)
            {
                res = "not verified: " + ex.Message;
            }

            return res;
        }

        public string VerifyTransportData(string inputData, string cmsSignature, string ldapServer, string ldapPort, string ldapCertSearchDN,
            string ldapUser, string ldapPassword)
        {
            byte[] signedMessage = System.Text.Encoding.UTF8.GetBytes(inputData);

            return VerifyTransportData(signedMessage, cmsSignature, ldapServer, ldapPort, ldapCertSearchDN, ldapUser, ldapPassword);
        }
        /// <summary>
        /// Returns a status string for a certificate missing from LDAP or a failed check; base64,
        /// decode and cast errors still throw.
        /// </summary>
        public string VerifyTransportData(byte[] inputData, string cmsSignature, string ldapServer, string ldapPort, string ldapCertSearchDn,
            string ldapUser, string ldapPassword)
        {
            // Open the message.
            bool detachedSignature = inputData.Length != 0;

            ContentInfo contentInfo = new ContentInfo(inputData);

            SignedCms signedCms = new SignedCms(contentInfo, detachedSignature);

            byte[] cmsSignatureByteArr = Convert.FromBase64String(cmsSignature);

            signedCms.Decode(cmsSignatureByteArr);

            // Query the SignerInfos property to list the information about
            // each signer.
            SignerInfoCollection signers = signedCms.SignerInfos;

            System.Security.Cryptography.Xml.X509IssuerSerial issuerSerial = ((System.Security.Cryptography.Xml.X509IssuerSerial)(signers[0].SignerIdentifier.Value));

            string signerIssuer = issuerSerial.IssuerName;

            // Lowercased to match the lowercase serial comparisons in the store and LDAP lookups.
            string signerSerialNumber = issuerSerial.SerialNumber.ToLower();

            X509Certificate cerX509 = GetCertificateX509(ldapServer, ldapPort, ldapCertSearchDn, ldapUser, ldapPassword, signerIssuer, signerSerialNumber);

            if (cerX509 == null) return "not verified: Sertifikat LDAP direktoriyasında tapılmadı";

            X509Certificate2 cerX509Cer = ConvertCertToCert2(cerX509);

            X509Certificate2Collection cerX509CerColl = new X509Certificate2Collection(cerX509Cer);

            string res = "verified";
            try
            {
                signedCms.CheckSignature(cerX509CerColl, true);
            }
            catch (Exception ex)
            {
                res = "not verified: " + ex.Message;
            }

            return res;
        }



        #endregion



        #region Head002

        /// <summary>
        /// Signs with the store certificate matching issuer and serial and throws when none
        /// matches.
        /// </summary>
        public string SignHead002(string xmlDoc, string cerIssuer, string cerSerial, string hashOID)
        {
            X509Certificate2 certificate = GetCertificateFromStore(cerIssuer, cerSerial);
            if (certificate == null)
            {
                throw new Exception("Sertifikat tapılmadı");
            }

            return SignHead002(xmlDoc, hashOID, certificate);
        }

        /// <summary>
        /// Same as above, with issuer, serial and hash OID from the settings entry for cerId.
        /// </summary>
        public string SignHead002(string xmlDoc, string cerId)
        {
            //read settings from config file
            Config config = LoadConfig(cerId);

            X509Certificate2 certificate = GetCertificateFromStore(config.cer_issuer, config.cer_serial);
            if (certificate == null)
            {
                throw new Exception("Sertifikat tapilmadi");
            }

            return SignHead002(xmlDoc, config.hash_oid, certificate);
        }

        /// <summary>
        /// Signs each element child of the first Pyld through SignXMLDocument on its inner XML,
        /// then signs the whole Pyld and writes that signature into the Sgntr child of ApplSpcfcInf
        /// under the first PyldDesc. The outer digest is taken after the inner signatures are
        /// written, so changing any of them afterwards breaks the outer signature.
        /// </summary>
        private string SignHead002(string xmlDoc, string hashOID, X509Certificate2 signingCert)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.LoadXml(xmlDoc);
            }
            catch
            {
                throw new Exception("xmlDoc formatı düzgün deyil");
            }


            XmlNode nodeApplSpcfc = null;

            XmlNodeList pyldDescList = doc.GetElementsByTagName("PyldDesc");
            // ApplSpcfcInf must be a direct child of the first PyldDesc; deeper occurrences are
            // not searched.
            if (pyldDescList.Count == 0) throw new Exception("pyldDescList node does not exists !");
            XmlNode pyldDescNode = pyldDescList[0];
            XmlNodeList pyldDescChildrens = pyldDescNode.ChildNodes;

            foreach (XmlNode node in pyldDescChildrens)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "ApplSpcfcInf")
                {
                    nodeApplSpcfc = node;
                    break;
                }
            }

            if (nodeApplSpcfc == null) throw new Exception("ApplSpcfcInf node does not exists !");


            XmlNodeList listNodePyld = doc.GetElementsByTagName("Pyld");
            if (listNodePyld.Count == 0) throw new Exception("Pyld node does not exists !");

            XmlNode pydNode = listNodePyld[0];

            XmlNodeList dataPduNodeList = pydNode.ChildNodes;

            // The count includes whitespace and text nodes, so a Pyld holding only whitespace
            // passes this check and the loop below signs nothing.
            if (dataPduNodeList.Count == 0) throw new Exception("DataPDU node does not exists !");

            for (int i = 0; i < dataPduNodeList.Count; i++)
            {
                XmlNode dataPduNode = dataPduNodeList[i];
                if (dataPduNode.NodeType == XmlNodeType.Element)
                {
                    string dataXml = dataPduNode.InnerXml;
                    // Each child's InnerXml is parsed as its own document, so it needs a single
                    // root holding both a Document and an AppHdr element; the signed result
                    // replaces that content.
                    string signedDataXml = SignXMLDocument(dataXml, "Document", hashOID, signingCert);
                    dataPduNode.InnerXml = signedDataXml;
                }
            }



            XmlDocument docForInnerXml = new XmlDocument();
            docForInnerXml.PreserveWhitespace = true;

            // Pyld is copied only after the loop so the copy and the digest include the new inner
            // signatures.
            docForInnerXml.LoadXml(pydNode.OuterXml);


            XadesSignedXml signedXml = new XadesSignedXml(docForInnerXml);

            // As in SignXMLDocument, a URI-less reference over the UTF-8 bytes of the element's
            // OuterXml; the verifier reconnects it to Pyld by reflection.
            var signedDataReference = new System.Security.Cryptography.Xml.Reference(new MemoryStream(Encoding.UTF8.GetBytes(pydNode.OuterXml)));

            signedDataReference.Uri = null;
            signedDataReference.AddTransform(new XmlDsigExcC14NTransform());
            signedDataReference.DigestMethod = GetDigestMethodByHashOID(hashOID);


            signedXml.AddReference(signedDataReference);


            ///////////////////////////// pemeriksaan privateKey
            AsymmetricAlgorithm signingKey = null;

            // The same RSA-then-ECDsa key selection as in SignXMLDocument.
            try
            {
                signingKey = signingCert.PrivateKey;
                UpgradeCsp((RSACryptoServiceProvider)signingKey);
            }
            catch
            {

            }


            if (signingKey == null)
            {
                try
                {
                    signingKey = signingCert.GetECDsaPrivateKey();

                    CryptoConfig.AddAlgorithm(typeof(ECDsaSHA1SignatureDescription), "http://www.w3.org/2000/09/xmldsig#ecdsa-sha1");
                    CryptoConfig.AddAlgorithm(typeof(ECDsaP256SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
                    CryptoConfig.AddAlgorithm(typeof(ECDsaP512SHA512SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512");
                }
                catch
                {

                }
            }

            if (signingKey == null) throw new Exception("Private key invalid");
            /////////////////////////////////



            signedXml.SigningKey = signingKey;

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.Id = "_" + System.Guid.NewGuid().ToString();
            KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data();
            keyInfoX509Data.AddIssuerSerial(signingCert.Issuer, signingCert.SerialNumber);
            keyInfo.AddClause(keyInfoX509Data);
            signedXml.KeyInfo = keyInfo;


            System.Security.Cryptography.Xml.Reference signatureKeyInfoReference = new System.Security.Cryptography.Xml.Reference();
            signatureKeyInfoReference.Uri = "#" + keyInfo.Id;

            signatureKeyInfoReference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());


            signatureKeyInfoReference.DigestMethod = GetDigestMethodByHashOID(hashOID);

            signedXml.AddReference(signatureKeyInfoReference);




            // MS-Office/LibreOffice does not understand the default http://www.w3.org/TR/2001/REC-xml-c14n-20010315 which contains comments
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;


            signedXml.SignedInfo.SignatureMethod = GetSignatureMethodByHashOID(signingKey, hashOID);



            // add the XAdES Object
            XadesObject xadesObject = new XadesObject();
            // Only this outer signature sets an Id on the XAdES object; the per-element signatures
            // from SignXMLDocument carry none.
            xadesObject.Id = "XadesObject";

            // Element that qualifies the signing certificate
            Cert cert = new Cert();

            xadesObject.QualifyingProperties.SignedProperties.Id = "_" + System.Guid.NewGuid().ToString() + "-SignedPropertiesId";
            // Add signer certificate
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            // Add signer Timestamp
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
            // Add SignaturePolicyIdentifier
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;

            signedXml.AddXadesObject(xadesObject, GetDigestMethodByHashOID(hashOID));



            // sign the XML document.
            signedXml.ComputeSignature();



            signedXml.SignatureValueId = "SignatureValueId";


            XmlElement signatureElement = signedXml.GetXml();

            XmlElement nodeToInsert = null;

            // An existing Sgntr under ApplSpcfcInf is reused and overwritten, so re-signing keeps
            // only the newest outer signature.
            XmlNodeList chekedSiglist = nodeApplSpcfc.ChildNodes;
            foreach (XmlNode node in chekedSiglist)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "Sgntr")
                {
                    nodeToInsert = (XmlElement)node;
                    break;
                }
            }

            // Check if the signature has not already been entered
            if (nodeToInsert == null)
            {
                nodeToInsert = doc.CreateElement("Sgntr", nodeApplSpcfc.NamespaceURI);
                nodeApplSpcfc.AppendChild(nodeToInsert);
            }

            nodeToInsert.InnerXml = signatureElement.OuterXml;


            return doc.OuterXml;
        }


        /// <summary>
        /// Verifies with the LDAP settings from the settings file and returns only the status of
        /// the outer signature.
        /// </summary>
        public string VerifyHead002(string signedXmlDoc)
        {
            Config config = LoadConfig(null);

            return VerifyHead002(signedXmlDoc, config.ldapServer, config.ldapPort,
                config.ldapCertSearchDN, config.ldapUser, config.ldapPassword);
        }

        /// <summary>
        /// Same as above, returning the detailed result including per-element outcomes.
        /// </summary>
        public Head002VerificationResult VerifyHead002Ex(string signedXmlDoc)
        {
            Config config = LoadConfig(null);

            return VerifyHead002Ex(signedXmlDoc, config.ldapServer, config.ldapPort,
                config.ldapCertSearchDN, config.ldapUser, config.ldapPassword);
        }

        public string VerifyHead002(string signedXmlDoc, string ldapServer, string ldapPort, string ldapCertSearchDN,
            string ldapUser, string ldapPassword)
        {
            Head002VerificationResult result = VerifyHead002Ex(signedXmlDoc, ldapServer, ldapPort, ldapCertSearchDN,
            ldapUser, ldapPassword);

            return result.Result;
        }

        /// <summary>
        /// Verifies each element child of the first Pyld with VerifyXmlDocumentEx and collects the
        /// results, then checks the outer signature in ApplSpcfcInf/Sgntr against the Pyld element.
        /// Result reflects only the outer signature; inner outcomes are in
        /// DataPduVerificationResult. A structural error in any inner part throws and ends the
        /// whole call.
        /// </summary>
        public Head002VerificationResult VerifyHead002Ex(string signedXmlDoc, string ldapServer, string ldapPort, string ldapCertSearchDN,
            string ldapUser, string ldapPassword)
        {
            Head002VerificationResult res = new Head002VerificationResult();
            res.DataPduVerificationResult = new List<XadesVerificationResult>();

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;

            try
            {
                doc.LoadXml(signedXmlDoc);
            }
            catch
            {
                throw new Exception("Sənədin formatı düzgün deyil");
            }


            XmlNode nodeApplSpcfc = null;

            XmlNodeList pyldDescList = doc.GetElementsByTagName("PyldDesc");
            if (pyldDescList.Count == 0) throw new Exception("pyldDescList tag-i tapılmadı");
            XmlNode pyldDescNode = pyldDescList[0];
            XmlNodeList pyldDescChildrens = pyldDescNode.ChildNodes;

            foreach (XmlNode node in pyldDescChildrens)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "ApplSpcfcInf")
                {
                    nodeApplSpcfc = node;
                    break;
                }
            }

            if (nodeApplSpcfc == null) throw new Exception("ApplSpcfcInf tag-i tapılmadı");


            XmlNodeList listNodePyld = doc.GetElementsByTagName("Pyld");
            if (listNodePyld.Count == 0) throw new Exception("Pyld tag-i tapılmadı");

            XmlNode pydNode = listNodePyld[0];

            XmlNodeList dataPduNodeList = pydNode.ChildNodes;

            if (dataPduNodeList != null)
            {
                for (int i = 0; i < dataPduNodeList.Count; i++)
                {
                    XmlNode dataPduNode = dataPduNodeList[i];
                    if (dataPduNode.NodeType == XmlNodeType.Element)
                    {
                        string dataXml = dataPduNode.InnerXml;
                        XadesVerificationResult verRes = VerifyXmlDocumentEx(dataXml, "Document", ldapServer, ldapPort, ldapCertSearchDN, ldapUser, ldapPassword);
                        res.DataPduVerificationResult.Add(verRes);

                    }
                }

            }

            XmlDocument docForInnerXml = new XmlDocument();
            docForInnerXml.PreserveWhitespace = true;
            docForInnerXml.LoadXml(pydNode.OuterXml);




            XmlElement nodeSgntr = null;

            var nodeApplSpcfcch = nodeApplSpcfc.ChildNodes;
            foreach (XmlNode node in nodeApplSpcfcch)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "Sgntr")
                {
                    nodeSgntr = (XmlElement)node;
                    break;
                }
            }

            // A document without the outer signature is rejected even when every inner signature
            // verified.
            if (nodeSgntr == null) throw new Exception("Sənədin ümumi imzası mövcud deyil");


            XmlDocument docNodeSgntr = new XmlDocument();
            // Sgntr's inner XML must be a single Signature element; issuer and serial are read
            // from this isolated document, so only the outer signature's KeyInfo is consulted.
            docNodeSgntr.LoadXml(nodeSgntr.InnerXml);



            XadesSignedXml signedXml = new XadesSignedXml(docForInnerXml.DocumentElement);
            signedXml.LoadXml(docNodeSgntr.DocumentElement);



            XmlNodeList listIssuerName = docNodeSgntr.GetElementsByTagName("X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");

            if (listIssuerName == null || listIssuerName.Count == 0)
            {
                throw new Exception("X509IssuerName tag-i tapılmadı");
            }

            string issuer = listIssuerName[0].InnerText;

            res.Issuer = issuer;



            XmlNodeList listSerialNumber = docNodeSgntr.GetElementsByTagName("X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");

            if (listSerialNumber == null || listSerialNumber.Count == 0)
            {
                throw new Exception("X509SerialNumber tag-i tapılmadı");
            }

            string serialNumber = listSerialNumber[0].InnerText;
            // Decimal to hex, as in VerifyXmlDocumentEx.
            string serialNumberHex = DecToHex(serialNumber);

            res.SerialNumber = serialNumberHex;



            X509Certificate cerX509 = GetCertificateX509(ldapServer, ldapPort, ldapCertSearchDN, ldapUser, ldapPassword, issuer, serialNumberHex);

            if (cerX509 == null) throw new Exception("Sertifikat LDAP direktoriyasında tapılmadı");

            X509Certificate2 cert = ConvertCertToCert2(cerX509);

            if (cert == null) throw new Exception("Sertifikat LDAP direktoriyasında tapılmadı");

            res.ValidFrom = cert.NotBefore;
            res.ValidTo = cert.NotAfter;

            foreach (System.Security.Cryptography.Xml.Reference reference in signedXml.Signature.SignedInfo.References)
            {
                if (reference.Uri == null)
                {
                    Type type = typeof(System.Security.Cryptography.Xml.Reference);
                    FieldInfo refTargetFI = type.GetField("m_refTarget", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? type.GetField("_refTarget", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The URI-less reference is pointed at pydNode in the loaded document, which
                    // still holds the inner signatures exactly as they were signed.
                    refTargetFI.SetValue(reference, pydNode);
                    FieldInfo refTargetTypeFI = type.GetField("m_refTargetType", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? type.GetField("_refTargetType", BindingFlags.Instance | BindingFlags.NonPublic);
                    var refTargetTypeType = type.Assembly.GetType("System.Security.Cryptography.Xml.ReferenceTargetType");
                    refTargetTypeFI.SetValue(reference, Enum.ToObject(refTargetTypeType, 1));
                }
            }

            bool verified = false;
            try
            {
                verified = signedXml.CheckSignature(cert, true);
            }
            catch { }

            res.Result = verified ? "verified" : "not verified";

            return res;
        }


        #endregion

        #region Configurations

        /// <summary>
        /// Settings from the settings file: the signer fields come from one Certificate entry
        /// chosen by ID and the LDAP fields from the root. Unset fields keep defaults: null
        /// strings, zero integers and a false flag.
        /// </summary>
        public struct Config
        {
            public string cer_issuer;
            public string cer_serial;

            /// <summary>
            /// 1 selects the store certificate by issuer and serial; any other value signs without
            /// a pinned certificate.
            /// </summary>
            public int cer_select;
            /// <summary>
            /// A signature-algorithm OID from the lists in GetDigestAlgNameByOid and the related
            /// mappers.
            /// </summary>
            public string hash_oid;
            /// <summary>
            /// 0 produces a detached CMS; any other value embeds the content.
            /// </summary>
            public int detached;
            /// <summary>
            /// 0 to 3 select None, ExcludeRoot, EndCertOnly and WholeChain.
            /// </summary>
            public int cer_include;

            public string ldapServer;
            /// <summary>
            /// Kept as text and placed in the LDAP path unchanged.
            /// </summary>
            public string ldapPort;
            public string ldapUser;
            public string ldapPassword;
            public string ldapCertSearchDN;

            /// <summary>
            /// True only when the element's value is "1"; enables the personal-store cache in
            /// GetCertificateX509.
            /// </summary>
            public bool saveLdapSearchResult;
        }

        

        /// <summary>
        /// Reads the settings file from the folder of the executing assembly. Any error, such as a
        /// missing file, element or ID, is swallowed; fields read before the error stay set and the
        /// rest keep their defaults.
        /// </summary>
        public Config LoadConfig(string cer_id)
        {
            Config config = new Config();

            try
            {
                string assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The file name is fixed and the file must sit beside the assembly.
                string xmlSettingsFile = Path.Combine(assemblyFolder, "QuavoTec.xml");

                XDocument xmlDoc = XDocument.Load(xmlSettingsFile);

                var xCrypotConf = xmlDoc.Element("CryptoConf");
                config.ldapCertSearchDN = xCrypotConf.Element("ldapCertSearchDN").Value;
                config.ldapPassword = xCrypotConf.Element("ldapPassword").Value;
                config.ldapPort = xCrypotConf.Element("ldapPort").Value;
                config.ldapServer = xCrypotConf.Element("ldapServer").Value;
                config.ldapUser = xCrypotConf.Element("ldapUser").Value;

                // The element is optional: when it is missing, Value on a null element throws, is
                // caught here, and the flag stays false.
                try
                {
                    config.saveLdapSearchResult = xCrypotConf.Element("saveLdapSearchResult").Value == "1";
                }
                catch
                {

                }
                // A null or blank ID skips the Certificate section, which the verifiers rely on
                // when they only need LDAP settings.
                if (!string.IsNullOrWhiteSpace(cer_id))
                {
                    var xCrypotCertificates = xmlDoc.Element("CryptoConf").Element("Certificates");

                    // First throws when no Certificate has a matching ID attribute; the outer
                    // catch then leaves all signer fields at their defaults.
                    var xCrypotCertificate = xCrypotCertificates.Elements("Certificate").First(e => (string)e.Attribute("ID") == cer_id);

                    config.cer_issuer = xCrypotCertificate.Element("cer_issuer").Value;
                    config.cer_serial = xCrypotCertificate.Element("cer_serial").Value;
                    // A non-numeric value throws from Convert.ToInt32; the outer catch keeps the
                    // fields read so far and leaves the later ones at defaults.
                    config.cer_select = Convert.ToInt32(xCrypotCertificate.Element("cer_select").Value);
                    config.detached = Convert.ToInt32(xCrypotCertificate.Element("detached").Value);
                    config.cer_include = Convert.ToInt32(xCrypotCertificate.Element("cer_include").Value);
                    config.hash_oid = xCrypotCertificate.Element("hash_oid").Value;

                }

            }
            catch
            {


            }

            return config;
        }


        /// <summary>
        /// Maps a signature-algorithm OID to the digest name used by CmsSigner. RSA and ECDSA OIDs
        /// for the same hash give the same name, for example "1.2.840.10045.4.3.2" gives sha256.
        /// Unknown or null OIDs return an empty string.
        /// </summary>
        private string GetDigestAlgNameByOid(string oid)
        {
            string digestAlg = "";

            switch (oid)
            {
                case "1.2.840.113549.1.1.5":
                    digestAlg = "sha1";
                    break;
                case "1.2.840.113549.1.1.11":
                    digestAlg = "sha256";
                    break;

                case "1.2.840.113549.1.1.13":
                    digestAlg = "sha512";
                    break;
                case "1.2.840.10045.4.1":
                    digestAlg = "sha1";
                    break;
                case "1.2.840.10045.4.3.2":
                    digestAlg = "sha256";
                    break;
                case "1.2.840.10045.4.3.3":
                    digestAlg = "sha384";
                    break;
                case "1.2.840.10045.4.3.4":
                    digestAlg = "sha512";
                    break;
            }

            return digestAlg;
        }


        /// <summary>
        /// Maps the same OIDs to XML digest URIs; unknown OIDs return an empty string, which then
        /// becomes the DigestMethod of every reference.
        /// </summary>
        private string GetDigestMethodByHashOID(string hashOID)
        {
            string digestMethodHashRef = "";

            switch (hashOID)
            {
                case "1.2.840.113549.1.1.5":
                    digestMethodHashRef = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
                case "1.2.840.113549.1.1.11":
                    digestMethodHashRef = "http://www.w3.org/2001/04/xmlenc#sha256";
                    break;
                case "1.2.840.113549.1.1.13":
                    digestMethodHashRef = "http://www.w3.org/2001/04/xmlenc#sha512";
                    break;
                case "1.2.840.10045.4.1":
                    digestMethodHashRef = "http://www.w3.org/2000/09/xmldsig#sha1";
                    break;
                case "1.2.840.10045.4.3.2":
                    digestMethodHashRef = "http://www.w3.org/2001/04/xmlenc#sha256";
                    break;
                case "1.2.840.10045.4.3.3":
                    digestMethodHashRef = "http://www.w3.org/2001/04/xmlenc#sha384";
                    break;
                case "1.2.840.10045.4.3.4":
                    digestMethodHashRef = "http://www.w3.org/2001/04/xmlenc#sha512";
                    break;
            }

            return digestMethodHashRef;
        }



        /// <summary>
        /// Chooses the XML signature URI from the key type and the OID, throwing for keys that are
        /// not DSA, RSA or ECDsa. Each branch recognises only 1.2.840.113549.1.1.5, .11 and .13;
        /// for example an ECDsa key with .11 gives the ecdsa-sha256 URI. Other OIDs return an empty
        /// string.
        /// </summary>
        private string GetSignatureMethodByHashOID(AsymmetricAlgorithm signingKey, string hashOID)
        {
            string signatureMethod = "";

            if (!(signingKey is DSA) && !(signingKey is RSA) && !(signingKey is ECDsa))
            {
                throw new CryptographicException("Cryptography_Xml_CreatedKeyFailed");
            }

            if (signingKey is DSA)
            {
                switch (hashOID)
                {
                    case "1.2.840.113549.1.1.5":
                        signatureMethod = "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
                        break;
                    case "1.2.840.113549.1.1.11":
                        signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#dsa-sha256";
                        break;
                    case "1.2.840.113549.1.1.13":
                        signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#dsa-sha512";
                        break;
                }
            }
            else if (signingKey is RSA)
            {
                switch (hashOID)
                {
                    case "1.2.840.113549.1.1.5":
                        signatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                        break;
                    case "1.2.840.113549.1.1.11":
                        signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                        break;

                    case "1.2.840.113549.1.1.13":
                        signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
                        break;
                }
            }
            else if (signingKey is ECDsa)
            {
                switch (hashOID)
                {
                    case "1.2.840.113549.1.1.5":
                        signatureMethod = "http://www.w3.org/2000/09/xmldsig#ecdsa-sha1";
                        break;
                    case "1.2.840.113549.1.1.11":
                        signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
                        break;

                    case "1.2.840.113549.1.1.13":
                        signatureMethod = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512";
                        break;
                }
            }


            return signatureMethod;
        }




        #region Normalize XML
        /// <summary>
        /// Appends a compact form of the nodes to b: a name, then "&lt;" children "&gt;" for nodes
        /// with children, "=text=" for a leaf with non-blank text, and "&lt;&gt;" for an empty
        /// leaf. For example &lt;a&gt;&lt;b&gt;x&lt;/b&gt;&lt;c/&gt;&lt;/a&gt; yields
        /// a&lt;b&lt;=x=&gt;c&lt;&gt;&gt;.
        /// </summary>
        private static void Canonicalise(System.Xml.XmlNodeList nodes, System.Text.StringBuilder b)
        {
            foreach (System.Xml.XmlNode node in nodes)
            {
                // Text nodes are named "#text" and contribute only their value.
                if (!node.Name.Equals("#text"))
                {
                    b.Append(node.Name);
                }
                if (!node.HasChildNodes)
                {
                    // first is reset for every leaf, so the closing "=" appears only after text
                    // and "<>" only when the text is blank.
                    bool first = true;
                    if (!string.IsNullOrWhiteSpace(node.InnerText))
                    {
                        if (first)
                        {
                            first = false;
                            b.Append("=");
                        }
                        // Line endings are normalised so CRLF and LF inputs flatten to the same
                        // string.
                        b.Append(node.InnerText.Replace("\r\n", "\n"));
                    }
                    if (first)
                    {
                        b.Append("<>");
                    }
                    else
                    {
                        b.Append("=");
                    }
                }
                else
                {
                    b.Append("<");
                    Canonicalise(node.ChildNodes, b);
                    b.Append(">");
                }
            }
        }

        #endregion Normalize XML


        #endregion

        #region CertificateFunctions

        /// <summary>
        /// Returns the certificate for an issuer DN and hex serial, or null. With
        /// saveLdapSearchResult off it always queries LDAP. With it on it checks the personal store
        /// first; on a miss it fetches from LDAP, installs the result in the store and reads it
        /// back, so later calls find it locally.
        /// </summary>
        private X509Certificate GetCertificateX509(string ldapServer, string ldapPort, string ldapCertSearchDn,
            string ldapUser, string ldapPassword, string cerIssuer, string cerSerial)
        {
            // Settings are reloaded only for the cache flag; the LDAP parameters come from the
            // arguments.
            Config config = LoadConfig(null);

            // Normalising lets a DN like "cn=X,o=Y" compare equal to the "CN=X, O=Y" form used in
            // the store comparison and the LDAP filter.
            string cerSetificateIssuerDN = CorrectIssuerDN(cerIssuer);

            

            if(!config.saveLdapSearchResult)
            {
                X509Certificate cer = GetCertificateFromLdap(ldapServer, ldapPort, ldapCertSearchDn, ldapUser, ldapPassword, cerSetificateIssuerDN, cerSerial);
                return cer;
            }

            X509Certificate2 cert = GetCertificateFromStore(cerSetificateIssuerDN, cerSerial);

            if(cert != null)
            {
                return cert;
            }
            

            X509Certificate cerOut = GetCertificateFromLdap(ldapServer, ldapPort, ldapCertSearchDn, ldapUser,
                ldapPassword, cerSetificateIssuerDN, cerSerial);

            if (cerOut == null) return null;

            // Needs write access to the current user's personal store; a failure throws out of
            // this method.
            InstallCertificateToStore(cerOut);

            // Reading back returns the store's copy, which is then compared by the same exact
            // issuer and case-insensitive serial rule.
            X509Certificate2 cert2 = GetCertificateFromStore(cerSetificateIssuerDN, cerSerial);

            if (cert2 != null)
            {
                return cert2;
            }

            return null;
        }


        /// <summary>
        /// Scans the current user's personal store; the issuer must equal Issuer exactly, while the
        /// serial comparison ignores case. Returns the first match, or null when nothing matches.
        /// </summary>
        private static X509Certificate2 GetCertificateFromStore(string issuer, string serialNumber)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Enumerator certEnum = store.Certificates.GetEnumerator();
            

            while (certEnum.MoveNext())
            {
                X509Certificate2 cer = certEnum.Current;

                if (cer.Issuer == issuer && cer.SerialNumber.ToLower() == serialNumber.ToLower()) return cer;
            }

            return null;
        }

        

        /// <summary>
        /// Converts to X509Certificate2 through its DER bytes and adds it to the current user's
        /// personal store.
        /// </summary>
        private void InstallCertificateToStore(X509Certificate cer)
        {
            X509Certificate2 cer2 = ConvertCertToCert2(cer);

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            store.Add(cer2);
            store.Close();
        }

        /// <summary>
        /// Adds a certificate that is already an X509Certificate2 to the same store.
        /// </summary>
        private void InstallCertificateToStore(X509Certificate2 cert)
        {

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            store.Add(cert);
            store.Close();
        }
       

        /// <summary>
        /// Searches objects of class user whose attributeCertificateAttribute matches both the
        /// issuer and the lowercased serial. Returns the first userCertificate value of the first
        /// hit that has one, or null.
        /// </summary>
        private static X509Certificate GetCertificateFromLdap(string ldapServer, string ldapPort, string ldapCertSearchDn,
            string ldapUser, string ldapPassword, string cerIssuer, string cerSerial)
        {
            string ldapPath = "LDAP://" + ldapServer + ":" + ldapPort + "/" + ldapCertSearchDn;

            DirectoryEntry ldapEnty = null;

            // A blank user or password means an anonymous bind with both credentials null.
            if (string.IsNullOrWhiteSpace(ldapUser) || string.IsNullOrWhiteSpace(ldapPassword))
            {
                ldapEnty = new System.DirectoryServices.DirectoryEntry(ldapPath, null, null);
            }
            else
            {
                ldapEnty = new System.DirectoryServices.DirectoryEntry(ldapPath, ldapUser, ldapPassword);
            }
            // None selects simple binding without signing or encryption for the LDAP provider.
            ldapEnty.AuthenticationType = AuthenticationTypes.None;
            

            DirectorySearcher directorySearcher = new DirectorySearcher(ldapEnty);

            directorySearcher.PropertiesToLoad.Add("userCertificate");

            // For issuer "CN=A(B)" and serial "0AB1" the filter is
            // (&(objectClass=user)(attributeCertificateAttribute=Issuer=CN=A\28B\29)(attributeCertificateAttribute=serialNumber=0ab1)).
            directorySearcher.Filter = "(&(objectClass=user)(attributeCertificateAttribute=Issuer=" + EscapeLdapFilterValue(cerIssuer)
                + ")(attributeCertificateAttribute=serialNumber=" + EscapeLdapFilterValue(cerSerial.ToLower()) + "))";

            // A non-zero PageSize makes the search paged, so results beyond a server's size limit
            // are still returned.
            directorySearcher.PageSize = 30000;


            SearchResultCollection searchResult = directorySearcher.FindAll();

            foreach (SearchResult search in searchResult)
            {
                if (search.Properties.Contains("userCertificate"))
                {
                    // Only the first value is read when an entry holds several certificates.
                    byte[] byteArray = (byte[])search.Properties["userCertificate"][0];

                    X509Certificate cer = new X509Certificate(byteArray);

                    return cer;
                }
            }

            return null;
        }

        /// <summary>
        /// Escapes the five filter-special characters as a backslash plus two hex digits, so a
        /// value cannot change the filter's structure; for example "a*b" becomes "a\2ab". Null is
        /// returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return value;

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }

            return sb.ToString();
        }

        

        //Conversion functions

        private X509Certificate2 ConvertCertToCert2(X509Certificate cert)
        {
            // Rebuilds an X509Certificate2 from the DER bytes of cert.
            X509Certificate2 x509 = new X509Certificate2(cert.GetRawCertData());

            return x509;
        }

        /// <summary>
        /// Returns an empty string for null, otherwise base64 DER without PEM markers.
        /// </summary>
        private static string X509CertificateToBase64String(X509Certificate cer)
        {
            if (cer == null) return "";
            return Convert.ToBase64String(cer.Export(X509ContentType.Cert));
        }

        private static string X509Certificate2ToBase64String(X509Certificate2 cer)
        {
            if (cer == null) return "";
            return Convert.ToBase64String(cer.Export(X509ContentType.Cert));
        }

        /// <summary>
        /// Only the marker text is removed; line breaks left behind are ignored by
        /// Convert.FromBase64String.
        /// </summary>
        private static string RemoveCertHeaderAndFooter(string cerBody)
        {
            string res = cerBody.Replace("-----BEGIN CERTIFICATE-----", "");
            res = res.Replace("-----END CERTIFICATE-----", "");

            return res;
        }

        /// <summary>
        /// Accepts PEM or bare base64; invalid base64 throws FormatException.
        /// </summary>
        private static X509Certificate2 ParseCertificate2(string cerBody)
        {
            string cerBodyInner = RemoveCertHeaderAndFooter(cerBody);

            X509Certificate2 x509Cer = new X509Certificate2(Convert.FromBase64String(cerBodyInner));

            return x509Cer;
        }


        private static X509Certificate ParseCertificate(string cerBody)
        {
            string cerBodyInner = RemoveCertHeaderAndFooter(cerBody);

            X509Certificate x509Cer = new X509Certificate(Convert.FromBase64String(cerBodyInner));

            return x509Cer;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Converts a decimal serial to uppercase hex of its two's-complement big-endian bytes. For
        /// example "4660" gives "1234", while "255" gives "00FF" because ToByteArray adds a zero
        /// sign byte when the top bit is set. Non-numeric input throws.
        /// </summary>
        public static string DecToHex(string decValue)
        {
            BigInteger bigInt = BigInteger.Parse(decValue);
            byte[] reversedByteArr = bigInt.ToByteArray().Reverse().ToArray();
            string res = BitConverter.ToString(reversedByteArr).Replace("-", "");

            return res;
        }

        /// <summary>
        /// Rebuilds a DN with uppercase CN, OU, O and C keys and ", " separators; for example
        /// "cn=Test CA,o=Org,c=AZ" gives "CN=Test CA, O=Org, C=AZ".
        /// </summary>
        private string CorrectIssuerDN(string issuerDN)
        {
            StringBuilder sb = new StringBuilder();

            List<string> li = issuerDN.Split(',').ToList();

            foreach (string s in li)
            {
                string inner = s;

                inner = inner.Trim();

                inner = inner.Replace("cn=", "CN=");
                inner = inner.Replace("cN=", "CN=");
                inner = inner.Replace("Cn=", "CN=");


                inner = inner.Replace("ou=", "OU=");
                inner = inner.Replace("oU=", "OU=");
                inner = inner.Replace("Ou=", "OU=");

                inner = inner.Replace("o=", "O=");

                inner = inner.Replace("c=", "C=");

                sb.Append(string.Format("{0}, ", inner));
            }

            // Trim and Trim(',') remove the trailing ", " appended after the last part.
            string res = sb.ToString().Trim().Trim(',');

            return res;
        }
        #endregion



    }
}
