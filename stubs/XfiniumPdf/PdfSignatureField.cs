// Stand-in for the PDF library Xfinium.Pdf (not served here): the signature field and the CMS
// signature it is given. Own code: they keep what the caller sets; the stand-in does not compute
// a signature, so the field is written unsigned.
using System.Security.Cryptography.X509Certificates;
using Xfinium.Pdf.DigitalSignatures;

namespace Xfinium.Pdf.Forms
{
    public class PdfSignatureField
    {
        public PdfSignatureField(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public PdfCmsDigitalSignature? Signature { get; set; }
    }
}

namespace Xfinium.Pdf.DigitalSignatures
{
    public enum PdfDigitalSignatureDigestAlgorithm
    {
        SHA256
    }

    public enum PdfDigitalSignatureAllowedChanges
    {
        Annotations
    }

    public class PdfCmsDigitalSignature
    {
        public X509Certificate2? Certificate { get; set; }

        public PdfDigitalSignatureDigestAlgorithm SignatureDigestAlgorithm { get; set; }
    }
}
