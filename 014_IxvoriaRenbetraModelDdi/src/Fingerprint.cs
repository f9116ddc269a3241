/*
 * Holds a fingerprint value with its algorithm specification and version and a content type that
 * defaults to FingerprintContent.Data.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    public class Fingerprint
    {
        public string FingerprintValue { get; set; }

        public string AlgorithmSpecification { get; set; }

        public string AlgorithmVersion { get; set; }

        public FingerprintContent ContentType { get; set; }

        public Fingerprint()
        {
            ContentType = FingerprintContent.Data;
        }
    }
}
