using System;
using System.IO;

namespace MiteRel.Example
{
    // A caller of CryptoLib: signs a text file with a certificate entry of QuavoTec.xml,
    // then checks the signature with the signer's certificate.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono Example.exe <text file> <cer_id> <signer certificate, DER>");
                return 2;
            }

            string text = File.ReadAllText(args[0]);
            string signerCer = Convert.ToBase64String(File.ReadAllBytes(args[2]));

            CryptoLib cryptoLib = new CryptoLib();
            string signature = cryptoLib.SignTransportData(text, args[1]);
            if (signature == "")
            {
                Console.Error.WriteLine("the certificate of entry " + args[1] + " is not in the CurrentUser My store");
                return 1;
            }
            Console.WriteLine("signature: " + signature);

            string result = cryptoLib.VerifyTransportData(text, signature, signerCer);
            Console.WriteLine(result);
            return result == "verified" ? 0 : 1;
        }
    }
}
