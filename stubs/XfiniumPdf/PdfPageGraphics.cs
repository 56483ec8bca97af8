// Stand-in for the PDF library Xfinium.Pdf (not served here): the drawing surface of a page, with
// colours, brushes, images and the text options. Own code: positions are given from the top left
// corner of the page in points, as Bridelor's PDF.cs gives them, and turned into PDF page
// operators (whose origin is the bottom left).
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Xfinium.Pdf.Graphics.Text;

namespace Xfinium.Pdf.Graphics
{
    public class PdfRgbColor
    {
        public PdfRgbColor(int r, int g, int b)
        {
            R = r;
            G = g;
            B = b;
        }

        internal int R { get; }
        internal int G { get; }
        internal int B { get; }

        internal string Operands => PdfPageGraphics.Num(R / 255.0) + " " + PdfPageGraphics.Num(G / 255.0) + " " + PdfPageGraphics.Num(B / 255.0);
    }

    public class PdfBrush
    {
        public PdfBrush(PdfRgbColor color)
        {
            Color = color;
        }

        internal PdfRgbColor Color { get; }
    }

    /// <summary>
    /// An outline drawn around text (stroke colour and line width).
    /// </summary>
    public class PdfPen
    {
        public PdfPen(PdfRgbColor color, double width)
        {
            Color = color;
            Width = width;
        }

        internal PdfRgbColor Color { get; }
        internal double Width { get; }
    }

