// Stand-in for the PDF library Xfinium.Pdf (not served here): the writer of the PDF file. Own code:
// numbered objects, page tree, fonts, images, signature fields, cross-reference table and trailer.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xfinium.Pdf.Forms;
using Xfinium.Pdf.Graphics;

namespace Xfinium.Pdf
{
    internal class PdfFileWriter
    {
        private readonly Stream stream;
        private long position;
        // Offset of each object in the file, by object number (0 is the free head).
        private readonly List<long> offsets = new List<long> { 0 };

        public PdfFileWriter(Stream stream)
        {
            this.stream = stream;
        }

        public int Allocate()
        {
            offsets.Add(-1);
            return offsets.Count - 1;
        }

        public void WriteObject(int number, string body)
        {
            offsets[number] = position;
            Write(number + " 0 obj\n" + body + "\nendobj\n");
        }

        /// <summary>
        /// Write a stream object, compressing the data; dictionaryEntries go into its dictionary.
        /// </summary>
        public void WriteStream(int number, string dictionaryEntries, byte[] data, bool compressed = false)
        {
            byte[] bytes = compressed ? data : Zlib.Compress(data);
            offsets[number] = position;
            Write(number + " 0 obj\n<< " + dictionaryEntries + " /Filter /FlateDecode /Length " + bytes.Length + " >>\nstream\n");
            Write(bytes);
            Write("\nendstream\nendobj\n");
        }

        public void WriteDocument(PdfFixedDocument document)
        {
            Write(document.PdfVersion == PdfVersion.PDF_1_6 ? "%PDF-1.6\n" : "%PDF-1.4\n");
            Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });

            int catalog = Allocate(), pageTree = Allocate();
            var fontObjects = new Dictionary<string, int>();
            var fontGroups = new Dictionary<string, List<PdfFont>>();
            var imageObjects = new Dictionary<PdfImage, int>();
            var fieldObjects = new List<int>();
            var pageObjects = new List<int>();

            foreach (PdfPage page in document.Pages)
            {
                int pageObject = Allocate(), contents = Allocate();
                pageObjects.Add(pageObject);
                PdfPageGraphics graphics = page.Graphics;

                var resources = new StringBuilder("<< /ProcSet [/PDF /Text /ImageC]");
                if (graphics.Fonts.Count > 0)
                {
                    resources.Append(" /Font <<");
                    foreach (var pair in graphics.Fonts)
                    {
                        string key = pair.Key.FontKey;
                        if (!fontObjects.TryGetValue(key, out int number))
                        {
                            fontObjects[key] = number = Allocate();
                            fontGroups[key] = new List<PdfFont>();
                        }
                        fontGroups[key].Add(pair.Key);
                        resources.Append(" /").Append(pair.Value).Append(' ').Append(number).Append(" 0 R");
                    }
                    resources.Append(" >>");
                }
                if (graphics.Images.Count > 0)
                {
                    resources.Append(" /XObject <<");
                    foreach (var pair in graphics.Images)
                    {
                        if (!imageObjects.TryGetValue(pair.Key, out int number))
                            imageObjects[pair.Key] = number = Allocate();
                        resources.Append(" /").Append(pair.Value).Append(' ').Append(number).Append(" 0 R");
                    }
                    resources.Append(" >>");
                }
                resources.Append(" >>");

                var fields = page.Fields.Select(f => (Field: f, Number: Allocate())).ToList();
                fieldObjects.AddRange(fields.Select(f => f.Number));
                string annots = fields.Count == 0 ? "" : " /Annots [" + string.Join(" ", fields.Select(f => f.Number + " 0 R")) + "]";

                WriteObject(pageObject, "<< /Type /Page /Parent " + pageTree + " 0 R /MediaBox [0 0 " +
                    PdfPageGraphics.Num(page.Width) + " " + PdfPageGraphics.Num(page.Height) + "] /Resources " +
                    resources + " /Contents " + contents + " 0 R" + annots + " >>");
                WriteStream(contents, "", graphics.Content, true);
                // A signature field is written unsigned: an invisible widget with no value.
                foreach (var (field, number) in fields)
                {
                    WriteObject(number, "<< /Type /Annot /Subtype /Widget /FT /Sig /T " + TextString(field.Name) +
                        " /Rect [0 0 0 0] /F 132 /P " + pageObject + " 0 R >>");
                }
            }

            foreach (var pair in fontGroups)
                pair.Value[0].WriteFont(this, fontObjects[pair.Key], pair.Value);

            foreach (var pair in imageObjects)
            {
                PdfImage image = pair.Key;
                WriteStream(pair.Value, "/Type /XObject /Subtype /Image /Width " + image.PixelWidth + " /Height " +
                    image.PixelHeight + " /ColorSpace /DeviceRGB /BitsPerComponent 8", image.Rgb);
            }

            WriteObject(pageTree, "<< /Type /Pages /Kids [" + string.Join(" ", pageObjects.Select(p => p + " 0 R")) +
                "] /Count " + pageObjects.Count + " >>");
            string acroForm = fieldObjects.Count == 0 ? "" :
                " /AcroForm << /Fields [" + string.Join(" ", fieldObjects.Select(f => f + " 0 R")) + "] >>";
            WriteObject(catalog, "<< /Type /Catalog /Pages " + pageTree + " 0 R" + acroForm + " >>");

            long xref = position;
            var table = new StringBuilder();
            table.Append("xref\n0 ").Append(offsets.Count).Append('\n');
            table.Append("0000000000 65535 f \n");
            foreach (long offset in offsets.Skip(1))
                table.Append(offset.ToString("D10")).Append(" 00000 n \n");
            table.Append("trailer\n<< /Size ").Append(offsets.Count).Append(" /Root ").Append(catalog).Append(" 0 R >>\n");
            table.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
            Write(table.ToString());
        }

        /// <summary>
        /// A PDF text string: UTF-16BE with its byte order mark, in hex.
        /// </summary>
        private static string TextString(string text)
        {
            var sb = new StringBuilder("<FEFF");
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(text))
                sb.Append(b.ToString("X2"));
            return sb.Append('>').ToString();
        }

        private void Write(string text) => Write(Encoding.ASCII.GetBytes(text));

        private void Write(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            position += bytes.Length;
        }
    }

    /// <summary>
    /// The zlib form of deflate that PDF's FlateDecode reads: header, deflate data, Adler-32.
    /// </summary>
    internal static class Zlib
    {
        public static byte[] Compress(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            output.WriteByte((byte)(adler >> 24));
            output.WriteByte((byte)(adler >> 16));
            output.WriteByte((byte)(adler >> 8));
            output.WriteByte((byte)adler);
            return output.ToArray();
        }
    }
}
