// Stand-in for the Microsoft.Xades library (XAdES-BES signatures built on SignedXml), which no package registry serves.
// It holds only the members that CryptoLib calls.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    public class XadesSignedXml : SignedXml
    {
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private XmlElement loadedSignature;

        public XadesSignedXml(XmlDocument document) : base(document) { }

        public XadesSignedXml(XmlElement element) : base(element) { }

        public string SignatureValueId { get; set; }

        // Puts the QualifyingProperties into a ds:Object and signs its SignedProperties through a reference of their own.
        public void AddXadesObject(XadesObject xadesObject, string digestMethod)
        {
            SignedProperties signedProperties = xadesObject.QualifyingProperties.SignedProperties;

            DataObject dataObject = new DataObject();
            dataObject.Id = xadesObject.Id;
            dataObject.Data = BuildQualifyingProperties(signedProperties);
            AddObject(dataObject);

            Reference reference = new Reference("#" + signedProperties.Id);
            reference.Type = SignedPropertiesType;
            reference.DigestMethod = digestMethod;
            reference.AddTransform(new XmlDsigExcC14NTransform());
            AddReference(reference);
        }

        public new void LoadXml(XmlElement value)
        {
            base.LoadXml(value);
            loadedSignature = value;
        }

        public new XmlElement GetXml()
        {
            XmlElement signature = base.GetXml();
            if (SignatureValueId != null)
            {
                signature["SignatureValue", XmlDsigNamespaceUrl].SetAttribute("Id", SignatureValueId);
            }
            return signature;
        }

        // SignedXml looks for a referenced id in the signed document only; KeyInfo and SignedProperties lie in the signature.
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement found = base.GetIdElement(document, idValue);
            if (found != null) return found;

            List<XmlElement> roots = new List<XmlElement>();
            if (loadedSignature != null)
            {
                roots.Add(loadedSignature);
            }
            else
            {
                if (KeyInfo != null) roots.Add(KeyInfo.GetXml());
                foreach (DataObject dataObject in Signature.ObjectList) roots.Add(dataObject.GetXml());
            }

            foreach (XmlElement root in roots)
            {
                if (root.GetAttribute("Id") == idValue) return root;
                foreach (XmlElement element in root.GetElementsByTagName("*"))
                {
                    if (element.GetAttribute("Id") == idValue) return element;
                }
            }
            return null;
        }

        private static XmlNodeList BuildQualifyingProperties(SignedProperties signedProperties)
        {
            SignedSignatureProperties properties = signedProperties.SignedSignatureProperties;
            XmlDocument doc = new XmlDocument();

            XmlElement signedPropertiesElement = Append(Append(doc, "QualifyingProperties"), "SignedProperties");
            signedPropertiesElement.SetAttribute("Id", signedProperties.Id);
            XmlElement signatureProperties = Append(signedPropertiesElement, "SignedSignatureProperties");

            Append(signatureProperties, "SigningTime").InnerText = XmlConvert.ToString(properties.SigningTime, XmlDateTimeSerializationMode.Local);
            XmlElement signingCertificate = Append(signatureProperties, "SigningCertificate");
            // Each Cert becomes an empty xades:Cert element, because Cert here has no members; the
            // real library writes the certificate digest and issuer serial inside it.
            foreach (Cert cert in properties.SigningCertificate.CertCollection) Append(signingCertificate, "Cert");
            XmlElement policy = Append(signatureProperties, "SignaturePolicyIdentifier");
            // The policy element is written even when the flag is false, and is then left empty.
            if (properties.SignaturePolicyIdentifier.SignaturePolicyImplied) Append(policy, "SignaturePolicyImplied");

            return doc.ChildNodes;
        }

        private static XmlElement Append(XmlNode parent, string name)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            return (XmlElement)parent.AppendChild(doc.CreateElement("xades", name, XadesNamespaceUri));
        }
    }

    public class XadesObject
    {
        public string Id { get; set; }
        public QualifyingProperties QualifyingProperties { get; } = new QualifyingProperties();
    }

    public class QualifyingProperties
    {
        public SignedProperties SignedProperties { get; } = new SignedProperties();
    }

    public class SignedProperties
    {
        public string Id { get; set; }
        public SignedSignatureProperties SignedSignatureProperties { get; } = new SignedSignatureProperties();
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; set; }
        public SigningCertificate SigningCertificate { get; } = new SigningCertificate();
        public SignaturePolicyIdentifier SignaturePolicyIdentifier { get; } = new SignaturePolicyIdentifier();
    }

    public class SigningCertificate
    {
        public List<Cert> CertCollection { get; } = new List<Cert>();
    }

    public class SignaturePolicyIdentifier
    {
        public bool SignaturePolicyImplied { get; set; }
    }

    public class Cert
    {
    }
}
