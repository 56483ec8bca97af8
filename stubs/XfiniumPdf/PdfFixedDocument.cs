// Stand-in for the PDF library Xfinium.Pdf (not served here): the document, its pages and the
// saving of the file. Own code, written from what Bridelor's PDF.cs calls: it writes a plain PDF
// file (pages of US Letter size, text in standard or embedded TrueType fonts, filled rectangles,
// images). A certification signature is kept as an empty signature field: the stand-in does not sign.
using System.Collections.Generic;
using System.IO;
using Xfinium.Pdf.DigitalSignatures;
using Xfinium.Pdf.Forms;
using Xfinium.Pdf.Graphics;

namespace Xfinium.Pdf
{
    public enum PdfVersion
    {
        PDF_1_4,
        PDF_1_6
    }

    /// <summary>
    /// A width and a height in points.
    /// </summary>
    public class PdfSize
    {
        public PdfSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public class PdfFixedDocument
    {
        public PdfPageCollection Pages { get; } = new PdfPageCollection();

        public PdfVersion PdfVersion { get; set; } = PdfVersion.PDF_1_4;

        /// <summary>
        /// The stand-in does not sign: the field stays an unsigned field of its page.
        /// </summary>
        public void CertifyDocument(PdfSignatureField field, PdfDigitalSignatureAllowedChanges allowedChanges)
        {
        }

        public void Save(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                new PdfFileWriter(stream).WriteDocument(this);
            }
        }
    }

    public class PdfPageCollection : List<PdfPage>
    {
        /// <summary>
        /// Add a new blank page at the end and return it.
        /// </summary>
        public PdfPage Add()
        {
            var page = new PdfPage();
            Add(page);
            return page;
        }
    }

    public class PdfPage
    {
        internal const double LetterWidth = 612, LetterHeight = 792;

        public PdfPage()
        {
            Graphics = new PdfPageGraphics(LetterHeight);
        }

        internal double Width => LetterWidth;
        internal double Height => LetterHeight;

        public PdfPageGraphics Graphics { get; }

        public List<PdfSignatureField> Fields { get; } = new List<PdfSignatureField>();
    }
}
