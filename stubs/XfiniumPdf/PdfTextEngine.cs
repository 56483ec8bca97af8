// Stand-in for the PDF library Xfinium.Pdf (not served here): measuring text and breaking it into
// lines. Own code: lines break at line breaks and, given a width, between words; a word wider
// than the width is broken between characters when asked.
using System.Collections.Generic;

namespace Xfinium.Pdf.Graphics.Text
{
    public static class PdfTextEngine
    {
        /// <summary>
        /// The width of the widest line and the height of all lines, unwrapped.
        /// </summary>
        public static PdfSize MeasureString(string text, PdfFont font)
        {
            double width = 0;
            var lines = BreakLines(text, font, 0, false);
            foreach (string line in lines)
            {
                double w = font.MeasureWidth(line);
                if (w > width)
                    width = w;
            }
            return new PdfSize(width, lines.Count * font.LineHeight);
        }

        /// <summary>
        /// The height of the text wrapped to the width.
        /// </summary>
        public static double GetStringHeight(string text, PdfFont font, double width, bool forceLongWordsWrap)
        {
            return BreakLines(text, font, width, forceLongWordsWrap).Count * font.LineHeight;
        }

        internal static List<string> BreakLines(string? text, PdfFont font, double width, bool forceLongWordsWrap)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
                return lines;
            foreach (string paragraph in text!.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (width <= 0)
                {
                    lines.Add(paragraph);
                    continue;
                }
                string? line = null;
                foreach (string w in paragraph.Split(' '))
                {
                    string word = w;
                    if (line != null)
                    {
                        if (font.MeasureWidth(line + " " + word) <= width)
                        {
                            line += " " + word;
                            continue;
                        }
                        lines.Add(line);
                    }
                    if (forceLongWordsWrap)
                    {
                        while (word.Length > 1 && font.MeasureWidth(word) > width)
                        {
                            int n = word.Length - 1;
                            while (n > 1 && font.MeasureWidth(word.Substring(0, n)) > width)
                                n--;
                            lines.Add(word.Substring(0, n));
                            word = word.Substring(n);
                        }
                    }
                    line = word;
                }
                lines.Add(line ?? "");
            }
            return lines;
        }
    }
}
