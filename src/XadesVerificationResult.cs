/*
 * Outcome of one XAdES signature check: signer certificate issuer, serial, validity period and
 * verdict.
 */
using System;

namespace MiteRel
{
    public class XadesVerificationResult
    {
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string Result { get; set; }
    }
}