    /// <summary>
    /// A bitmap taken as 8-bit RGB pixels; transparent pixels are laid over white.
    /// </summary>
    public class PdfImage
    {
        public PdfImage(Bitmap bitmap)
        {
            PixelWidth = bitmap.Width;
            PixelHeight = bitmap.Height;
            Rgb = new byte[PixelWidth * PixelHeight * 3];
            var data = bitmap.LockBits(new Rectangle(0, 0, PixelWidth, PixelHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[PixelWidth * 4];
                for (int y = 0; y < PixelHeight; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < PixelWidth; x++)
                    {
                        int a = row[x * 4 + 3];
                        int o = (y * PixelWidth + x) * 3;
                        Rgb[o] = (byte)((row[x * 4 + 2] * a + 255 * (255 - a)) / 255);
                        Rgb[o + 1] = (byte)((row[x * 4 + 1] * a + 255 * (255 - a)) / 255);
                        Rgb[o + 2] = (byte)((row[x * 4] * a + 255 * (255 - a)) / 255);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        internal int PixelWidth { get; }
        internal int PixelHeight { get; }
        internal byte[] Rgb { get; }
    }

    public class PdfStringAppearanceOptions
    {
        public PdfStringAppearanceOptions(PdfFont font, PdfPen? pen, PdfBrush? brush)
        {
            Font = font;
            Pen = pen;
            Brush = brush;
        }

        public PdfFont Font { get; }
        internal PdfPen? Pen { get; }
        internal PdfBrush? Brush { get; }
    }

    public enum PdfStringHorizontalAlign
    {
        Left,
        Center,
        Right
    }

    public enum PdfStringVerticalAlign
    {
        Top,
        Middle
    }

    /// <summary>
    /// Where a string goes: its box (X, Y from the top left; Width 0 = no wrapping; Height 0 =
    /// no vertical alignment) and its alignment in that box.
    /// </summary>
    public class PdfStringLayoutOptions
    {
        public PdfStringLayoutOptions()
        {
        }

        public PdfStringLayoutOptions(PdfStringLayoutOptions other)
        {
            X = other.X;
            Y = other.Y;
            Width = other.Width;
            Height = other.Height;
            HorizontalAlign = other.HorizontalAlign;
            VerticalAlign = other.VerticalAlign;
            ForceLongWordsWrap = other.ForceLongWordsWrap;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public PdfStringHorizontalAlign HorizontalAlign { get; set; } = PdfStringHorizontalAlign.Left;
        public PdfStringVerticalAlign VerticalAlign { get; set; } = PdfStringVerticalAlign.Top;
        public bool ForceLongWordsWrap { get; set; }
    }

    public class PdfPageGraphics
    {
        private readonly double pageHeight;
        private StringBuilder? content = new StringBuilder();
        private byte[]? compressed;

        internal PdfPageGraphics(double pageHeight)
        {
            this.pageHeight = pageHeight;
        }

        // The fonts and images that the page's operators name, with their resource names.
        internal Dictionary<PdfFont, string> Fonts { get; } = new Dictionary<PdfFont, string>();
        internal Dictionary<PdfImage, string> Images { get; } = new Dictionary<PdfImage, string>();

        internal static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Draw a string with its top left corner at (x, y), one line per line break, no wrapping.
        /// </summary>
        public void DrawString(string text, PdfFont font, PdfBrush brush, double x, double y)
        {
            var lines = PdfTextEngine.BreakLines(text, font, 0, false);
            for (int i = 0; i < lines.Count; i++)
            {
                ShowText(lines[i], font, null, brush, x, y + i * font.LineHeight);
            }
        }

        /// <summary>
        /// Draw a string wrapped to the layout's width and aligned in its box.
        /// </summary>
        public void DrawString(string text, PdfStringAppearanceOptions appearance, PdfStringLayoutOptions layout)
        {
            PdfFont font = appearance.Font;
            var lines = PdfTextEngine.BreakLines(text, font, layout.Width, layout.ForceLongWordsWrap);
            double top = layout.Y;
            if (layout.VerticalAlign == PdfStringVerticalAlign.Middle && layout.Height > 0)
            {
                top += (layout.Height - lines.Count * font.LineHeight) / 2;
            }
            for (int i = 0; i < lines.Count; i++)
            {
                double lineWidth = font.MeasureWidth(lines[i]);
                double x = layout.X;
                if (layout.HorizontalAlign == PdfStringHorizontalAlign.Center)
                    x += layout.Width > 0 ? (layout.Width - lineWidth) / 2 : -lineWidth / 2;
                else if (layout.HorizontalAlign == PdfStringHorizontalAlign.Right)
                    x += layout.Width > 0 ? layout.Width - lineWidth : -lineWidth;
                ShowText(lines[i], font, appearance.Pen, appearance.Brush, x, top + i * font.LineHeight);
            }
        }

        /// <summary>
        /// Fill a rectangle; a null brush fills nothing.
        /// </summary>
        public void DrawRectangle(PdfBrush? brush, double x, double y, double width, double height)
        {
            if (brush == null)
                return;
            content!.Append(brush.Color.Operands).Append(" rg ")
                .Append(Num(x)).Append(' ').Append(Num(pageHeight - y - height)).Append(' ')
                .Append(Num(width)).Append(' ').Append(Num(height)).Append(" re f\n");
        }

        /// <summary>
        /// Draw an image scaled into the box whose top left corner is (x, y).
        /// </summary>
        public void DrawImage(PdfImage image, double x, double y, double width, double height)
        {
            if (!Images.TryGetValue(image, out string name))
            {
                name = "Im" + (Images.Count + 1);
                Images.Add(image, name);
            }
            content!.Append("q ").Append(Num(width)).Append(" 0 0 ").Append(Num(height)).Append(' ')
                .Append(Num(x)).Append(' ').Append(Num(pageHeight - y - height)).Append(" cm /")
                .Append(name).Append(" Do Q\n");
        }

        /// <summary>
        /// Finish the page's drawing: its operators are compressed and nothing more is drawn.
        /// </summary>
        public void CompressAndClose()
        {
            compressed = Content;
            content = null;
        }

        /// <summary>
        /// The page's operators, compressed.
        /// </summary>
        internal byte[] Content => compressed ?? Zlib.Compress(Encoding.ASCII.GetBytes(content!.ToString()));

        private void ShowText(string line, PdfFont font, PdfPen? pen, PdfBrush? brush, double x, double top)
        {
            if (line.Length == 0)
                return;
            if (!Fonts.TryGetValue(font, out string name))
            {
                name = "F" + (Fonts.Count + 1);
                Fonts.Add(font, name);
            }
            var sb = content!;
            sb.Append("q BT /").Append(name).Append(' ').Append(Num(font.Size)).Append(" Tf ");
            sb.Append(brush != null ? brush.Color.Operands : "0 0 0").Append(" rg ");
            // Render mode: 0 fill, 1 stroke, 2 fill and stroke.
            if (pen != null)
                sb.Append(pen.Color.Operands).Append(" RG ").Append(Num(pen.Width)).Append(" w ").Append(brush != null ? 2 : 1).Append(" Tr ");
            sb.Append(Num(x)).Append(' ').Append(Num(pageHeight - top - font.Ascent)).Append(" Td <");
            foreach (byte b in font.Encode(line))
                sb.Append(b.ToString("X2"));
            sb.Append("> Tj ET Q\n");
        }
    }
}
