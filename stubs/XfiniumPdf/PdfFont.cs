// Stand-in for the PDF library Xfinium.Pdf (not served here): fonts. Own code. A standard font is
// one of the PDF base fonts (here Helvetica, regular or bold), measured with its published glyph
// widths and written with WinAnsi encoding. A TrueType font is read from its file (glyph map and
// widths), written as a Unicode (Identity-H) font and embedded when asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Xfinium.Pdf.Graphics
{
    public abstract class PdfFont
    {
        protected PdfFont(double size)
        {
            Size = size;
        }

        /// <summary>
        /// Asks for the bold face; a TrueType font has the face of its file and keeps it.
        /// </summary>
        public bool Bold { get; set; }

        internal double Size { get; }

        /// <summary>From the top of a line to its baseline, in points.</summary>
        internal abstract double Ascent { get; }

        /// <summary>From one line's top to the next, in points.</summary>
        internal abstract double LineHeight { get; }

        internal abstract double MeasureWidth(string text);

        /// <summary>The bytes that show the text with this font in a page's operators.</summary>
        internal abstract byte[] Encode(string text);

        /// <summary>Fonts with the same key are one font object in the file.</summary>
        internal abstract string FontKey { get; }

        /// <summary>Write the font object numbered fontObject; sameFonts are all fonts of its key.</summary>
        internal abstract void WriteFont(PdfFileWriter writer, int fontObject, IEnumerable<PdfFont> sameFonts);
    }

    /// <summary>
    /// Only Helvetica is offered here, and its bold form comes through the Bold property. The
    /// library's own enum also names the other standard PDF faces, such as Times, Courier, Symbol
    /// and ZapfDingbats.
    /// </summary>
    public enum PdfStandardFontFace
    {
        Helvetica
    }

    public class PdfStandardFont : PdfFont
    {
        // Glyph widths (1/1000 of the size) of WinAnsi codes 32..255, from the fonts' metrics.
        private static readonly short[] HelveticaWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556,
            556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778,
            722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278,
            278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0, 556, 0, 222, 556, 333,
            1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0, 0, 222, 222, 333, 333, 350, 556, 1000, 333,
            1000, 500, 333, 944, 0, 500, 667, 278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 333, 584,
            333, 737, 333, 400, 584, 333, 333, 333, 578, 537, 278, 333, 333, 365, 333, 834, 834, 834, 611, 667,
            667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278, 722, 722, 778, 778, 778,
            778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611, 556, 556, 556, 556, 556, 556, 889, 500, 556,
            556, 556, 556, 278, 278, 278, 278, 556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556,
            500, 556, 500
        };

        private static readonly short[] HelveticaBoldWidths =
        {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556,
            556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611, 975, 722, 722, 722, 722, 667, 611, 778,
            722, 278, 556, 722, 611, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333,
            278, 333, 584, 556, 333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0, 556, 0, 278, 556, 500,
            1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0, 0, 278, 278, 500, 500, 350, 556, 1000, 333,
            1000, 556, 333, 944, 0, 500, 667, 278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 333, 584,
            333, 737, 333, 400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 333, 834, 834, 834, 611, 722,
            722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278, 722, 722, 778, 778, 778,
            778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611, 556, 556, 556, 556, 556, 556, 889, 556, 556,
            556, 556, 556, 278, 278, 278, 278, 611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611,
            556, 611, 556
        };

        private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);

        public PdfStandardFont(PdfStandardFontFace face, double size) : base(size)
        {
            Face = face;
        }

        internal PdfStandardFontFace Face { get; }

        private string BaseFont => Bold ? "Helvetica-Bold" : "Helvetica";

        // The fonts' bounding boxes: Helvetica -225..931, Helvetica-Bold -228..962.
        internal override double Ascent => Size * (Bold ? 0.962 : 0.931);
        internal override double LineHeight => Size * (Bold ? 1.19 : 1.156);

        internal override double MeasureWidth(string text)
        {
            short[] widths = Bold ? HelveticaBoldWidths : HelveticaWidths;
            double sum = 0;
            foreach (byte b in Encode(text))
            {
                if (b >= 32)
                    sum += widths[b - 32];
            }
            return sum * Size / 1000;
        }

        internal override byte[] Encode(string text) => WinAnsi.GetBytes(text);

        internal override string FontKey => BaseFont;

        internal override void WriteFont(PdfFileWriter writer, int fontObject, IEnumerable<PdfFont> sameFonts)
        {
            writer.WriteObject(fontObject, "<< /Type /Font /Subtype /Type1 /BaseFont /" + BaseFont + " /Encoding /WinAnsiEncoding >>");
        }
    }

    public class PdfUnicodeTrueTypeFont : PdfFont
    {
        private readonly byte[] file;
        private readonly bool embed;
        private readonly int unitsPerEm, ascender, descender, lineGap;
        private readonly int xMin, yMin, xMax, yMax;
        private readonly ushort[] advances;
        private readonly string postScriptName;
        private readonly int cmapOffset;        // format 4 subtable
        private readonly Dictionary<char, ushort> glyphOf = new Dictionary<char, ushort>();
        // Glyphs shown so far, with the character each stands for (for the ToUnicode map).
        private readonly Dictionary<ushort, char> usedGlyphs = new Dictionary<ushort, char>();

        public PdfUnicodeTrueTypeFont(Stream stream, double size, bool embed) : base(size)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            file = copy.ToArray();
            this.embed = embed;

            var tables = new Dictionary<string, int>();
            int numTables = U16(4);
            for (int i = 0; i < numTables; i++)
            {
                int rec = 12 + 16 * i;
                tables[Encoding.ASCII.GetString(file, rec, 4)] = (int)U32(rec + 8);
            }

            int head = tables["head"];
            unitsPerEm = U16(head + 18);
            xMin = S16(head + 36);
            yMin = S16(head + 38);
            xMax = S16(head + 40);
            yMax = S16(head + 42);

            int hhea = tables["hhea"];
            ascender = S16(hhea + 4);
            descender = S16(hhea + 6);
            lineGap = S16(hhea + 8);
            int numberOfHMetrics = U16(hhea + 34);

            int hmtx = tables["hmtx"];
            advances = new ushort[numberOfHMetrics];
            for (int i = 0; i < numberOfHMetrics; i++)
                advances[i] = (ushort)U16(hmtx + 4 * i);

            int cmap = tables["cmap"];
            cmapOffset = -1;
            for (int i = 0, n = U16(cmap + 2); i < n; i++)
            {
                int platform = U16(cmap + 4 + 8 * i), encoding = U16(cmap + 6 + 8 * i);
                int sub = cmap + (int)U32(cmap + 8 + 8 * i);
                if (U16(sub) == 4 && ((platform == 3 && encoding == 1) || platform == 0))
                {
                    cmapOffset = sub;
                    break;
                }
            }

            postScriptName = "TrueTypeFont";
            if (tables.TryGetValue("name", out int name))
            {
                int count = U16(name + 2), strings = name + U16(name + 4);
                for (int i = 0; i < count; i++)
                {
                    int rec = name + 6 + 12 * i;
                    if (U16(rec + 6) != 6)
                        continue;
                    int platform = U16(rec), length = U16(rec + 8), offset = strings + U16(rec + 10);
                    postScriptName = platform == 3 || platform == 0
                        ? Encoding.BigEndianUnicode.GetString(file, offset, length)
                        : Encoding.ASCII.GetString(file, offset, length);
                    break;
                }
            }
            postScriptName = new string(postScriptName.Where(c => c > ' ' && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0).ToArray());
        }

        internal override double Ascent => Size * ascender / unitsPerEm;
        internal override double LineHeight => Size * (ascender - descender + lineGap) / unitsPerEm;

        internal override double MeasureWidth(string text)
        {
            double sum = 0;
            foreach (char c in text)
                sum += Advance(GlyphOf(c));
            return sum * Size / unitsPerEm;
        }

        internal override byte[] Encode(string text)
        {
            var bytes = new byte[text.Length * 2];
            for (int i = 0; i < text.Length; i++)
            {
                ushort glyph = GlyphOf(text[i]);
                usedGlyphs[glyph] = text[i];
                bytes[2 * i] = (byte)(glyph >> 8);
                bytes[2 * i + 1] = (byte)glyph;
            }
            return bytes;
        }

        internal override string FontKey
        {
            get
            {
                using (var sha = SHA1.Create())
                    return "TT" + (embed ? "E" : "") + Convert.ToBase64String(sha.ComputeHash(file));
            }
        }

        internal override void WriteFont(PdfFileWriter writer, int fontObject, IEnumerable<PdfFont> sameFonts)
        {
            var used = new SortedDictionary<ushort, char>();
            foreach (PdfUnicodeTrueTypeFont font in sameFonts)
                foreach (var pair in font.usedGlyphs)
                    used[pair.Key] = pair.Value;

            int cidFont = writer.Allocate(), descriptor = writer.Allocate(), toUnicode = writer.Allocate();
            int fontFile = embed ? writer.Allocate() : 0;

            writer.WriteObject(fontObject, "<< /Type /Font /Subtype /Type0 /BaseFont /" + postScriptName +
                " /Encoding /Identity-H /DescendantFonts [" + cidFont + " 0 R] /ToUnicode " + toUnicode + " 0 R >>");

            var widths = new StringBuilder();
            foreach (ushort glyph in used.Keys)
                widths.Append(glyph).Append(" [").Append(Scale(Advance(glyph))).Append("] ");
            writer.WriteObject(cidFont, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /" + postScriptName +
                " /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor " +
                descriptor + " 0 R /CIDToGIDMap /Identity /W [" + widths + "] >>");

            writer.WriteObject(descriptor, "<< /Type /FontDescriptor /FontName /" + postScriptName +
                " /Flags 32 /FontBBox [" + Scale(xMin) + " " + Scale(yMin) + " " + Scale(xMax) + " " + Scale(yMax) +
                "] /ItalicAngle 0 /Ascent " + Scale(ascender) + " /Descent " + Scale(descender) +
                " /CapHeight " + Scale(ascender) + " /StemV 80" + (embed ? " /FontFile2 " + fontFile + " 0 R" : "") + " >>");

            var cmap = new StringBuilder();
            cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
                .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
                .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
                .Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            var pairs = used.ToList();
            for (int start = 0; start < pairs.Count; start += 100)
            {
                var block = pairs.Skip(start).Take(100).ToList();
                cmap.Append(block.Count).Append(" beginbfchar\n");
                foreach (var pair in block)
                    cmap.Append('<').Append(pair.Key.ToString("X4")).Append("> <").Append(((int)pair.Value).ToString("X4")).Append(">\n");
                cmap.Append("endbfchar\n");
            }
            cmap.Append("endcmap\nCMapName currentdict /CMapResource defineresource pop\nend\nend\n");
            writer.WriteStream(toUnicode, "", Encoding.ASCII.GetBytes(cmap.ToString()));

            if (embed)
                writer.WriteStream(fontFile, "/Length1 " + file.Length, file);
        }

        private int Scale(int fontUnits) => (int)Math.Round(fontUnits * 1000.0 / unitsPerEm);

        private int Advance(ushort glyph) => advances[Math.Min(glyph, advances.Length - 1)];

        /// <summary>
        /// The glyph of a character from the font's Unicode map (format 4); 0 where there is none.
        /// </summary>
        private ushort GlyphOf(char c)
        {
            if (glyphOf.TryGetValue(c, out ushort glyph))
                return glyph;
            glyph = 0;
            if (cmapOffset >= 0)
            {
                int segCount = U16(cmapOffset + 6) / 2;
                int ends = cmapOffset + 14, starts = ends + 2 * segCount + 2;
                int deltas = starts + 2 * segCount, rangeOffsets = deltas + 2 * segCount;
                for (int i = 0; i < segCount; i++)
                {
                    if (c > U16(ends + 2 * i))
                        continue;
                    int start = U16(starts + 2 * i);
                    if (c < start)
                        break;
                    int delta = S16(deltas + 2 * i), rangeOffset = U16(rangeOffsets + 2 * i);
                    if (rangeOffset == 0)
                        glyph = (ushort)(c + delta);
                    else
                    {
                        int g = U16(rangeOffsets + 2 * i + rangeOffset + 2 * (c - start));
                        glyph = g == 0 ? (ushort)0 : (ushort)(g + delta);
                    }
                    break;
                }
            }
            glyphOf[c] = glyph;
            return glyph;
        }

        private int U16(int at) => (file[at] << 8) | file[at + 1];
        private int S16(int at) => (short)U16(at);
        private uint U32(int at) => ((uint)U16(at) << 16) | (uint)U16(at + 2);
    }
}
