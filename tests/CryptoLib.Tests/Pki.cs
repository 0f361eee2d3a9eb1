using System;
using System.IO;
using Xunit;

// The tests share the certificate store and QuavoTec.xml
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiteRel.Tests
{
    // The fixed test PKI of tests/pki: the signer's key is in the CurrentUser My store, the CA is a trusted root.
    static class Pki
    {
        public const string Issuer = "CN=Test CA, O=Test, C=AZ";
        public const string Serial = "32BE51A7C0DE01";
        public const string CaSerial = "5CA7E57001";
        public const string Sha256 = "1.2.840.113549.1.1.11";

        public static readonly string Folder = Path.GetDirectoryName(typeof(CryptoLib).Assembly.Location);

        public static string Cert(string name)
        {
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Folder, "pki", name + ".cer")));
        }

        // Runs the test with a changed QuavoTec.xml, then puts the file back
        public static void WithConfig(string from, string to, Action test)
        {
            string configFile = Path.Combine(Folder, "QuavoTec.xml");
            string config = File.ReadAllText(configFile);
            try
            {
                File.WriteAllText(configFile, config.Replace(from, to));
                test();
            }
            finally
            {
                File.WriteAllText(configFile, config);
            }
        }
    }
}
