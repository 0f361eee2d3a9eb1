using System.Collections.Generic;

namespace MiteRel
{
    // The result for the whole file, and one for each DataPDU
    public class Head002VerificationResult : XadesVerificationResult
    {
        public List<XadesVerificationResult> DataPduVerificationResult { get; set; }
    }
}
