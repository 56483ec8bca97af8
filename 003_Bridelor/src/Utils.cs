/*
 * Collects shared helpers for a WPF program: small value types, binding validation rules for
 * numeric, concentration, file-name and directory input, and the XML static class that reads and
 * writes XML files and emits spreadsheet XML. The numeric rules share a base class that trims the
 * bound text into the SValue field before each subclass parses it. Every XML read goes through one
 * private routine that locates a root element and hands each child element to a caller's callback.
 * The spreadsheet writers are called in matching begin/end pairs on one XmlWriter. Column
 * numbering sits in a static counter shared by all callers.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml;
using System.Xml.XPath;
using ValidationResult = System.Windows.Controls.ValidationResult;

namespace Bridelor
{
	#region IntPoint

	/// <summary>
	/// Plain mutable pair of ints; the debugger shows it as R then C.
	/// </summary>
	[DebuggerDisplay("{R}  {C}")]
	public struct Coord
	{
		public Coord(int R, int C)
		{
			this.R = R;
			this.C = C;
		}
		public int R;
		public int C;
	};

	#endregion

	#region Structs

	/// <summary>
	/// Mutable value holding R and C together with Rows and Cols; being a struct, assignment copies
	/// it.
	/// </summary>
	public struct Region
	{
		public Region(int R, int C, int Rows, int Cols)
		{
			this.R = R;
			this.C = C;
			this.Rows = Rows;
			this.Cols = Cols;
		}

		public int R;
		public int C;
		public int Rows;
		public int Cols;
	};

	#endregion

	#region ScreenInfo

	/// <summary>
	/// Read-only wrapper around a Rect; each property forwards to the stored rectangle, and because
	/// Rect is a struct the constructor keeps its own copy.
	/// </summary>
	[DebuggerDisplay("{WorkingArea}")]
	public class ScreenInfo
	{
		private System.Windows.Rect WorkingArea;

		public double Left
		{
			get { return WorkingArea.Left; }
		}
		public double Top
		{
			get { return WorkingArea.Top; }
		}
		public double Right
		{
			get { return WorkingArea.Right; }
		}
		public double Bottom
		{
			get { return WorkingArea.Bottom; }
		}
		public double Width
		{
			get { return WorkingArea.Width; }
		}
		public double Height
		{
			get { return WorkingArea.Height; }
		}

		public ScreenInfo(System.Windows.Rect WorkingArea)
		{
			this.WorkingArea = WorkingArea;
		}
	}

	#endregion

	#region Validation Rules

	/// <summary>
	/// Base for rules that may accept blank input when EmptyOK is set from XAML. Subclasses call
	/// InitialCheckAndConvert first and, when it returns null, read the trimmed text from SValue,
	/// which is instance state overwritten on every call.
	/// </summary>
	public abstract class ValidationRuleWithEmptyOK : ValidationRule
	{
		protected string SValue;

		public bool EmptyOK { get; set; }

		/// <summary>
		/// Returns a non-null ValidationResult only if there
		/// is an early error.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		protected ValidationResult InitialCheckAndConvert(Object value)
		{
			// A null binding value counts as empty, so it is valid only when EmptyOK is true.
			if (value == null)
			{
				return new ValidationResult(EmptyOK, null);
			}

			// Any value that is not a string fails outright, whatever EmptyOK says.
			if ((value is string) == false)
			{
				return new ValidationResult(false, null);
			}

			SValue = ((string)value).Trim();

			// Whitespace-only text trims to empty, so "   " is treated like null.
			if (SValue.Length == 0)
			{
				return new ValidationResult(EmptyOK, null);
			}

			return null;
		}
	}

	/// <summary>
	/// Lets you specify a range in the XAML.
	/// Use it like this:
	/// <Binding.ValidationRules>
	///     <util:DoubleRangeValidationRule Min="-1" Max="1" />
	/// </Binding.ValidationRules> 
	/// </summary>
	public class DoubleRangeValidationRule : ValidationRuleWithEmptyOK
	{
		/// <summary>
		/// NoMin and NoMax start true and are cleared only by the Min and Max setters, so a bound
		/// is enforced only if XAML assigned it; otherwise the default 0 in the backing field is
		/// ignored.
		/// </summary>
		private bool NoMin = true;

		private double _Min;
		public double Min { get { return _Min; } set { _Min = value; NoMin = false; } }

		private bool NoMax = true;

		private double _Max;
		public double Max { get { return _Max; } set { _Max = value; NoMax = false; } }

		public bool ExclusiveMin { get; set; }
		public bool ExclusiveMax { get; set; }

		public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
		{
			if (InitialCheckAndConvert(value) is ValidationResult res)
			{
				return res;
			}

			if (Utils.DoubleTryParse(SValue, out double num, invariant: false) == false)
			{
				return new ValidationResult(false, null);
			}

			// Inclusive bounds reject only values outside them; an exclusive bound also rejects
			// equality. Example: Min=-1, ExclusiveMin=true, Max=1: -1 fails, -0.5 and 1 pass, 1.5
			// fails.
			if ((NoMin == false && (num < Min || (ExclusiveMin == true && num == Min))) ||
				(NoMax == false && (num > Max || (ExclusiveMax == true && num == Max))))
			{
				return new ValidationResult(false, null);
			}

			return new ValidationResult(true, null);
		}
	}

	/// <summary>
	/// Lets you specify a range in the XAML.
	/// Use it like this:
	/// <Binding.ValidationRules>
	///     <util:IntRangeValidationRule Min="-1" Max="1" />
	/// </Binding.ValidationRules> 
	/// </summary>
	public class IntRangeValidationRule : ValidationRuleWithEmptyOK
	{
		/// <summary>
		/// Same bound scheme as the double rule, applied to integers parsed through
		/// Utils.IntTryParse.
		/// </summary>
		private bool NoMin = true;

		private int _Min;
		public int Min { get { return _Min; } set { _Min = value; NoMin = false; } }

		private bool NoMax = true;

		private int _Max;
		public int Max { get { return _Max; } set { _Max = value; NoMax = false; } }

		public bool ExclusiveMin { get; set; }
		public bool ExclusiveMax { get; set; }

		public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
		{
			if (InitialCheckAndConvert(value) is ValidationResult res)
			{
				return res;
			}

			if (Utils.IntTryParse(SValue, out int num, invariant: false) == false)
			{
				return new ValidationResult(false, null);
			}

			if ((NoMin == false && (num < Min || (ExclusiveMin == true && num == Min))) ||
				(NoMax == false && (num > Max || (ExclusiveMax == true && num == Max))))
			{
				return new ValidationResult(false, null);
			}

			return new ValidationResult(true, null);
		}
	}

	/// <summary>
	/// Checks a concentration entered for the bound Fluid. With no Fluid set, every value fails,
	/// blank ones included, because that check runs before the EmptyOK handling.
	/// </summary>
	public class VolumeConcentrationValidationRule : ValidationRuleWithEmptyOK
	{
		public bool ZeroOK { get; set; }

		public Fluid Fluid { get; set; }

		public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
		{
			if (Fluid == null)
			{
				return new ValidationResult(false, null);
			}

			var init = InitialCheckAndConvert(value);

			if (init != null)
			{
				return init;
			}

			if (Fluid != null)
			{
				// Cell classes take whole numbers: negatives fail, and zero fails unless ZeroOK.
				// Counted cell classes allow at most 1 without the MULTI_COUNTED_CELL feature and
				// at most 25 with it. Example: 3 passes for a counted class only when the feature
				// is on.
				if (Fluid.IsCellClass == true)
				{
					if (Utils.IntTryParse(SValue, out int num, invariant: false) == false)
					{
						return new ValidationResult(false, null);
					}

					if (num < 0 || (ZeroOK == false && num == 0))
					{
						return new ValidationResult(false, null);
					}
					if (Fluid.IsCountedCellClass == true && !Globals.FeatureEnabled("MULTI_COUNTED_CELL") && num > 1)
					{
						return new ValidationResult(false, null);
					}

					if (Fluid.IsCountedCellClass == true && Globals.FeatureEnabled("MULTI_COUNTED_CELL") && num > 25)
					{
						return new ValidationResult(false, null);
					}
				}
				else
				{
					double num;

					if (Utils.DoubleTryParse(SValue, out num, invariant: false) == false)
					{
						return new ValidationResult(false, null);
					}
					// For other fluids, any parsed number passes while log-M units are active.
					// Otherwise a non-SEFV fluid needs num ≥ 0, or > 0 unless ZeroOK. An SEFV
					// fluid passes any number unless DISABLE_SEFV_1_NL_DISPENSING is on, in which
					// case values below 0.001 fail. Example: 0.0005 for an SEFV fluid fails only
					// with that feature on.
					if (Units.logMUnitsActive(Fluid) || !Fluid.FluidIsSEFV || !Globals.FeatureEnabled("DISABLE_SEFV_1_NL_DISPENSING"))
					{
						if (Units.logMUnitsActive(Fluid) || !Fluid.FluidIsSEFV)
						{
							if (!Units.logMUnitsActive(Fluid) && !Fluid.FluidIsSEFV && (num < 0.0 || (!ZeroOK && num == 0.0)))
							{
								return new ValidationResult(false, null);
							}
						}
					}
					else if (num < 0.001 || (!ZeroOK && num == 0.0))
					{
						return new ValidationResult(false, null);
					}
				}

				return new ValidationResult(true, null);
			}
			return new ValidationResult(true, null);
		}
	}



	/// <summary>
	/// Rejects text containing any character from Path.GetInvalidFileNameChars; empty text passes.
	/// The value is cast directly, so it must be a string.
	/// </summary>
	public class FileNameValidationRule : ValidationRule
	{
		public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
		{
			string text = (string)value;

			if (text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				return new ValidationResult(false, null);
			}

			return new ValidationResult(true, null);
		}
	}

	/// <summary>
	/// Passes only if the directory exists at validation time; Directory.Exists returns false for
	/// null or empty text, so those fail with the message.
	/// </summary>
	public class DirectoryValidationRule : ValidationRule
	{
		public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
		{
			string text = (string)value;

			if (Directory.Exists(text))
			{
				return new ValidationResult(true, null);
			}

			return new ValidationResult(false, "The target directory doesn't exist");
		}
	}

	#endregion

	public static class XML
	{
		/// <summary>
		/// Logger that reports the non-numeric values ExcelNumberCell drops.
		/// </summary>
		private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

		public delegate void WriterCallback(XmlWriter writer);
		public delegate void NavigatorCallback(XPathNavigator navigator);
		/// <summary>
		/// Target of _DictParserCallback. Each call to the dictionary overload of
		/// ParseAttributesAndChildren replaces it, so it is shared static state.
		/// </summary>
		private static Dictionary<string, string> _ParserDict;

		public static XmlWriterSettings GetWriterSettings()
		{
			// Indented UTF-8 output, with attributes kept on the element's own line.
			var settings = new XmlWriterSettings { Indent = true, NewLineOnAttributes = false, Encoding = Encoding.UTF8 };

			return settings;
		}

		public static bool ParseBooleanValue(XPathNavigator nav)
		{
			// Case-insensitive after trimming: "1", "true" and "yes" give true; anything else,
			// empty text included, gives false.
			string val = nav.Value.Trim().ToLower();
			if (val == "1" || val == "true" || val == "yes")
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Wraps the callback's content in Root and then RootElement, so ReadFromFile with the same
		/// RootElement finds it. The document is built in memory and closed before FilePath is
		/// touched, so an exception inside the callback leaves an existing file as it was.
		/// </summary>
		public static void WriteToFile(string FilePath, string RootElement, WriterCallback Callback)
		{
			StreamReader reader;
			string XmlText;

			var memstream = new MemoryStream();

			using (XmlWriter writer = XmlWriter.Create(memstream, GetWriterSettings()))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("Root");
				writer.WriteStartElement(RootElement);

				Callback(writer);

				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();

				// The reader detects and drops the byte-order mark that the UTF-8 settings write.
				// The seek rewinds the stream, which the writer left positioned at its end.
				reader = new StreamReader(memstream, Encoding.UTF8, true);
				memstream.Seek(0, SeekOrigin.Begin);
				XmlText = reader.ReadToEnd();
			}

			// File.WriteAllText replaces any existing file.
			File.WriteAllText(FilePath, XmlText);
		}

		/// <summary>
		/// Shared by all the Read* methods. MoveToFollowing finds the first element named
		/// RootElement anywhere in document order, not only at the top. The callback then gets the
		/// navigator on each element child in turn, skipping text, comment and whitespace siblings.
		/// It must leave the navigator on the node it was given, because the loop continues from
		/// wherever it ends up. Returns true or throws.
		/// </summary>
		private static bool ReadFromDoc(XPathDocument Doc, string RootElement, string NamespaceURI, NavigatorCallback Callback, bool EmptyIsOK, string CompanionRoot = "")
		{
			XPathNavigator navigator = Doc.CreateNavigator();

			if (navigator.MoveToFollowing(RootElement, NamespaceURI) == false)
			{
				throw new ApplicationException("Missing root element");
			}

			// If the root has no child nodes at all, this succeeds quietly when EmptyIsOK is set
			// and throws otherwise.
			if (navigator.MoveToFirstChild() == false)
			{
				if (EmptyIsOK)
				{
					return true;
				}

				throw new ApplicationException("Empty root element");
			}

			// When GxP is enabled and the root is GxP, no child reaches the callback and the
			// method just returns true.
			if (Globals.EnableGxP != true || RootElement != "GxP")
			{ // Don't do this for GxP files.
				do
				{
					if (navigator.NodeType == XPathNodeType.Element)
					{
						Callback(navigator);
					}
				} while (navigator.MoveToNext());
			}
			return true;
		}

		/// <summary>
		/// Discards ReadFromDoc's result; failures surface as exceptions from XPathDocument or
		/// ReadFromDoc.
		/// </summary>
		public static void ReadFromFile(string FilePath, string RootElement, NavigatorCallback Callback, bool EmptyIsOK = false)
		{
			var doc = new XPathDocument(FilePath);

			ReadFromDoc(doc, RootElement, "", Callback, EmptyIsOK);
		}
		/// <summary>
		/// Same as ReadFromFile but returns the result, which is true whenever no exception is
		/// thrown.
		/// </summary>
		public static bool ReadFromGxPFile(string FilePath, string RootElement, NavigatorCallback Callback, bool EmptyIsOK = false)
		{
			var doc = new XPathDocument(FilePath);

			return ReadFromDoc(doc, RootElement, "", Callback, EmptyIsOK);
		}

		public static void ReadFromEmbeddedResource(string ResourcePath, string RootElement, NavigatorCallback Callback, bool EmptyIsOK = false)
		{
			// ResourcePath is a manifest resource name in the WPF application's resource assembly.
			Stream resource = System.Windows.Application.ResourceAssembly.GetManifestResourceStream(ResourcePath);
			var doc = new XPathDocument(resource);

			ReadFromDoc(doc, RootElement, "", Callback, EmptyIsOK);
		}

		/// <summary>
		/// The only entry point that passes a namespace, for documents whose root element is
		/// namespace-qualified.
		/// </summary>
		public static void ReadFromStream(Stream Stream, string RootElement, string NamespaceURI, NavigatorCallback Callback, bool EmptyIsOK = false)
		{
			var doc = new XPathDocument(Stream);

			ReadFromDoc(doc, RootElement, NamespaceURI, Callback, EmptyIsOK);
		}

		/// <summary>
		/// Calls Parser with the navigator on each attribute, then moves back to the owning element
		/// so the caller's position is unchanged. With no attributes the navigator never moves.
		/// </summary>
		public static void ParseAttributes(XPathNavigator nav, NavigatorCallback Parser)
		{
			if (nav.MoveToFirstAttribute() == false)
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

			nav.MoveToParent();
		}

		/// <summary>
		/// Attributes come first, then each element child. The navigator returns to the element at
		/// the end, but not if Parser throws.
		/// </summary>
		public static void ParseAttributesAndChildren(XPathNavigator nav, NavigatorCallback Parser)
		{
			ParseAttributes(nav, Parser);

			if (nav.MoveToFirstChild() == false)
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

		/// <summary>
		/// Collects attributes and child elements into one dictionary keyed by lower-cased name,
		/// each mapped to its string value; for a child element that value is all its descendant
		/// text. An attribute and a child with the same name, or names differing only in case, make
		/// Dictionary.Add throw.
		/// </summary>
		public static Dictionary<string, string> ParseAttributesAndChildren(XPathNavigator nav)
		{
			_ParserDict = new Dictionary<string, string>();

			ParseAttributesAndChildren(nav, _DictParserCallback);

			return _ParserDict;
		}

		private static void _DictParserCallback(XPathNavigator nav)
		{
			_ParserDict.Add(nav.Name.ToLowerInvariant(), nav.Value);
		}

		/// <summary>
		/// Parser sees the attributes first and then the element itself, whose Value is its text
		/// content.
		/// </summary>
		public static void ParseAttributesAndValue(XPathNavigator nav, NavigatorCallback Parser)
		{
			ParseAttributes(nav, Parser);

			Parser(nav);
		}

		/// <summary>
		/// Namespace URIs bound to the xmlns, o, x, ss and html prefixes in the spreadsheet XML.
		/// </summary>
		public const string NS_XML = "http://www.w3.org/2000/xmlns/";
		public const string NS_SPREADSHEET = "urn:schemas-microsoft-com:office:spreadsheet";
		public const string NS_OFFICE = "urn:schemas-microsoft-com:office:office";
		public const string NS_EXCEL = "urn:schemas-microsoft-com:office:excel";
		public const string NS_HTML = "http://www.w3.org/TR/REC-html40";

		/// <summary>
		/// Opens the Workbook root with its namespace declarations. EndExcelDocument closes it,
		/// because WriteEndDocument closes every element still open.
		/// </summary>
		public static void StartExcelDocument(XmlWriter writer)
		{
			writer.WriteStartDocument();
			writer.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
			writer.WriteStartElement("Workbook", XML.NS_SPREADSHEET);
			writer.WriteAttributeString("xmlns", "o", XML.NS_XML, XML.NS_OFFICE);
			writer.WriteAttributeString("xmlns", "x", XML.NS_XML, XML.NS_EXCEL);
			writer.WriteAttributeString("xmlns", "ss", XML.NS_XML, XML.NS_SPREADSHEET);
			writer.WriteAttributeString("xmlns", "html", XML.NS_XML, XML.NS_HTML);
		}

		public static void EndExcelDocument(XmlWriter writer)
		{
			writer.WriteEndDocument();
		}

		/// <summary>
		/// Writes one Style with ID s&lt;Index&gt;, which cells reference through the style
		/// argument. A colour with alpha 0 means unset, so Font is written only for a visible
		/// foreground or bold text, and Interior only for a visible background. Example: Index 3,
		/// transparent colours, Bold gives Alignment plus a Font with Bold=1 under ID s3. ExcelCell
		/// writes StyleID only for styles above 0.
		/// </summary>
		public static void WriteStyle(XmlWriter writer, int Index, Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment,
										  Color Background, Color Foreground, bool Bold = false, bool Wrap = false, string Format = null)
		{
			writer.WriteStartElement("Style");
			writer.WriteAttributeString("ss", "ID", NS_SPREADSHEET, "s" + Index.ToString());

			writer.WriteStartElement("Alignment");
			writer.WriteAttributeString("ss", "Horizontal", NS_SPREADSHEET, HAlignment.ToString());
			writer.WriteAttributeString("ss", "Vertical", NS_SPREADSHEET, VAlignment.ToString());

			if (Wrap == true)
			{
				writer.WriteAttributeString("ss", "WrapText", NS_SPREADSHEET, "1");
			}
			writer.WriteEndElement();

			if (Foreground.A > 0 || Bold == true)
			{
				writer.WriteStartElement("Font");

				if (Foreground.A > 0)
				{
					writer.WriteAttributeString("ss", "Color", NS_SPREADSHEET, Utils.RGBString(Foreground));
				}

				if (Bold == true)
				{
					writer.WriteAttributeString("ss", "Bold", NS_SPREADSHEET, "1");
				}

				writer.WriteEndElement();
			}

			if (Background.A > 0)
			{
				writer.WriteStartElement("Interior");
				writer.WriteAttributeString("ss", "Color", NS_SPREADSHEET, Utils.RGBString(Background));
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
		/// Leaves Worksheet and Table open for rows, so EndExcelWorksheet, which closes both, must
		/// be paired with it. WorksheetOptions is written only when rows are frozen or TabColor is
		/// 0 or more; -1 means no tab colour.
		/// </summary>
		public static void StartExcelWorksheet(XmlWriter writer, string sheetname, int FreezeTopRows = 0, int TabColor = -1)
		{
			writer.WriteStartElement("Worksheet");
			writer.WriteAttributeString("ss", "Name", NS_SPREADSHEET, sheetname);

			if (FreezeTopRows > 0 || TabColor >= 0)
			{
				writer.WriteStartElement("WorksheetOptions", NS_EXCEL);
				writer.WriteAttributeString("xmlns", XML.NS_EXCEL);

				if (TabColor >= 0)
				{
					writer.WriteElementString("TabColorIndex", TabColor.ToString(CultureInfo.InvariantCulture));
				}

				// FreezeTopRows sets both the split position and the first row of the lower pane;
				// e.g. 2 writes 2 to both.
				if (FreezeTopRows > 0)
				{
					writer.WriteElementString("Selected", null);
					writer.WriteElementString("FreezePanes", null);
					writer.WriteElementString("FrozenNoSplit", null);
					writer.WriteElementString("SplitHorizontal", FreezeTopRows.ToString(CultureInfo.InvariantCulture));
					writer.WriteElementString("TopRowBottomPane", FreezeTopRows.ToString(CultureInfo.InvariantCulture));
					writer.WriteElementString("ActivePane", "2");
				}

				writer.WriteEndElement();
			}

			writer.WriteStartElement("Table");
		}

		public static void EndExcelWorksheet(XmlWriter writer)
		{
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		public static void ExcelBlankLine(XmlWriter writer)
		{
			writer.WriteElementString("Row", null);
		}

		/// <summary>
		/// Writes two empty rows one after the other.
		/// </summary>
		public static void ExcelBreak(XmlWriter writer)
		{
			const int NUM_LINES_IN_EXCEL_BREAK = 2;
			for (int i = 0; i < NUM_LINES_IN_EXCEL_BREAK; i++)
			{
				ExcelBlankLine(writer);
			}
		}

		/// <summary>
		/// Writes one row per fluid. The name comes first; for a positive stock concentration, the
		/// value in its own unit (passed through Utils.Round with 13) and the unit name fill the
		/// next cells in order. The remaining fields go to fixed zero-based columns 3 to 8,
		/// matching the *_OFFSET constants, so blank fields leave gaps instead of shifting later
		/// cells.
		/// </summary>
		public static void ExcelFluidLine(XmlWriter writer, Fluid fluid)
		{
			writer.WriteStartElement("Row");
			ExcelStringCell(writer, -1, fluid.Name);

			if (fluid.StockConcentration > 0)
			{
				ExcelNumberCell(writer, -1, Utils.Round(Units.FromDefaultUnits(fluid.StockConcentration, fluid.StockConcentrationUnit), 13).ToString(CultureInfo.InvariantCulture));
				ExcelStringCell(writer, -1, fluid.StockConcentrationUnit.Name);
			}

			if (string.IsNullOrEmpty(fluid.ClassAbbr) == false)
			{
				ExcelStringCell(writer, 3, fluid.ClassAbbr);
			}

			if (string.IsNullOrEmpty(fluid.SourcePlate) == false)
			{
				ExcelStringCell(writer, 4, fluid.SourcePlate);
			}
			if (string.IsNullOrEmpty(fluid.SourceWell) == false)
			{
				ExcelStringCell(writer, 5, fluid.SourceWell);
			}
			if (fluid.NoDispense)
			{
				ExcelStringCell(writer, 6, UILocalization.GetString("S.Fluids.NoDispense"));
			}

			// The by-volume marker needs both GetByVol and ShowDispenseByIcon.
			var fluidByVol = fluid.GetByVol() && fluid.ShowDispenseByIcon;
			if (fluidByVol)
			{
				ExcelStringCell(writer, 7, UILocalization.GetString("S.Fluids.ByVolume"));
			}
			if (fluid.SmallMolecule)
			{
				ExcelStringCell(writer, 8, UILocalization.GetString("S.Fluids.SmallMolecule"));
			}
			writer.WriteEndElement();
		}

		public static void ExcelStylesBegin(XmlWriter writer)
		{
			writer.WriteStartElement("Styles");
		}

		public static void ExcelStylesEnd(XmlWriter writer)
		{
			writer.WriteEndElement();
		}

		public static void ExcelProtocolBegin(XmlWriter writer)
		{
			writer.WriteStartElement("Protocol");
		}

		public static void ExcelProtocolEnd(XmlWriter writer)
		{
			writer.WriteEndElement();
		}

		/// <summary>
		/// Static counter shared by every writer: ExcelColumnDefsBegin and ExcelRowBegin reset it,
		/// and ExcelColumn advances it.
		/// </summary>
		private static int ColumnIdx = 0;
		public const int CONC_OFFSET = 1;
		public const int CONCUNIT_OFFSET = 2;
		public const int CLASS_OFFSET = 3;
		public const int SOURCEPLATE_OFFSET = 4;
		public const int SOURCEWELL_OFFSET = 5;
		public const int NODISP_OFFSET = 6;
		public const int BYVOL_OFFSET = 7;
		public const int SMMOL_OFFSET = 8;

		public static void ExcelColumnDefsBegin()
		{
			ColumnIdx = 0;
		}

		public static void ExcelRowBegin(XmlWriter writer)
		{
			ColumnIdx = 0;
			writer.WriteStartElement("Row");
		}

		public static void ExcelRowEnd(XmlWriter writer)
		{
			writer.WriteEndElement();
		}

		/// <summary>
		/// Index is 1-based: after ExcelColumnDefsBegin, three calls write Index 1, 2 and 3.
		/// AutoFitWidth 0 keeps the given width.
		/// </summary>
		public static void ExcelColumn(XmlWriter writer, int width)
		{
			writer.WriteStartElement("Column");
			writer.WriteAttributeString("ss", "Index", NS_SPREADSHEET, (ColumnIdx + 1).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("ss", "AutoFitWidth", NS_SPREADSHEET, "0");
			writer.WriteAttributeString("ss", "Width", NS_SPREADSHEET, width.ToString(CultureInfo.InvariantCulture));
			writer.WriteEndElement();
			ColumnIdx++;
		}

		public static void ExcelSheetLinkCell(XmlWriter writer, string sheet)
		{
			writer.WriteStartElement("Cell");
			// The HRef targets cell A1 of the sheet with that name, and the sheet name is also the
			// cell text.
			writer.WriteAttributeString("ss", "HRef", NS_SPREADSHEET, "#" + sheet + "!A1");
			writer.WriteStartElement("Data");
			writer.WriteAttributeString("ss", "Type", NS_SPREADSHEET, "String");
			writer.WriteString(sheet);
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		/// <summary>
		/// column is zero-based and written as a 1-based Index, so column 3 gives Index 4; -1 omits
		/// Index and the cell follows the previous one. Null data writes an empty Cell with no Data
		/// element. raw skips escaping, so raw data must already be valid XML text.
		/// </summary>
		private static void ExcelCell(XmlWriter writer, int column, int style, string type, string data, bool raw)
		{
			writer.WriteStartElement("Cell");

			if (column >= 0)
			{
				writer.WriteAttributeString("ss", "Index", NS_SPREADSHEET, (column + 1).ToString(CultureInfo.InvariantCulture));
			}

			if (style > 0)
			{
				writer.WriteAttributeString("ss", "StyleID", NS_SPREADSHEET, "s" + style.ToString());
			}

			if (data != null)
			{
				writer.WriteStartElement("Data");
				writer.WriteAttributeString("ss", "Type", NS_SPREADSHEET, type);

				if (raw == true)
				{
					writer.WriteRaw(data);
				}
				else
				{
					writer.WriteString(data);
				}

				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		public static void ExcelStringCell(XmlWriter writer, int column, string data, int style = -1, bool raw = false)
		{
			// Replacing any \r or \n characters in the string with corrected values for Excel
			// \n and \r are correct .NET values, but don't work in Excel.
			// do replaces the \n with &#10; which is the new NL char for Excel
			// then, replaces the \r ones with an empty string.
			if (data != null)
			{
				// Escaped here and written raw, so the &#10; below reaches Excel as a line break.
				if (!raw) { data = System.Security.SecurityElement.Escape(data); raw = true; }
				// Example: a<b, a newline, then c becomes a&lt;b&#10;c. Both real line breaks and
				// the two-character text \n are converted, and carriage returns in either form are
				// dropped.
				data = data.Replace("\\n", "&#10;");
				data = data.Replace("\n", "&#10;");
				data = data.Replace("\\r", "");
				data = data.Replace("\r", "");
			}

			ExcelCell(writer, column, style, "String", data, raw);
		}

		public static void ExcelDateTimeCell(XmlWriter writer, int column, string data, int style = -1, bool raw = false)
		{
			// The text is passed on unchanged, so its date format is up to the caller.
			ExcelCell(writer, column, style, "DateTime", data, raw);
		}

		public static void ExcelNumberCell(XmlWriter writer, int column, string data, int style = -1)
		{
			// Only exact invariant NaN and infinity strings are caught: they become an empty
			// Number cell and a logged warning, while any other text passes through unchecked.
			string[] NonNumericSymbols = { NumberFormatInfo.InvariantInfo.NaNSymbol, NumberFormatInfo.InvariantInfo.NegativeInfinitySymbol, NumberFormatInfo.InvariantInfo.PositiveInfinitySymbol };

			if (NonNumericSymbols.Contains(data))
			{
				logger.Warn("Attemmpted to write Excel Number Cell with value " + data + ", which is non-numeric.  Value replaced with empty string.");
				data = "";
			}

			ExcelCell(writer, column, style, "Number", data, false);
		}
	}
}
