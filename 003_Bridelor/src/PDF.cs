/*
 * Builds paginated PDF reports with the Xfinium library. Each page gets a header band, and the
 * body can hold section titles, free text, labeled text, tables whose heading row repeats on later
 * pages, and signature lines; the document can also be certified with a certificate. All state is
 * static. PrepForSigning obtains the certificate, and StartReport picks the page size, loads
 * fonts, creates brushes and the document, and opens the first page. Callers then define columns
 * and styles, write rows and text, and finish with SaveReport. Every write measures its height
 * against LineOffset first, and NewPage resets the body geometry and redraws the header whenever
 * content would overflow.
 */
using log4net;
using System;
using System.IO;
using System.Drawing.Text;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.Text;
using Xfinium.Pdf.DigitalSignatures;
using Xfinium.Pdf.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Bridelor
{
	public static class PDF
	{
		public const double UNITS_PER_INCH = 72.0;
		const double LINE_SPACE_FACTOR = 0.33;
		private static ILog logger = LogManager.GetLogger("Debug");
		/// <summary>
		/// Point sizes for the fonts. GetFont indexes RegularFonts and BoldFonts by casting a
		/// FontSizes value, so that enum's numeric values must stay within 0 to 5.
		/// </summary>
		static readonly float [] FontSizePoints = { 9.5f, 8.5f, 11, 15, 20, 30 };
		/// <summary>
		/// Zero means the header has not been measured yet. NewPage measures it once per report and
		/// reuses the value on every page.
		/// </summary>
		static double HeaderHeight = 0;
		const double HEADER_GAP = 14.4;
		const double TABLE_GAP = 36;
		const double TABLE_DIVIDER_THICKNESS = 0.72;
		const double TABLE_HPAD = 0.72;
		const double TABLE_VPAD = 2.16;
		const double HEADER_LINE_THICKNESS = TABLE_DIVIDER_THICKNESS * 2;
		/// <summary>
		/// Bitmaps are drawn at half their pixel size, so a bitmap 200 pixels wide takes 100
		/// points.
		/// </summary>
		const double UNITS_PER_GRAPHIC_UNIT = 1/2.0; // PDF units per bitmap pixel
		/// <summary>
		/// 72 * 0.075 = 5.4 points, the unit behind SmallGap, BlankLine and Break.
		/// </summary>
		const double SMALL_GAP = UNITS_PER_INCH * 0.075;
		static string HeaderMain = "";
		static string HeaderSecondary = "";
		static string FontFilenameRegular = null;
		static string FontFilenameBold = null;
		public static double PageHeight;
		public static double PageWidth;
		/// <summary>
		/// Set by NewPage. The two offsets are absolute page coordinates of the body origin, and
		/// every draw call adds its own offsets to them.
		/// </summary>
		static double BodyTopOffset, BodyLeftOffset, BodyHeight, BodyWidth;
		/// <summary>
		/// These hold relative units while ColumnDef runs, and ColumnDefsEnd rescales them in place
		/// to points.
		/// </summary>
		static List<double> ColumnWidths = new List<double>();
		static List<double> ColumnOffsets = new List<double>();
		static PdfFixedDocument PDFDoc;
		static PdfFont[] RegularFonts, BoldFonts;
		static PdfBrush NormalBrush, DimBrush, HighlightBrush, 
			BlackBrush, WhiteBrush, TableDividerBrush;
		public static List<PdfPage> Pages = new List<PdfPage>();
		static PdfPage CurrentPage;
		static PdfPageGraphics CurrentCanvas;
		/// <summary>
		/// Distance from the body top to the next write position. Zero means nothing has been
		/// written on the current page.
		/// </summary>
		static double LineOffset;
		/// <summary>
		/// Next column that GetColumn hands out when a caller passes a negative column.
		/// </summary>
		static int ColumnIdx;
		/// <summary>
		/// Number of rows written in the current table. Zero means the next row becomes the
		/// heading.
		/// </summary>
		static int RowIdx;
		static Dictionary<int, TableStyle> Styles = new Dictionary<int, TableStyle>();
		static List<TableItem> CurrentRowItems = new List<TableItem>();
		/// <summary>
		/// Saved heading row, redrawn at the top of each new page a table spills onto.
		/// </summary>
		static List<TableItem> HeadingItems;
		static X509Certificate2 PDFSignatureCertificate = null;
		/// <summary>
		/// A pending field that NewPage attaches to the first page it creates and then clears.
		/// </summary>
		static PdfSignatureField PDFSignatureField = null;
		/// <summary>
		/// Chosen in StartReport and read by each TableStyle constructor, so DefineStyle must
		/// follow StartReport.
		/// </summary>
		static FontSizes TableFontSize;

		public enum PageSize
		{
			Letter = 0,
			A4 = 1,
		}

		// Style indices the report code names; the styles are defined by Reports
		public enum Style
		{
			Percent = 7,		// Reports' PERCENT_STYLE
		}

		/// <summary>
		/// Holds the pre-built font, color and alignment for one style index, so table cells copy
		/// them instead of rebuilding them per cell.
		/// </summary>
		private class TableStyle
		{
			public PdfStringAppearanceOptions AppearanceOptions;
			public PdfStringLayoutOptions LayoutOptions;
			public PdfBrush Background;

			public TableStyle(Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment, System.Windows.Media.Color Background, System.Windows.Media.Color Foreground)
			{
				PdfFont F = PDF.GetFont(TableFontSize, false);

				// A white or transparent background leaves Background null, so no fill brush is
				// created for the cell.
				if ((Background != System.Windows.Media.Colors.Transparent) && (Background != System.Windows.Media.Colors.White))
				{
					this.Background = Convert(Background);
				}

				// A transparent foreground would give invisible text, so it is rendered as black.
				if (Foreground == System.Windows.Media.Colors.Transparent)
				{
					Foreground = System.Windows.Media.Colors.Black;
				}

				this.AppearanceOptions = new PdfStringAppearanceOptions(F, null, Convert(Foreground));
				this.LayoutOptions = Convert(HAlignment, VAlignment);

			}

		}

		private class TableItem
		{
			public int Column;
			public string Text;
			public System.Drawing.Bitmap Bitmap;
			public PdfBrush Background;
			public PdfStringAppearanceOptions AppearanceOptions;
			public PdfStringLayoutOptions LayoutOptions;

			public TableItem(int Column, string Text, TableStyle Style)
			{
				this.Column = Column;
				Background = Style.Background;
				this.Text = Text;
				AppearanceOptions = Style.AppearanceOptions;
				// The layout options are copied per cell because RowHeightAndLayout sets Width and
				// Height and WriteRow sets X and Y on each item, and sharing the style's object
				// would carry one cell's values into the others.
				LayoutOptions = new PdfStringLayoutOptions(Style.LayoutOptions);
			}

			/// <summary>
			/// Bitmap cells carry no text options. RowHeightAndLayout and WriteRow choose their
			/// branch by whether Bitmap is null.
			/// </summary>
			public TableItem(int Column, System.Drawing.Bitmap Bitmap, TableStyle Style)
			{
				this.Column = Column;
				Background = Style.Background;
				this.Bitmap = Bitmap;
			}
		}

		#region Utility

			/// <summary>
			/// Only the horizontal alignment is mapped, and vertical alignment is always Middle.
			/// ForceLongWordsWrap breaks words wider than the cell so that they cannot spill into
			/// the next column.
			/// </summary>
			private static PdfStringLayoutOptions Convert(Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment)
			{
				PdfStringLayoutOptions Options = new PdfStringLayoutOptions();

				Options.ForceLongWordsWrap = true;
				switch (HAlignment)
				{
				case Reports.StyleHAlign.Left:
					Options.HorizontalAlign = PdfStringHorizontalAlign.Left;
					break;

				case Reports.StyleHAlign.Right:
					Options.HorizontalAlign = PdfStringHorizontalAlign.Right;
					break;

				default:
					Options.HorizontalAlign = PdfStringHorizontalAlign.Center;
					break;
				}

				Options.VerticalAlign = PdfStringVerticalAlign.Middle;

				return Options;
			}

			/// <summary>
			/// Only the RGB channels are used, so alpha is dropped.
			/// </summary>
			private static PdfBrush Convert(System.Windows.Media.Color color)
			{
				return new PdfBrush(new PdfRgbColor(color.R, color.G, color.B));
			}

			public static ObservableCollection<string> GetPageSizeList()
			{
				return new ObservableCollection<string>
				{
					"Letter",
					"A4",
				};
			}

			/// <summary>
			/// Maps a page-size list index to the stored value. Index 1 gives A4, and any other
			/// index, including out-of-range ones, gives Letter.
			/// </summary>
			public static int IndexToIntPageSize(int idx)
			{
				if (idx == 1)
				{
					return (int)PageSize.A4;
				}
				else
				{
					return (int)PageSize.Letter;
				}

			}

			public static int IntPageSizeToIndex(int IntPageSize)
			{
				if (IntPageSize == (int)PageSize.A4)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}

			/// <summary>
			/// Any stored value other than A4 falls back to Letter, so an unknown setting still
			/// yields a usable page.
			/// </summary>
			public static PageSize RealPageSize(int IntPageSize)
			{
				if (IntPageSize == (int)PageSize.A4)
				{
					return PageSize.A4;
				}
				else
				{
					return PageSize.Letter;
				}
			}

			/// <summary>
			/// Sizes are in points at 72 per inch: A4 is 595 x 842 and Letter is 612 x 792.
			/// </summary>
			public static int PageWidthInPoints(PageSize pagesize)
			{
				switch (pagesize)
				{
				case PageSize.A4:
					return 595;

				default:	// PageSize.Letter
					return 612;
				}
			}

			public static int PageHeightInPoints(PageSize pagesize)
			{
				switch (pagesize)
				{
				case PageSize.A4:
					return 842;

				default:
					return 792;
				}
			}

		#endregion

		#region Pages

			//
			// This may be called multiple times to create multiple reports - we need to reset
			// at the start so the header height is measured again for each report.
			//
			private static void ResetAtStart()
			{
				HeaderHeight = 0;
				// Clearing Pages makes PageCount and the header page numbers count only the
				// current report.
				Pages.Clear();
				return;
			}

			private static void NewPage()
			{
				// The previous canvas must be compressed and closed before the next page's
				// graphics are used.
				ClosePage();
				CurrentPage = PDFDoc.Pages.Add();
				Pages.Add(CurrentPage);
				CurrentCanvas = CurrentPage.Graphics;
				// The signature field goes only on the first page created. CertifyDocument still
				// permits annotation changes afterwards, and nulling the field keeps later pages
				// from adding it again.
				if (PDFSignatureField != null)
				{
					CurrentPage.Fields.Add(PDFSignatureField);
					PDFDoc.CertifyDocument(PDFSignatureField, PdfDigitalSignatureAllowedChanges.Annotations);
					PDFSignatureField = null;
				}

				//
				// The header height is measured once per report and then reused for every page.
				//
				BodyTopOffset = BodyLeftOffset = TABLE_GAP;
				// For Letter, 792 - 72 leaves a body 720 high. TABLE_GAP (36) places it half an
				// inch from the top, and the header height is then carved out of that body.
				BodyHeight = PageHeight - UNITS_PER_INCH;          /* One inch total top/bottom */
				BodyWidth = PageWidth - UNITS_PER_INCH;            /* One inch total left/right */
				if (HeaderHeight <= 0)
				{
					HeaderHeight = MeasureHeader();
				}
				// The header lives inside the one-inch margin budget. It sits between TABLE_GAP
				// and the new body top, and WriteHeader reaches it with negative offsets.
				BodyTopOffset += HeaderHeight;
				BodyHeight -= HeaderHeight;
				LineOffset = 0;                                    // Nothing written yet for body
				// Pages already contains the new page, so the first page shows as 1.
				WriteHeader(Pages.Count);
				return;
			}

			private static void ClosePage()
			{
				if (CurrentCanvas != null)
				{
					CurrentCanvas.CompressAndClose();
					CurrentCanvas = null;
				}
				return;
			}

		#endregion

		#region Text Interactions

			//
			// Each writing function is separated into two operations:
			//
			// (1) A measurement routine that returns the amount of space that would be consumed
			//     in the body for that type of "write" call.
			//
			// (2) A rendering function that actually performs the drawing.
			//

			private static PdfFont GetFont(FontSizes Size = FontSizes.Normal, bool Bold = false)
			{
				if (Bold)
				{
					return BoldFonts[(int)Size];
				}
				else
				{
					return RegularFonts[(int)Size];
				}
			}

			/// <summary>
			/// A width of zero or less means the full body width.
			/// </summary>
			private static double MeasureHeight(string Text, PdfFont Font, double Width = 0)
			{
				if (Width <= 0)
				{
					Width = BodyWidth;
				}

				return PdfTextEngine.GetStringHeight(Text, Font, Width, true);
			}

			/// <summary>
			/// Returns the spacing added after a line. A 12-point-high line with the default factor
			/// gets 3.96 points of extra space.
			/// </summary>
			private static double TextGap(double Height, double Factor = LINE_SPACE_FACTOR, double Units = 0)
			{
				Height *= Factor;
				Height += Units;
				return (Height);
			}

			private static double MeasureSimpleHeightWithGap(string Text, FontSizes Size = FontSizes.Normal, bool Bold = false, double Factor = LINE_SPACE_FACTOR)
			{
			double Height;

				Height = MeasureHeight(Text, GetFont(Size, Bold));
				return Height + TextGap(Height, Factor);
			}

			private static PdfSize Measure(string Text, FontSizes Size = FontSizes.Normal, bool Bold = false)
			{
				return PdfTextEngine.MeasureString(Text, GetFont(Size, Bold));
			}

			/// <summary>
			/// Positions are relative to the body origin plus LineOffset. This method does not
			/// advance LineOffset.
			/// </summary>
			private static void DrawSimpleText(string Text, PdfBrush Brush = null, FontSizes Size = FontSizes.Normal, bool Bold = false, double LeftOffset = 0, double TopOffset = 0)
			{
				if (Brush == null)
				{
					Brush = NormalBrush;
				}
				PdfFont Font = GetFont(Size, Bold);
				CurrentCanvas.DrawString(Text, Font, Brush, BodyLeftOffset + LeftOffset, BodyTopOffset + LineOffset + TopOffset);
			}

			private static void DrawSimpleTextAndIncr(string Text, PdfBrush Brush = null, FontSizes Size = FontSizes.Normal, bool Bold = false, double LeftOffset = 0, double TopOffset = 0)
			{
				DrawSimpleText(Text, Brush, Size, Bold, LeftOffset, TopOffset);
				IncrementOffset(MeasureSimpleHeightWithGap(Text, Size, Bold));
			}

			private static void DrawRectangle(PdfBrush Brush, double LeftOffset, double TopOffset, double Width, double Height)
			{
				CurrentCanvas.DrawRectangle(Brush, BodyLeftOffset + LeftOffset, BodyTopOffset + LineOffset + TopOffset, Width, Height);
				return;

			}

			/// <summary>
			/// Must mirror WriteHeader's layout: the title with a 0.33 gap, the secondary line with
			/// a 0.1 gap, then HEADER_GAP and the rule thickness. A mismatch would make the header
			/// overlap the body or leave a hole.
			/// </summary>
			private static double MeasureHeader()
			{
			double Height;

				Height = MeasureSimpleHeightWithGap(HeaderMain, FontSizes.Large, true);
				Height += MeasureSimpleHeightWithGap(HeaderSecondary, FontSizes.Normal, false, 0.1);
				Height += HEADER_GAP + HEADER_LINE_THICKNESS;
				return Height;
			}

			private static void WriteHeader(int PageNumberAsDisplayed)
			{

			double SizingAddition;
			string Countstring;
			PdfSize Counter;

				// A TopOffset of -HeaderHeight starts the title at the top of the header band,
				// which is TABLE_GAP from the page edge.
				DrawSimpleText(HeaderMain, DimBrush, FontSizes.Large, true, 0, -HeaderHeight);
				SizingAddition = MeasureSimpleHeightWithGap(HeaderMain, FontSizes.Large, true);
				DrawSimpleText(HeaderSecondary, DimBrush, FontSizes.Normal, false, 0, -HeaderHeight + SizingAddition);

				Countstring = UILocalization.GetStringWithParameter("S.Report.PageN", PageNumberAsDisplayed);
				Counter = Measure(Countstring);
				// The page counter is right-aligned on the secondary line by subtracting its
				// measured width from the body width.
				DrawSimpleText(Countstring, DimBrush, FontSizes.Normal, false, BodyWidth - Counter.Width, -HeaderHeight + SizingAddition);

				SizingAddition += MeasureSimpleHeightWithGap(HeaderSecondary, FontSizes.Normal, false, 0.1);
				// The rule sits just below the secondary line, and the remaining HEADER_GAP
				// separates it from the body.
				DrawRectangle(DimBrush, 0, -HeaderHeight + SizingAddition, BodyWidth, HEADER_LINE_THICKNESS);
				return;
			}

		#endregion

		#region PageFlow

			private static bool WontFit(double Height)
			{
				return Height > (BodyHeightRemaining);
			}

			private static double BodyHeightRemaining
			{
				get
				{
					return (BodyHeight - LineOffset);
				}
			}

			private static void IncrementOffset(double Adjust)
			{
				LineOffset += Adjust;
				return;
			}

			/// <summary>
			/// Advances LineOffset and breaks the page only when no body space is left, so a gap
			/// that still fits stays on the current page.
			/// </summary>
			private static void SkipSpace(double Skip)
			{
				IncrementOffset(Skip);
				if (BodyHeightRemaining <= 0)
				{
					NewPage();
				}
				return;
			}

			/// <summary>
			/// Works in two passes. The first finds the tallest cell, measuring text at column
			/// width minus padding and bitmaps at half their pixel height. The second gives every
			/// text cell that height, so Middle alignment centers it within the row.
			/// </summary>
			private static double RowHeightAndLayout(List<TableItem> Items)
			{
			double RowH = 0, CellH;

				foreach (TableItem I in Items)
				{
					CellH = 0;
					if (I.Bitmap == null)
					{
					double CellWidth = ColumnWidths[I.Column] - TABLE_HPAD * 2;  // pad left and right

						CellH = MeasureHeight(I.Text, I.AppearanceOptions.Font, CellWidth);
						I.LayoutOptions.Width = CellWidth;
					}
					else
					{
						// Uses the same half scale as UNITS_PER_GRAPHIC_UNIT, so the measured
						// height matches the drawn image.
						CellH = I.Bitmap.Height * 0.5;
					}
					if (CellH > RowH)
					{
						RowH = CellH;
					}
				}

				foreach (TableItem I in Items)
				{
					if (I.Bitmap == null)
					{
						I.LayoutOptions.Height = RowH;
					}
				}

				return RowH;
			}

			//
			// Row height does not include padding - TABLE_VPAD is added above and below
			// the row content.
			//
			private static void WriteRow(List<TableItem> Items, double RowH = 0)
			{
				int C;
				double Offset, CellW;
				TableItem T;

				// RowEnd passes an already computed height. The heading rewrite passes none, so
				// its layout is recomputed here.
				if (RowH <= 0)
				{
					RowH = RowHeightAndLayout(Items);
				}

				// Adds vertical padding above and below: a 12-point row becomes 12 + 4.32 = 16.32
				// points.
				double H = RowH + TABLE_VPAD * 2;

				for (int CNT = 0; CNT < Items.Count; CNT++)
				{
					T = Items[CNT];
					C = T.Column;
					Offset = ColumnOffsets[C];
					CellW = ColumnWidths[C];
					// The divider fills the TABLE_HPAD gap that ColumnDefsEnd leaves left of every
					// column after the first.
					if (C > 0)
					{
						DrawRectangle(TableDividerBrush, Offset - TABLE_HPAD, 0, TABLE_HPAD, H);    // Between column divider
					}
					DrawRectangle(T.Background, Offset, 0, CellW, H);                            // Bkgrd rect for entire cell
					if (T.Bitmap == null)                                                        // Text cell
					{
						// X and Y are set at draw time because they depend on the current page's
						// body origin and LineOffset.
						T.LayoutOptions.X = BodyLeftOffset + Offset + TABLE_HPAD;
						T.LayoutOptions.Y = BodyTopOffset + LineOffset + TABLE_VPAD;
						CurrentCanvas.DrawString(T.Text, T.AppearanceOptions, T.LayoutOptions);
					}
					else
					{
						PdfImage GPU = new PdfImage(T.Bitmap);
						CurrentCanvas.DrawImage(GPU, BodyLeftOffset + Offset + TABLE_HPAD, BodyTopOffset + LineOffset + TABLE_VPAD, T.Bitmap.Width * UNITS_PER_GRAPHIC_UNIT, T.Bitmap.Height * UNITS_PER_GRAPHIC_UNIT);
					}
				}

				IncrementOffset(H);
				return;
			}

			//
			// Returns column to use - arg = -1 to use current + 1, anything else to specify
			//
			private static int GetColumn(int column)
			{
			int rval;

				if (column < 0)
				{
					rval = ColumnIdx;
				}
				else
				{
					rval = column;
				}
				ColumnIdx = rval + 1;
				return rval;
			}


		#endregion

		#region Certificate

			//
			// Return true iff Cancel was selected to interrupt the print process
			//
			public static bool PrepForSigning(bool AllowCancel = false)
			{
				PDFSignatureCertificate = null;

				if (Globals.SignPDFReports)
				{
					// R starts as Special so that a preset certificate failing the key test
					// re-enters the loop and shows the dialog.
					Results R = Results.Special;

					PDFSignatureCertificate = Certificates.GetPDFSigningCertificate();
					do
					{
						if (PDFSignatureCertificate == null)
						{
							List<string> ButtonText = new List<string>
							{
							"S.Report.SelectCertificate",
							"S.Continue",
							};
							List<Results> ButtonClick = new List<Results>
							{
							Results.Special,
							Results.Continue,
							};
							List<ButtonStyle> ButtonStyle = new List<ButtonStyle>
							{
							Bridelor.ButtonStyle.Secondary,
							Bridelor.ButtonStyle.Secondary,
							};
							List<DefaultCancel> DefCan = new List<DefaultCancel>
							{
							DefaultCancel.Neither,
							DefaultCancel.Neither,
							};

							if (AllowCancel)
							{
								ButtonText.Add("S.Cancel");
								ButtonClick.Add(Results.Cancel);
								ButtonStyle.Add(Bridelor.ButtonStyle.Secondary);
								DefCan.Add(DefaultCancel.Cancel);
							}

							R = Message.Show("S.Report.NoCert", ButtonText, ButtonClick, ButtonStyle, DefCan, null, null, "Icon_Alert", null);
							if (R == Results.Cancel)
							{
								return true;
							}

							if (R == Results.Special)
							{
								Globals.PDFSignCertificate = Certificates.SelectCertificate();
								PDFSignatureCertificate = Certificates.GetPDFSigningCertificate();
							}
						}

						try
						{
						// Encrypting one byte with the RSA object from GetRSAPrivateKey exercises
						// the key material. Any exception logs a warning, shows the
						// invalid-certificate message and clears the certificate.
						byte[] Bytes = new byte[1];
						RSA RsaCSP;

							RsaCSP = PDFSignatureCertificate.GetRSAPrivateKey();
							RsaCSP.Encrypt(Bytes, RSAEncryptionPadding.OaepSHA256);

						}
						catch (Exception E)
						{
							logger.Warn("Certificate error: " + E.Message);
							Message.Show("S.Settings.InvalidCertificate.Title", "S.Settings.InvalidCertificate.Message", Message.ButtonSet.OK);
							PDFSignatureCertificate = null;
						}

					}
					while (R == Results.Special && PDFSignatureCertificate == null);
				}
				return false;
			}

		#endregion

		#region External

			public static void StartReport(string HeaderMain, string HeaderSecondary)
			{
				PDF.HeaderMain = HeaderMain;                                // Title
				PDF.HeaderSecondary = HeaderSecondary;                      // secondary description

				// The stored setting is an int, and anything other than A4 gives Letter.
				PageSize PageSize = RealPageSize(Globals.ReportPageSize);
				PDF.PageHeight = PageHeightInPoints(PageSize);
				PDF.PageWidth = PageWidthInPoints(PageSize);

				// 10 inches is 720 points. Letter (612) and A4 (595) are both narrower, so tables
				// get the Small size.
				TableFontSize = PageWidth < 10 * UNITS_PER_INCH ? FontSizes.Small : FontSizes.Normal;  // Smaller table text on narrower pages
				RegularFonts = new PdfFont[FontSizePoints.Length];
				BoldFonts = new PdfFont[FontSizePoints.Length];

				// Returns true when either the regular or the bold file is missing, so both fonts
				// fall back together.
				bool NoFonts = FindFontFiles();

				if (NoFonts)
				{
					logger.Warn("Can't find font files for PDF ... reverting to Helvetica standard.");
				}

				for (int CNT = 0; CNT < FontSizePoints.Length; CNT++)
				{
					if (NoFonts)
					{
						// The Helvetica fallback uses one face for both arrays, and the bold set
						// gets the Bold flag.
						RegularFonts[CNT] = new PdfStandardFont(PdfStandardFontFace.Helvetica, FontSizePoints[CNT]);
						BoldFonts[CNT] = new PdfStandardFont(PdfStandardFontFace.Helvetica, FontSizePoints[CNT]);
						BoldFonts[CNT].Bold = true;
					}
					else
					{
					FileStream FS;

						// The font file is reopened for each size, and each stream is closed once
						// its font object is built.
						FS = new FileStream(FontFilenameRegular, FileMode.Open, FileAccess.Read, FileShare.Read);
						RegularFonts[CNT] = new PdfUnicodeTrueTypeFont(FS, FontSizePoints[CNT], true);
						FS.Close();

						FS = new FileStream(FontFilenameBold, FileMode.Open, FileAccess.Read, FileShare.Read);
						BoldFonts[CNT] = new PdfUnicodeTrueTypeFont(FS, FontSizePoints[CNT], true);
						FS.Close();
					}
				}

				//
				// These are static and do not change from one use to another
				//
				NormalBrush = new PdfBrush(new PdfRgbColor(0, 0, 0));
				DimBrush = new PdfBrush(new PdfRgbColor(128, 128, 128));
				HighlightBrush = new PdfBrush(new PdfRgbColor(255, 140, 0));
				BlackBrush = new PdfBrush(new PdfRgbColor(0, 0, 0));
				WhiteBrush = new PdfBrush(new PdfRgbColor(255, 255, 255));
				TableDividerBrush = new PdfBrush(new PdfRgbColor(211, 211, 211));   // Light gray

				PDFDoc = new PdfFixedDocument();                // New PDF report document
				
				if (Globals.SignPDFReports)
				{
					if (PDFSignatureCertificate != null)
					{
						// PDF 1.6 is set only when a signature field will be added.
						PDFDoc.PdfVersion = PdfVersion.PDF_1_6;
						PDFSignatureField = new PdfSignatureField("Signature");
						PdfCmsDigitalSignature CMSSignature = new PdfCmsDigitalSignature();
						CMSSignature.SignatureDigestAlgorithm = PdfDigitalSignatureDigestAlgorithm.SHA256;
						CMSSignature.Certificate = PDFSignatureCertificate;
						PDFSignatureField.Signature = CMSSignature;
					}
					else
					{
						logger.Warn("PDF cannot be signed - no signature");
					}
				}

				// Reset must come before NewPage so the header is measured again with this
				// report's strings.
				ResetAtStart();
				NewPage();
				return;
			}

			public static void SaveReport(string ReportPath)
			{
				PDFDoc.Save(ReportPath);
			}

			public static void BeginSection(string Label)
			{
				// At the top of a page no spacing is added, so a section can start flush with the
				// body top.
				if (LineOffset > 0)
				{
					Break();        // Not @ top of page - need to step down a couple lines
				}
										// Section Title
				DrawSimpleTextAndIncr(Label, null, FontSizes.XL, true);
				SmallGap();
				return;
			}

			//
			// If we started a page and there is anything on the page already then we go to 
			// the top of the page then continue writing this item.  Otherwise we already 
			// are at the top of a blank page.
			//
			public static void TopOfPage()
			{
				if (LineOffset > 0)
				{
					NewPage();
				}
				return;
			}

			/// <summary>
			/// SmallGap skips 5.4 points, BlankLine 10.8 and Break 21.6.
			/// </summary>
			public static void SmallGap()
			{
				SkipSpace(SMALL_GAP);
				return;
			}

			public static void BlankLine()
			{
				SkipSpace(SMALL_GAP * 2);
				return;
			}

			public static void Break()
			{
				SkipSpace(SMALL_GAP * 4);   // Two blank lines
				return;
			}

			//
			// Adding column definition is done by first telling us a collection of defs are about to
			// come (clears in case something is there already), add the widths as they come, then 
			// perform adjustments.
			//
			// The call sequence is something like:
			//
			// ColumnDefsBegin()
			// ColumnDef()
			// ColumnDef() ... etc ...
			// ColumnDefsEnd()
			//
			public static void ColumnDefsBegin()
			{
				ColumnWidths.Clear();
				return;
			}

			public static void ColumnDef(int width)
			{
				ColumnWidths.Add(width);   // relative width
				return;
			}

			/// <summary>
			/// Needs BodyWidth, so it must follow StartReport. Example on Letter with units 1, 2,
			/// 1: FullWidth is 540 - 1.44 = 538.56, giving widths 134.64, 269.28 and 134.64 at
			/// offsets 0, 135.36 and 405.36.
			/// </summary>
			public static void ColumnDefsEnd()   // Converts columns to page units for positioning
			{
			double SumUnits = 0;
			double FullWidth, Factor;

				foreach (double Unit in ColumnWidths)
				{
					SumUnits += Unit;
				}

				FullWidth = BodyWidth - TABLE_HPAD * (ColumnCount - 1);   // There is only (colcount - 1) * hpad of space between columns
				Factor = FullWidth / SumUnits;
				double Off = 0;        // Offset
				ColumnOffsets.Clear();

				for (int CNT = 0; CNT < ColumnCount; CNT++)
				{
					ColumnWidths[CNT] *= Factor;
					ColumnOffsets.Add(Off);
					Off += TABLE_HPAD + ColumnWidths[CNT];
				}
				return;
			}

			public static void StartColorsAndStyles()
			{
				Styles.Clear();         // Allow a clean start at cell and column colors
				return;
			}

			//
			// This may seem strange to have so many args, but it is the best way to flatten it out into the
			// PDF library without distorting the calling sequence.
			//
			public static void DefineStyle(int Index, Reports.StyleHAlign HAlignment, Reports.StyleVAlign VAlignment, System.Windows.Media.Color Background, System.Windows.Media.Color Foreground, bool Bold, bool Wrap)
			{
				// Dictionary.Add throws on a duplicate index, so StartColorsAndStyles must clear
				// the styles before they are redefined.
				Styles.Add(Index, new TableStyle(HAlignment, VAlignment, Background, Foreground));
				return;
			}

			public static void TableBegin()
			{
				RowIdx = 0;
				return;
			}

			public static void RowBegin()
			{
				CurrentRowItems.Clear();
				ColumnIdx = 0;
			}

			public static void RowEnd(bool Continuation = false)
			{
				// A row with no cells writes nothing and does not advance RowIdx.
				if (CurrentRowItems.Count < 1)   // Nothing to write
				{
					return;
				}

				if (RowIdx == 0 && !Continuation)                                // Column Titles
				{
					// The list is copied because RowBegin clears CurrentRowItems. The TableItem
					// objects themselves are shared.
					HeadingItems = new List<TableItem>(CurrentRowItems);         // Copy actual items
				}

				double RowHeight = RowHeightAndLayout(CurrentRowItems);

				// The row is measured first so it moves whole to a new page rather than splitting.
				if (WontFit(RowHeight))
				{
					NewPage();
					// When RowIdx is 0 the row being written is the heading itself, so it is not
					// drawn twice.
					if (RowIdx > 0)    // More to write but heading is no longer visible - rewrite
					{
						WriteRow(HeadingItems);
					}
				}

				WriteRow(CurrentRowItems, RowHeight);                  // New row
				RowIdx++;
				return;
			}

			//
			// The style index can be a Reports.ColorIndex or a custom value defined through the
			// styling behavior.
			//
			public static void AddStringRowData(int column, string data, int style = -1)
			{
				int C = GetColumn(column);

				if (style < 0)
				{
					style = (int)Reports.ColorIndex.Normal;
				}

				// An index no DefineStyle call has added makes this lookup throw
				// KeyNotFoundException.
				TableStyle S = Styles[style];
				CurrentRowItems.Add(new TableItem(C, Utils.NotNull(data), S));
				return;
			}

			//
			// Like AddStringRowData but optionally allows appending a units string.  If there are
			// units supplied, they are placed directly after the number with a space.
			//
			public static void AddNumberRowData(int column, string data, int style = -1, string units = null)
			{
				if (units != null)
				{
					// For example, data "12" with units "mm" becomes "12 mm".
					data = data + " " + units;
				}
				AddStringRowData(column, data, style);
				return;
			}

			//
			// Similar but for graphic bitmaps (images)
			//
			public static void AddGraphicRowData(int column, System.Drawing.Bitmap bitmap, int style = -1)
			{
				int C = GetColumn(column);

				if (style < 0)
				{
					style = (int)Reports.ColorIndex.Normal;
				}

				TableStyle S = Styles[style];
				CurrentRowItems.Add(new TableItem(C, bitmap, S));
				return;
			}

			public static void WriteText(string Text, FontSizes Size = FontSizes.Normal, bool Bold = false)
			{
				DrawSimpleTextAndIncr(Text, null, Size, Bold);
				return;
			}

			/// <summary>
			/// Draws a bold label, then the text to its right, wrapping within the remaining body
			/// width with the tops aligned. LineOffset advances by the taller of the label and the
			/// wrapped text plus a gap based on the label height.
			/// </summary>
			public static void WriteLabeledText(string Label, string Text, string PreLabel = null, FontSizes Size = FontSizes.Normal, bool Highlight = false)
			{

			PdfSize LabelSize;
			PdfFont LabelFont;
			double CalcHeight;

				if (PreLabel == null)
				{
					// In C#, concatenating "" with a null Label yields "", so a null label still
					// produces ": ".
					Label = "" + Label;         // Just one Label ...
				}
				else                            // The PreLabel is a Label prior to a more 
				{                               // standard Label.
					Label = PreLabel + " – " + Label;
				}

				Label += ": ";
				LabelSize = Measure(Label, Size, true);
				DrawSimpleText(Label, Highlight ? HighlightBrush : NormalBrush, Size, true);
				LabelFont = GetFont(Size, false);

				PdfStringAppearanceOptions AppearanceOptions = new PdfStringAppearanceOptions(LabelFont, null, Convert(System.Windows.Media.Colors.Black));
				// Convert sets Middle, which is overridden to Top below so that wrapped text
				// starts level with the label.
				PdfStringLayoutOptions LayoutOptions = Convert(Reports.StyleHAlign.Left, Reports.StyleVAlign.Center);

				LayoutOptions.X = BodyLeftOffset + LabelSize.Width;         // Data offset to right 
				LayoutOptions.Y = BodyTopOffset + LineOffset;               // Line up tops of first/other lines
				LayoutOptions.Width = BodyWidth - LabelSize.Width;
				LayoutOptions.VerticalAlign = PdfStringVerticalAlign.Top;
				CurrentCanvas.DrawString(Text, AppearanceOptions, LayoutOptions);
				CalcHeight = MeasureHeight(Text, LabelFont, LayoutOptions.Width);
				IncrementOffset(Math.Max(LabelSize.Height, CalcHeight) + TextGap(LabelSize.Height));

				return;
			}

			/// <summary>
			/// Draws a 216-point name rule and a 144-point date rule 36 points apart, with small
			/// dim captions under each, then leaves a blank line.
			/// </summary>
			public static void WriteSignatureLine()
			{
			const double TestLineWidth = 216;
			const double TestLineBase = TABLE_GAP;
			const double DateLineWidth = 144;
			double YOffset;

				SkipSpace(SMALL_GAP * 4);

				DrawRectangle(BlackBrush, 0, 0, TestLineWidth, TABLE_DIVIDER_THICKNESS);
				DrawRectangle(BlackBrush, TestLineWidth + TestLineBase, 0, DateLineWidth, TABLE_DIVIDER_THICKNESS);

				// Steps below the rule thickness plus 2 points so the captions do not touch the
				// lines.
				IncrementOffset(TABLE_DIVIDER_THICKNESS + 2);

				string Nm = UILocalization.GetString("S.Name");
				double AddDimHeight = MeasureHeight(Nm, GetFont(FontSizes.Small));

				DrawSimpleText(Nm, DimBrush, FontSizes.Small);

				Nm = UILocalization.GetString("S.Date");
				YOffset = TestLineWidth + TestLineBase;
				// YOffset is passed as the horizontal offset, so the date caption starts at the
				// date rule.
				DrawSimpleText(Nm, DimBrush, FontSizes.Small, false, YOffset, 0);

				IncrementOffset(AddDimHeight);
				BlankLine();

				return;
			}

		#endregion

		#region Private
			/// <summary>
			/// Reads the font family name from an application resource and scans the .ttf files in
			/// the Windows fonts directory, comparing the extension without regard to case. Each
			/// file is loaded into a PrivateFontCollection to read its family name. For a match,
			/// GlyphTypeface checks for normal style with normal or bold weight, and the first file
			/// of each weight is kept. A file that throws is skipped.
			/// </summary>
			private static bool FindFontFiles()
			{
				FontFilenameRegular = FontFilenameBold = null;

				string FontName = System.Windows.Application.Current.TryFindResource("S.FontFamilyName") as string;
				if (!string.IsNullOrWhiteSpace(FontName))
				{
				System.IO.DirectoryInfo Fonts;
				System.IO.FileInfo[] Files;
				string FullPath;

					Fonts = new System.IO.DirectoryInfo(System.Environment.GetEnvironmentVariable("windir") + @"\foNts");

					Files = Fonts.GetFiles();
					foreach (FileInfo Info in Files)
					{
						FullPath = Info.FullName;
						if (string.Compare(System.IO.Path.GetExtension(FullPath), ".tTf", true) == 0)
						{
							try
							{
							PrivateFontCollection PFC = new PrivateFontCollection();

								PFC.AddFontFile(FullPath);
								foreach (System.Drawing.FontFamily Family in PFC.Families)
								{
									if (string.Compare(Family.Name, FontName) == 0)
									{
									GlyphTypeface glyph = new GlyphTypeface(new Uri(FullPath));

										if (glyph.Style == FontStyles.Normal)
										{
											if (FontFilenameRegular == null)
											{
												if (glyph.Weight == FontWeights.Normal)
												{
													FontFilenameRegular = FullPath;
												}

											}

											if (FontFilenameBold == null)
											{
												if (glyph.Weight == FontWeights.Bold)
												{
													FontFilenameBold = FullPath;
												}
											}
										}
									}
								}
							}
							catch { }
						}
					}

				}
				// True means at least one weight was not found, and StartReport then uses
				// Helvetica.
				return FontFilenameRegular == null || FontFilenameBold == null;
			}

		#endregion


		/// <summary>
		/// Pages written so far in the current report.
		/// </summary>
		public static int PageCount
		{
			get
			{
				return (Pages.Count);
			}
		}

		private static int ColumnCount
		{
			get
			{
				return (ColumnWidths.Count);
			}
		}

	}
}
