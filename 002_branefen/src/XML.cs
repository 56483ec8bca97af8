/*
 * Static helpers for reading and writing XML through System.Xml. Reading loads a file into an
 * XPathDocument, finds a root element and passes each child element, or each attribute of a node,
 * to a callback on one shared XPathNavigator. Writing wraps a callback between a root start tag
 * and end tag. The rest emits the XML Spreadsheet format as a Workbook holding Styles and
 * Worksheets, each with a Table of Rows and Cells; callers must pair each Start/Begin with its End
 * call in nesting order. One static column counter is shared by every caller of the column and row
 * methods.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Windows.Media;
using System.Globalization;

namespace branefen
{
    public static class XML
    {
        public const string NS_XML = "http://www.w3.org/2000/xmlns/";
        public const string NS_SPREADSHEET = "urn:schemas-microsoft-com:office:spreadsheet";
        public const string NS_OFFICE = "urn:schemas-microsoft-com:office:office";
        public const string NS_EXCEL = "urn:schemas-microsoft-com:office:excel";
        public const string NS_HTML = "http://www.w3.org/TR/REC-html40";
        public const int CONC_OFFSET = 1;
        public const int CONCUNIT_OFFSET = 2;
        public const int SOURCEPLATE_OFFSET = 3;
        public const int SOURCEWELL_OFFSET = 4;
        public const int NODISP_OFFSET = 5;
        /// <summary>
        /// Zero-based number of the next Column definition; ExcelColumnDefsBegin and ExcelRowBegin
        /// reset it, and only ExcelColumn advances it.
        /// </summary>
        private static int ColumnIdx;

        public static XmlWriterSettings GetWriterSettings()
        {
            // NewLineOnAttributes false keeps each element's attributes on its own line while
            // Indent puts child elements on separate lines.
            return new XmlWriterSettings() { Indent = true, NewLineOnAttributes = false };
        }

        /// <summary>
        /// Tries XML Schema boolean parsing first; if that throws, falls back to a case-insensitive
        /// match on "true" or "yes", so "Yes" gives true and "no" or any other text gives false.
        /// </summary>
        public static bool ParseBooleanValue(XPathNavigator nav)
        {
            bool retval = false;
            try
            {
                retval = nav.ValueAsBoolean;
            }
            catch
            {
                retval = ((string.Compare(nav.Value, "true", StringComparison.InvariantCultureIgnoreCase) == 0) || (string.Compare(nav.Value, "yes", StringComparison.InvariantCultureIgnoreCase) == 0));
            }
            return retval;
        }

        public delegate void WriterCallback(XmlWriter writer);
        /// <summary>
        /// XmlWriter.Create replaces any existing file at FilePath, and the callback writes
        /// everything between the root start and end tags; the using block disposes the writer even
        /// when the callback throws.
        /// </summary>
        public static void WriteToFile(string FilePath, string RootElement, WriterCallback Callback)
        {
            using (XmlWriter writer = XmlWriter.Create(FilePath, GetWriterSettings()))
            {
                writer.WriteStartDocument();            
                writer.WriteStartElement(RootElement);
                Callback(writer);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        public delegate void NavigatorCallback(XPathNavigator navigator);
        /// <summary>
        /// MoveToFollowing finds the first element with that local name and namespace in document
        /// order, not necessarily the top element. The callback gets the same navigator used by the
        /// loop, so it must leave it on the child it was given, or MoveToNext carries on from
        /// wherever it was left.
        /// </summary>
        private static void ReadFromDoc(XPathDocument Doc, string RootElement, string NamespaceURI, NavigatorCallback Callback, bool EmptyIsOK)
        {
            XPathNavigator nav = Doc.CreateNavigator();

            if (!nav.MoveToFollowing(RootElement, NamespaceURI))
            {
                throw new System.ApplicationException("Missing root element");
            }
            // When the root has no child node, EmptyIsOK chooses between returning quietly and
            // throwing.
            if (!nav.MoveToFirstChild())
            {
                if (EmptyIsOK)
                {
                    return;
                }
                throw new System.ApplicationException("Empty root element");
            }
            do
            {
                // Text, comment and other non-element children are skipped.
                if (nav.NodeType == XPathNodeType.Element)
                {
                    Callback(nav);
                }
            }
            while (nav.MoveToNext());
        }

        public static void ReadFromFile(string FilePath, string RootElement, string NameSpaceURI, NavigatorCallback Callback, bool EmptyIsOK = false)
        {
            // The whole file is loaded into a read-only document before any callback runs.
            XPathDocument doc = new XPathDocument(FilePath);
            ReadFromDoc(doc, RootElement, NameSpaceURI, Callback, EmptyIsOK);

        }
        /// <summary>
        /// Calls Parser with the navigator on each attribute in turn and leaves it back on the
        /// element; with no attributes the failed MoveToFirstAttribute does not move it, so the
        /// early return also ends on the element.
        /// </summary>
        public static void ParseAttributes(XPathNavigator nav, NavigatorCallback Parser)
        {
            if (!nav.MoveToFirstAttribute())
            {
                return;
            }
            do
            {
                if (nav.NodeType == XPathNodeType.Attribute)
                {
                    Parser(nav);
                }
            } while (nav.MoveToNextAttribute());
            // A failed MoveToNextAttribute leaves the navigator on the last attribute, so this
            // step returns it to the owning element for the caller.
            nav.MoveToParent();
        }

        /// <summary>
        /// The same Parser receives the attributes first and then each child element, so it has to
        /// tell them apart by NodeType; the navigator ends on the element it started on.
        /// </summary>
        public static void ParseAttributesAndChildren(XPathNavigator nav, NavigatorCallback Parser)
        {
            ParseAttributes(nav, Parser);
            if (!nav.MoveToFirstChild())
            {
                return;
            }
            do
            {
                if (nav.NodeType == XPathNodeType.Element)
                {
                    Parser(nav);
                }
            } while (nav.MoveToNext());
            nav.MoveToParent();
        }

        public static void ParseAttributesAndValue(XPathNavigator nav, NavigatorCallback Parser)
        {
            ParseAttributes(nav, Parser);
            // After the attributes the navigator is back on the element, so this last call lets
            // Parser read the element's own text value.
            Parser(nav);
        }

        /// <summary>
        /// Leaves Workbook open for Styles and Worksheets; the o, x, ss and html prefixes are
        /// declared once here for the whole document.
        /// </summary>
        public static void StartExcelDocument(XmlWriter writer)
        {
            writer.WriteStartDocument();
            writer.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            writer.WriteStartElement("Workbook", NS_SPREADSHEET);
            writer.WriteAttributeString("xmlns", "o", NS_XML, NS_OFFICE);
            writer.WriteAttributeString("xmlns", "x", NS_XML, NS_EXCEL);
            writer.WriteAttributeString("xmlns", "ss", NS_XML, NS_SPREADSHEET);
            writer.WriteAttributeString("xmlns", "html", NS_XML, NS_HTML);
        }

        public static void EndExcelDocument(XmlWriter writer)
        {
            // WriteEndDocument closes every element still open, including Workbook.
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Writes one Style whose ID is "s" plus Index, so Index 3 gives "s3", the same name
        /// ExcelCell writes for style 3. A color with alpha 0 counts as unset: Font appears only
        /// for a visible foreground or Bold, Interior only for a visible background, and a null
        /// Format omits NumberFormat. Call between ExcelStylesBegin and ExcelStylesEnd.
        /// </summary>
        public static void WriteStyle(XmlWriter writer, int Index, Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment, System.Windows.Media.Color Background, System.Windows.Media.Color Foreground, bool Bold = false, bool Wrap = false, string Format = null)
        {
            writer.WriteStartElement("Style");
            writer.WriteAttributeString("ss", "ID", NS_SPREADSHEET, "s" + Index.ToString());
            writer.WriteStartElement("Alignment");
            writer.WriteAttributeString("ss", "Horizontal", NS_SPREADSHEET, HAlignment.ToString());
            writer.WriteAttributeString("ss", "Vertical", NS_SPREADSHEET, VAlignment.ToString());
            if (Wrap) { writer.WriteAttributeString("ss", "WrapText", NS_SPREADSHEET, "1"); }
            writer.WriteEndElement();
            if ((Foreground.A > 0) | Bold)
            {
                writer.WriteStartElement("Font");
                if (Foreground.A > 0)
                {
                    writer.WriteAttributeString("ss", "Color", NS_SPREADSHEET, Globals.RGBString(Foreground));
                }
                if (Bold)
                {
                    writer.WriteAttributeString("ss", "Bold", NS_SPREADSHEET, "1");
                }
                writer.WriteEndElement();
            }
            if (Background.A > 0)
            {
                writer.WriteStartElement("Interior");
                writer.WriteAttributeString("ss", "Color", NS_SPREADSHEET, Globals.RGBString(Background));
                writer.WriteAttributeString("ss", "Pattern", NS_SPREADSHEET, "Solid");
                writer.WriteEndElement();
            }
            if (Format != null)
            {
                writer.WriteStartElement("NumberFormat");
                writer.WriteAttributeString("ss", "Format", NS_SPREADSHEET, Format);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Opens Worksheet and its Table and leaves both open for rows until EndExcelWorksheet.
        /// WorksheetOptions are written only when freezing the top row or when TabColor is zero or
        /// more; the default -1 omits the tab color.
        /// </summary>
        public static void StartExcelWorksheet(XmlWriter writer, string sheetname, bool FreezeTopRow = false, int TabColor = -1)
        {
            writer.WriteStartElement("Worksheet");
            writer.WriteAttributeString("ss", "Name", NS_SPREADSHEET, sheetname);
            if (FreezeTopRow || (TabColor >= 0))
            {
                writer.WriteStartElement("WorksheetOptions", NS_EXCEL);
                // Declares the Excel namespace as the default, so the unprefixed option elements
                // written below sit inside it.
                writer.WriteAttributeString("xmlns", NS_EXCEL);
                if (TabColor >= 0)
                {
                    writer.WriteElementString("TabColorIndex", TabColor.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                if (FreezeTopRow)
                {
                    // A null value writes an empty element, which acts as a flag; the split at row
                    // 1 with the bottom pane active keeps the first row fixed.
                    writer.WriteElementString("Selected", null);
                    writer.WriteElementString("FreezePanes", null);
                    writer.WriteElementString("FrozenNoSplit", null);
                    writer.WriteElementString("SplitHorizontal", "1");
                    writer.WriteElementString("TopRowBottomPane", "1");
                    writer.WriteElementString("ActivePane", "2");
                    writer.WriteStartElement("Panes");
                    writer.WriteStartElement("Pane");
                    writer.WriteElementString("Number", "3");
                    writer.WriteEndElement();
                    writer.WriteStartElement("Pane");
                    writer.WriteElementString("Number", "2");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteStartElement("Table");
        }
        public static void EndExcelWorksheet(XmlWriter writer)
        {
            // Closes Table first, then Worksheet, matching the order they were opened.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public static void ExcelBlankLine(XmlWriter writer)
        {
            // An empty Row element is a blank spreadsheet row; ExcelBreak writes two of them.
            writer.WriteElementString("Row", null);
        }

        public static void ExcelBreak(XmlWriter writer)
        {
            for (int i = 0; i < 2; i++)
            {
                ExcelBlankLine(writer);
            }
        }

        public static void ExcelStylesBegin(XmlWriter writer)
        {
            writer.WriteStartElement("Styles");
        }

        public static void ExcelStylesEnd(XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        public static void ExcelColumnDefsBegin()
        {
            // Resets the counter so the next ExcelColumn calls number columns from 1.
            ColumnIdx = 0;
        }

        public static void ExcelRowBegin(XmlWriter writer)
        {
            // The counter is reset here as well, though nothing in the row methods advances it.
            ColumnIdx = 0;
            writer.WriteStartElement("Row");
        }

        public static void ExcelRowEnd(XmlWriter writer)
        {
            writer.WriteEndElement();            
        }

        /// <summary>
        /// ss:Index is one-based, so the first call after a reset writes Index 1 and the next
        /// writes 2; AutoFitWidth "0" keeps the given width.
        /// </summary>
        public static void ExcelColumn(XmlWriter writer, int width)
        {
            writer.WriteStartElement("Column");
            writer.WriteAttributeString("ss", "Index", NS_SPREADSHEET, (ColumnIdx + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ss", "AutoFitWidth", NS_SPREADSHEET, "0");
            writer.WriteAttributeString("ss", "Width", NS_SPREADSHEET, width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndElement();
            ColumnIdx++;
        }

        /// <summary>
        /// A negative column omits Index so the cell follows the previous one, while column 0
        /// writes Index 1. Only a style above zero writes StyleID, so the default -1 and 0 leave
        /// the cell unstyled. With raw true the data is written unescaped and must already be
        /// well-formed XML text; otherwise WriteString escapes it.
        /// </summary>
        private static void ExcelCell(XmlWriter writer, int column, int style, string type, string data, bool raw)
        {
            writer.WriteStartElement("Cell");
            if (column >= 0)
            {
                writer.WriteAttributeString("ss", "Index", NS_SPREADSHEET, (column + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (style > 0)
            {
                writer.WriteAttributeString("ss", "StyleID", NS_SPREADSHEET, "s" + style.ToString());
            }
            writer.WriteStartElement("Data");
            writer.WriteAttributeString("ss", "Type", NS_SPREADSHEET, type);
            if (raw)
            {
                writer.WriteRaw(data);
            }
            else
            {
                writer.WriteString(data);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public static void ExcelStringCell(XmlWriter writer, int column, string data, int style = -1, bool raw = false)
        {
            // Null data skips the newline handling and goes to ExcelCell as is.
            if (data != null)
            {
                // Converts both literal backslash-n sequences and real newlines into a line break:
                // the Excel line-break entity when raw is true, or a real newline that WriteString
                // writes as text otherwise.
                string lineBreak = raw ? "&#10;" : "\n";
                data = data.Replace("\\n", lineBreak).Replace("\n", lineBreak);
                // Carriage returns, real or literal, are dropped after newlines are replaced, so
                // with raw true "a\r\nb" becomes "a\r&#10;b" and then "a&#10;b".
                data = data.Replace("\\r", "").Replace("\r", "");
            }
            ExcelCell(writer, column, style, "String", data, raw);
        }

        /// <summary>
        /// The date text is passed through unchanged, with none of the newline handling used for
        /// strings.
        /// </summary>
        public static void ExcelDateTimeCell(XmlWriter writer, int column, string data, int style = -1, bool raw = false)
        {
            ExcelCell(writer, column, style, "DateTime", data, raw);
        }

        /// <summary>
        /// Number cells are never raw, so the text is always escaped.
        /// </summary>
        public static void ExcelNumberCell(XmlWriter writer, int column, string data, int style = -1)
        {
            ExcelCell(writer, column, style, "Number", data, false);
        }
    }
}
