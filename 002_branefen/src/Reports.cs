/*
 * Exports the plate merge results held in Globals.PlateDetail as an Excel XML spreadsheet file, a
 * CSV file or clipboard data, depending on RType. WriteOutput sorts the details, picks a
 * destination, opens the matching writer and calls WriteReportBody, which lays out either one
 * table or a set of plate-shaped grids. The layout code never writes directly: it calls helpers
 * such as BeginSection, RowBegin and StringRowCell, which switch on RType and forward to the XML
 * or CSV helpers through the shared static xwriter and textwriter. For the clipboard the body is
 * rendered twice, once as CSV text and once as spreadsheet XML, and the result is handed to a
 * separate STA thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using Bridelor;
using Media = System.Windows.Media;

namespace branefen {
	public static class Reports {
		private static string nl = Environment.NewLine;
		/// <summary>
		/// Shared by the output helpers; it must be set before WriteReportBody runs in Excel or
		/// Clipboard mode, and the clipboard path keeps it open until CopyToClipboardResult closes
		/// it.
		/// </summary>
		private static XmlWriter xwriter = null;
		private static TextWriter textwriter = null;

		/// <summary>
		/// Selects both the destination in WriteOutput and the branch taken by every output helper;
		/// WriteToClipboard changes it during its two rendering passes.
		/// </summary>
		public static ReportTypes RType;

		public enum ReportTypes { None, Excel, CSV, Clipboard }

		public enum StyleHAlign { Center, Left, Right }
		public enum StyleVAlign { Top, Center, Bottom }

		/// <summary>
		/// Style IDs referenced by cells; each must be registered in DefineColorsAndStyles before
		/// any cell uses it in the XML output.
		/// </summary>
		const int CENTER_STYLE = 1;
		const int RIGHT_STYLE = 3;
		const int LEFT_WRAPPED_STYLE = 6;
		const int BOLD_CENTER_HEADER = 11;
		const int VOL_BOLD_CENTER_HEADER = 12;
		const int CONC_BOLD_CENTER_HEADER = 13;
		const int RESULT_BOLD_CENTER_HEADER = 14;
		const int VOL_BOLD_LEFT_HEADER = 22;
		const int CONC_BOLD_LEFT_HEADER = 23;
		const int RESULT_BOLD_LEFT_HEADER = 24;
		const string FORMAT_XMLSPREADSHEET = "XML Spreadsheet";

		/// <summary>
		/// Does nothing when RType is None; file output goes to the path chosen in the save dialog,
		/// while clipboard output needs no file.
		/// </summary>
		public static void WriteOutput() {
			string path = "";
			if ( RType == ReportTypes.None ) {
				return;
			}
			// Grid output depends on this order: it walks the list once, row by row, and expects
			// entries in the row-then-column order the comparer gives outside table-by-columns
			// mode.
			Globals.PlateDetail.Sort(CompareDetailRecords);

			// Clipboard output needs no file, so path stays empty for it.
			if ( RType != ReportTypes.Clipboard ) {
				var saveFileDialog = new Microsoft.Win32.SaveFileDialog() ;
				if (!string.IsNullOrWhiteSpace(Globals.OutputFolder)) { saveFileDialog.InitialDirectory = Globals.OutputFolder; }
                saveFileDialog.DefaultExt = RType==ReportTypes.Excel ? ".xml" : ".csv";
                saveFileDialog.Filter = (RType == ReportTypes.Excel ? "Excel XML Output|*.xml" : "CSV Output|*.csv") + "|All Files|*.*";
				var b = saveFileDialog.ShowDialog();
				// A cancelled or closed dialog returns false or null, which ends the export with
				// nothing written.
				if (b != true) return;

                // Remembered so the next save dialog opens in the same folder.
                Globals.OutputFolder = Path.GetDirectoryName(saveFileDialog.FileName);
				path = saveFileDialog.FileName;
			}
			switch ( RType ) {
				case ReportTypes.Excel:
					// The using block disposes the writer after the document end has been written.
					using ( xwriter = XmlWriter.Create(path, XML.GetWriterSettings()) ) {
						XML.StartExcelDocument(xwriter);
						// Styles are written after the document start and before any worksheet, so
						// every later cell can reference them.
						DefineColorsAndStyles();
						WriteReportBody();
						XML.EndExcelDocument(xwriter);
					}
					break;
				case ReportTypes.CSV:
					using ( StreamWriter sw = new StreamWriter(path) ) {
						// Stored in the shared field so the CSV helpers can reach the stream,
						// which is disposed at the end of the using block.
						textwriter = sw;
						WriteReportBody();
					}
					break;
				case ReportTypes.Clipboard:
					WriteToClipboard();
					break;
			}
		}

		/// <summary>
		/// Null entries sort first. Non-null entries are compared by their non-randomized position
		/// when de-randomizing, and by their dispensed position otherwise. Table output by columns
		/// orders by column and then row, e.g. row 2 col 0 comes before row 0 col 1; every other
		/// case orders by row and then column.
		/// </summary>
		private static int CompareDetailRecords(Detail x, Detail y) {
			if ( x == null ) {
				if ( y != null )
					return -1;
				else
					return 0;
			}
			else {
				if ( y == null )
					return 1;
			}
			int XRow, XCol, YRow, YCol;
			if ( Globals.Randomized && Globals.DeRandomize ) {
				XRow = x.NRRow;
				XCol = x.NRCol;
				YRow = y.NRRow;
				YCol = y.NRCol;
			}
			else {
				XRow = x.Row;
				XCol = x.Col;
				YRow = y.Row;
				YCol = y.Col;
			}
			if ( (Globals.OutFormat == OutFormatOpts.Table) && (Globals.OutByRowsOrCols == OutByRowsOrColsOpts.Cols) ) {
				if ( XCol > YCol )
					return 1;
				else if ( YCol > XCol )
					return -1;
				else
					return XRow.CompareTo(YRow);
			}
			else {
				if ( XRow > YRow )
					return 1;
				else if ( YRow > XRow )
					return -1;
				else
					return XCol.CompareTo(YCol);
			}
		}

		private static void WriteReportBody() {
			if ( Globals.OutFormat == OutFormatOpts.Grid ) {
				WriteReportBody_grid();
			}
			else {
				WriteReportBody_table();
			}
		}
		private static void WriteReportBody_table() {
			// De-randomized reports add three leading columns giving each well's non-randomized
			// location.
			bool HavePre = (Globals.Randomized && Globals.DeRandomize);
			BeginSection("Merge Results", true, -1, false, false, true);
			ColumnDefsBegin();
			if ( HavePre ) {
				for ( int i = 0; i < 3; i = i + 1 ) {
					ColumnDef(70);
				}
			}
			for ( int i = 0; i < 3; i = i + 1 ) {
				ColumnDef(70);
			}
			if ( Globals.VolumeOut ) {
				// One volume column per plate fluid, in PlateFluidIDs order, matching the header
				// and data loops below.
				for ( int i = 0; i < Globals.PlateFluidIDs.Count; i = i + 1 ) {
					ColumnDef(100);
				}
			}
			if ( Globals.ConcentrationOut ) {
				for ( int i = 0; i < Globals.PlateFluidIDs.Count + 1; i = i + 1 ) {
					ColumnDef(100);
				}
			}
			ColumnDefsEnd();
			RowBegin();
			if ( HavePre ) {
				StringRowCell(-1, "NonRandom Well", BOLD_CENTER_HEADER, false);
				StringRowCell(-1, "NonRandom Row", BOLD_CENTER_HEADER, false);
				StringRowCell(-1, "NonRandom Col", BOLD_CENTER_HEADER, true);
			}
			StringRowCell(-1, "Dispensed Well", BOLD_CENTER_HEADER, true);
			StringRowCell(-1, "Dispensed Row", BOLD_CENTER_HEADER, true);
			StringRowCell(-1, "Dispensed Col", BOLD_CENTER_HEADER, true);
			if ( Globals.VolumeOut ) {
				foreach ( int FluidID in Globals.PlateFluidIDs ) {
					Fluid F = Globals.Fluids[FluidID];
					StringRowCell(-1, "Volume (" + F.VolWellUnits + ") " + F.Name, VOL_BOLD_CENTER_HEADER, true);
				}
			}
			if ( Globals.ConcentrationOut ) {
				foreach ( int FluidID in Globals.PlateFluidIDs ) {
					Fluid F = Globals.Fluids[FluidID];
					StringRowCell(-1, "Conc. (" + F.ConcWellUnits + ") " + F.Name, CONC_BOLD_CENTER_HEADER, true);
				}
			}
			StringRowCell(-1, "Reader Data", RESULT_BOLD_CENTER_HEADER, true);
			RowEnd();
			foreach ( Detail Det in Globals.PlateDetail ) {
				// With Condense set, wells whose Result text is empty are left out entirely.
				if ( (Det.Result.ToString() != "") || (!Globals.Condense) ) {
					RowBegin();
					if ( HavePre ) {
						StringRowCell(-1, Globals.WellCoord(Det.NRRow, Det.NRCol), CENTER_STYLE);
						// Rows and columns are stored zero-based and shown one-based, so NRRow 0
						// prints as 1.
						NumberRowCell(-1, Det.NRRow + 1, CENTER_STYLE);
						NumberRowCell(-1, Det.NRCol + 1, CENTER_STYLE);
					}
					StringRowCell(-1, Globals.WellCoord(Det.Row, Det.Col), CENTER_STYLE);
					NumberRowCell(-1, Det.Row + 1, CENTER_STYLE);
					NumberRowCell(-1, Det.Col + 1, CENTER_STYLE);
					if ( Globals.VolumeOut ) {
						foreach ( int FluidID in Globals.PlateFluidIDs ) {
							NumberRowCell(-1, Det.FluidVol.GetValue(FluidID), CENTER_STYLE);
						}
					}
					if ( Globals.ConcentrationOut ) {
						foreach ( int FluidID in Globals.PlateFluidIDs ) {
							// Fluids without a concentration still get an empty cell, so later
							// columns stay aligned with the headers.
							if ( Globals.HasConc(FluidID) ) {
								NumberRowCell(-1, Det.FluidConc.GetValue(FluidID), CENTER_STYLE);
							}
							else {
								StringRowCell(-1, "", -1);
							}
						}
					}
					// Numeric results are written as number cells; any other result is written as
					// its text.
					if ( Det.Result is double ) {
						NumberRowCell(-1, Det.Result, CENTER_STYLE);
					}
					else {
						StringRowCell(-1, Det.Result.ToString(), CENTER_STYLE);
					}
					RowEnd();
				}
			}
			EndSection();
		}

		private static void WriteReportBody_grid() {
			// FluidID -1 selects the Reader Data grid.
			WriteAGrid(-1, false, true); // Reader Data always appears.
			foreach ( int FluidID in Globals.PlateFluidIDs ) {
				if ( Globals.VolumeOut ) {
					WriteAGrid(FluidID, true);
				}
				if ( Globals.ConcentrationOut ) {
					WriteAGrid(FluidID, false);
				}
			}
		}

		/// <summary>
		/// Writes one section laid out like the plate: a title row, a blank line, a row of column
		/// numbers, then one row per plate row headed by its letter. FluidID -1 writes reader
		/// results; otherwise WriteVolume chooses between the fluid's volume and its concentration.
		/// </summary>
		private static void WriteAGrid(int FluidID, bool WriteVolume = false, bool SuppressAllSpace = false) {
			bool HavePre = (Globals.Randomized && Globals.DeRandomize);

			Fluid F;
			if ( FluidID >= 0 ) {
				F = Globals.Fluids[FluidID];
				BeginSection((WriteVolume ? "Volume" : "Conc.") + " - " + F.Name, false, -1, false, false, SuppressAllSpace);
				ColumnDefsBegin();

                // PlateCols + 1 columns: one for the row letters plus one per plate column.
                for ( int i = 0; i <= Globals.PlateCols; ++i ) {
					ColumnDef(70);
				}
				ColumnDefsEnd();
				RowBegin();
				int HeaderStyle = WriteVolume ? VOL_BOLD_LEFT_HEADER : CONC_BOLD_LEFT_HEADER;
				StringRowCell(-1, WriteVolume ? "Volume" : "Conc.", HeaderStyle);
				StringRowCell(-1, F.Name, HeaderStyle);
				StringRowCell(-1, WriteVolume ? F.VolWellUnits : F.ConcWellUnits, HeaderStyle);
			}
			else {
				F = null;
				BeginSection("Reader Data", false, -1, false, false, SuppressAllSpace);
				ColumnDefsBegin();
				for ( int i = 0; i <= Globals.PlateCols; ++i ) {
					ColumnDef(70);
				}
				ColumnDefsEnd();
				RowBegin();
				int HeaderStyle = RESULT_BOLD_LEFT_HEADER;
				StringRowCell(-1, "Reader Data", HeaderStyle);
				StringRowCell(-1, HavePre ? "NonRandom Locations" : "AsDispensed Locations", HeaderStyle);
			}
			RowEnd();
			BlankLine();

			RowBegin();
			StringRowCell(-1, "", BOLD_CENTER_HEADER);
			for ( int c = 0; c < Globals.PlateCols; ++c ) {
				NumberRowCell(-1, c + 1, BOLD_CENTER_HEADER);
			}
			RowEnd();

			// Cursor into the sorted PlateDetail; it advances only when the current entry's
			// coordinates match the well being written, so wells without a record come out blank.
			// For example, with records for A1 and A3, A1 consumes index 0, A2 sees the A3 record
			// and stays blank, and A3 consumes index 1.
			int PlateDetailIndex = 0;
			for ( int r = 0; r < Globals.PlateRows; ++r ) {
				RowBegin();
				StringRowCell(-1, Globals.RowLetter(r), BOLD_CENTER_HEADER);
				for ( int c = 0; c < Globals.PlateCols; ++c ) {
					object o = "";
					if ( PlateDetailIndex < Globals.PlateDetail.Count ) {
						var Det = Globals.PlateDetail[PlateDetailIndex];
						// When de-randomizing, wells are placed by their non-randomized location,
						// otherwise by their dispensed location.
						if ( (HavePre && Det.NRRow == r && Det.NRCol == c) || (!HavePre && Det.Row == r && Det.Col == c) ) {
							++PlateDetailIndex;
							// A condensed-out well still consumes its record but leaves its cell
							// empty.
							if ( (Det.Result.ToString() != "") || (!Globals.Condense) ) {
								if ( FluidID >= 0 ) {
									if ( WriteVolume ) {
										o = Det.FluidVol.GetValue(FluidID);
									}
									else {
										// For fluids without a concentration the cell keeps its
										// empty-string value.
										if ( Globals.HasConc(FluidID) ) {
											o = Det.FluidConc.GetValue(FluidID);
										}
									}
								}
								else {
									o = Det.Result;
								}
							}
						}
					}
					if ( o is double ) {
						NumberRowCell(-1, (double)o, CENTER_STYLE);
					}
					else {
						StringRowCell(-1, o.ToString(), CENTER_STYLE);
					}
				}
				RowEnd();
			}
			EndSection();
		}
		private static void BlankLine() {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.ExcelBlankLine(xwriter);
					break;
				case ReportTypes.CSV:
					CSV.BlankLine(textwriter);
					break;
				case ReportTypes.Clipboard:
					// In clipboard mode an empty Row element serves as the blank line.
					xwriter.WriteElementString("Row", null);
					break;
			}
		}
		private static void Break() {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.ExcelBreak(xwriter);
					break;
				case ReportTypes.CSV:
					CSV.Break(textwriter);
					break;
			}
		}

		private static void DefineColorsAndStyles() {
			XML.ExcelStylesBegin(xwriter);
			DefineStyle(CENTER_STYLE, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Transparent, Colors.Transparent);
			DefineStyle(RIGHT_STYLE, StyleHAlign.Right, StyleVAlign.Bottom, Colors.Transparent, Colors.Transparent);
			DefineStyle(LEFT_WRAPPED_STYLE, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Transparent, Colors.Black, false, true);
			DefineStyle(BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Black, Colors.White, true, true);
			DefineStyle(VOL_BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.MediumBlue, Colors.White, true, true);
			DefineStyle(CONC_BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.ForestGreen, Colors.White, true, true);
			DefineStyle(RESULT_BOLD_CENTER_HEADER, StyleHAlign.Center, StyleVAlign.Bottom, Colors.Gold, Colors.Black, true, true);
			DefineStyle(VOL_BOLD_LEFT_HEADER, StyleHAlign.Left, StyleVAlign.Bottom, Colors.MediumBlue, Colors.White, true, true);
			DefineStyle(CONC_BOLD_LEFT_HEADER, StyleHAlign.Left, StyleVAlign.Bottom, Colors.ForestGreen, Colors.White, true, true);
			DefineStyle(RESULT_BOLD_LEFT_HEADER, StyleHAlign.Left, StyleVAlign.Bottom, Colors.Gold, Colors.Black, true, true);
			XML.ExcelStylesEnd(xwriter);
		}
		private static void DefineStyle(int Index, StyleHAlign HAlignment, StyleVAlign VAlignment, Color Background, Color Foreground, bool Bold = false, bool Wrap = false, string Format=null) {
			XML.WriteStyle(xwriter, Index, HAlignment, VAlignment, Background, Foreground, Bold, Wrap, Format);
		}

		private static void BeginSection(string Heading, bool FreezeTopRow = false, int TabColor = -1, bool SpaceBefore = false, bool SuppressNewPage = false, bool SuppressAllSpace = false) {
			if ( Heading == null ) {
				return;
			}
			switch ( RType ) {
				case ReportTypes.Excel:
					// Excel limits worksheet names to 31 characters, so longer headings are cut.
					if ( Heading.Length > 31 ) {
						Heading = Heading.Substring(0, 31);
					}
					XML.StartExcelWorksheet(xwriter, Heading, FreezeTopRow, TabColor);
					break;
				case ReportTypes.CSV:
					CSV.BeginSection(textwriter, Heading, SuppressAllSpace);
					break;
				case ReportTypes.Clipboard:
					// Clipboard output goes into a single worksheet, so sections are separated by
					// three blank rows unless suppressed.
					if ( !SuppressAllSpace ) {
						for ( int i = 0; i < 3; ++i ) {
							BlankLine();
						}
					}
					break;
			}
		}
		private static void EndSection() {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.EndExcelWorksheet(xwriter);
					break;
				case ReportTypes.CSV:
					break;
				case ReportTypes.Clipboard:
					break;
			}
		}
		private static int RTFWidth(int XMLWidth) {
			// Scales a width by 20, e.g. 70 becomes 1400.
			return XMLWidth * 20;
		}

		private static void ColumnDefsBegin() {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.ExcelColumnDefsBegin();
					break;
				case ReportTypes.CSV:
					CSV.ColumnDefsBegin();
					break;
				case ReportTypes.Clipboard:
					break;
			}
		}
		private static void ColumnDef(int Width) {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.ExcelColumn(xwriter, Width);
					break;
				case ReportTypes.CSV:
					CSV.ColumnDef();
					break;
				case ReportTypes.Clipboard:
					break;
			}
		}
		private static void ColumnDefsEnd() {
			switch ( RType ) {
				case ReportTypes.Excel:
					break;
				case ReportTypes.CSV:
					CSV.ColumnDefsEnd();
					break;
				case ReportTypes.Clipboard:
					break;
			}
		}
		private static void RowBegin() {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.ExcelRowBegin(xwriter);
					break;
				case ReportTypes.CSV:
					CSV.RowBegin();
					break;
				case ReportTypes.Clipboard:
					// Clipboard rows are opened directly on xwriter inside the worksheet started
					// by WriteToClipboard; RowEnd closes them.
					xwriter.WriteStartElement("Row");
					break;
			}
		}
		private static void StringRowCell(int col, string data, int style = -1, bool raw = false) {
			switch ( RType ) {
				case ReportTypes.Excel:
				case ReportTypes.Clipboard:
					XML.ExcelStringCell(xwriter, col, data, style, raw);
					break;
				case ReportTypes.CSV:
					CSV.AddStringRowData(textwriter, data, col);
					break;
			}
		}
		private static void NumberRowCell(int col, object o, int style = -1) {
			// SS keeps the current-culture text for CSV, while S uses the invariant culture for
			// the XML cell, so 1.5 in a culture with a decimal comma becomes "1,5" in CSV and
			// "1.5" in XML.
			string SS = o.ToString();
			string S = "";
			if ( o is string ) {
				S = (string)o;
			}
			else if ( o is int ) {
				S = ((int)o).ToString(CultureInfo.InvariantCulture);
			}
			else if ( o is double ) {
				S = ((double)o).ToString(CultureInfo.InvariantCulture);
			}
			switch ( RType ) {
				case ReportTypes.Excel:
				case ReportTypes.Clipboard:
					XML.ExcelNumberCell(xwriter, col, S, style);
					break;
				case ReportTypes.CSV:
					CSV.AddNumberRowData(textwriter, SS, col);
					break;
			}
		}
		private static void RowEnd() {
			switch ( RType ) {
				case ReportTypes.Excel:
					XML.ExcelRowEnd(xwriter);
					break;
				case ReportTypes.CSV:
					CSV.RowEnd(textwriter);
					break;
				case ReportTypes.Clipboard:
					xwriter.WriteEndElement();
					break;
			}
		}

		private static void WriteToClipboard() {
			// Holds the spreadsheet XML for the clipboard; it is not disposed here because the
			// data object refers to it.
			var excelStream = new MemoryStream();
			xwriter = XmlWriter.Create(excelStream, XML.GetWriterSettings());
			XML.StartExcelDocument(xwriter);
			DefineColorsAndStyles();
			XML.StartExcelWorksheet(xwriter, "aldanix_merge", false, -1);
			// The first pass renders the body as CSV text into a string writer, which supplies the
			// text clipboard formats.
			using ( var sw = new StringWriter() ) {
				textwriter = sw;
				RType = ReportTypes.CSV;
				WriteReportBody();
			}
			// The second pass renders into the worksheet already open on xwriter, because the
			// Clipboard branches of the helpers write their rows and cells there.
			RType = ReportTypes.Clipboard;
			WriteReportBody(); // writes Clipboard report, as specified by RType.
			string t1 = textwriter.ToString();
			// The plain-text copy replaces the culture's list separator with tabs, e.g. with ","
			// as the separator, "A1,1,1" becomes "A1\t1\t1".
			string t2 = t1.Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, "\t");
			XML.EndExcelDocument(xwriter);
			// Flushed so the memory stream holds the whole document before it is placed on the
			// clipboard.
			xwriter.Flush();
			var DataObj = new DataObject();
			DataObj.SetData(FORMAT_XMLSPREADSHEET, excelStream);
			DataObj.SetData(DataFormats.CommaSeparatedValue, t1, false);
			DataObj.SetData(DataFormats.Text, t2, false);
			var copyThread = new Thread(thread_CopyToClipboard) {
				Name = "CopyToClipboard"
			};
			// WPF clipboard access needs a single-threaded apartment thread, so the copy runs on
			// its own STA thread.
			copyThread.SetApartmentState(ApartmentState.STA);
			copyThread.Start(DataObj);
		}
		private delegate void ThreadResultDelegate(bool Succeeded, object Info);
		private static void thread_CopyToClipboard(object o) {
			bool Succeeded = false;
			try {
				// Up to four attempts 250 ms apart, since another process may be holding the
				// clipboard; the flag stops the loop after the first success.
				for ( int i = 0; i < 4; i++ ) {
					try {
						Clipboard.SetDataObject(o, true); // copy should be persistent
						Succeeded = true;
					}
					catch { }
					if ( Succeeded ) {
						break;
					}
					Thread.Sleep(250);
				}
			}
			catch { }
			finally {
				// Reports the outcome back on the UI thread, whether or not an attempt succeeded.
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadResultDelegate(CopyToClipboardResult), Succeeded, null);
			}
		}
		/// <summary>
		/// Runs on the UI dispatcher after the copy; it releases the shared writer and warns the
		/// user only on failure.
		/// </summary>
		private static void CopyToClipboardResult(bool Succeeded, object Info) {
			try {
				xwriter.Close();
			}
			catch { }
			xwriter = null;
			if ( !Succeeded ) {
				MessageBox.Show("Trouble writing to clipboard", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
	}
}
