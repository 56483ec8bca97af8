/*
 * Copies the current plate, selected wells, the fluid list or a plate randomization to the Windows
 * clipboard, and pastes such data back into the protocol. A copy writes up to four formats at
 * once: spreadsheet XML, CSV, tab-separated text and a serialized CustomClip object that keeps raw
 * values, selection, metadata and backfill. A paste reads the CustomClip when present. Otherwise
 * it parses the clipboard text into number and string cells. AnalyzePasteBuffer then turns either
 * source into parsed fluids and per-fluid value grids held in static lists, and the Process
 * methods apply them to wells in a check pass followed by an undoable apply pass. Clipboard calls
 * run on short STA threads with retries, and results are handed back to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.XPath;
using log4net;

namespace Bridelor
{
    /// <summary>
    /// All paste state sits in the static fields below and is rebuilt at the start of each paste,
    /// so only one copy or paste can be in progress at a time.
    /// </summary>
    public static class CopyPaste
    {
        /// <summary>
        /// One entry per incoming fluid. Index i lines up with ParsedData[i]: both are filled
        /// together in FindPlateSizeAndParse, and the single-fluid well paste adds its fluid at
        /// index 0 to match the one grid built for text data.
        /// </summary>
        private static List<RawFluid> ParsedFluids = new List<RawFluid>();
        /// <summary>
        /// Row-by-column value grids, one per parsed fluid. A null cell means no value was given;
        /// PasteWell treats it as zero and writes nothing for that fluid.
        /// </summary>
        private static List<Double?[,]> ParsedData = new List<Double?[,]>();
        /// <summary>
        /// Junk-well flags per fluid, filled only from a CustomClip. PasteWell applies every grid
        /// in turn, so for each well the last grid's flag is the one kept.
        /// </summary>
        private static List<Boolean?[,]> ParsedUserDefinedJunkWell = new List<Boolean?[,]>();
        /// <summary>
        /// For each incoming [row, col], the indexes into InBackfill of the backfill groups that
        /// position belonged to. It is null when no backfill is being pasted, and PastingBackfill
        /// keys off that.
        /// </summary>
        private static List<Int32>[,] ParsedBackfillIdxLists = null;
        private static ILog logger = LogManager.GetLogger("Debug");

        /// <summary>
        /// Used both for the kind of paste the caller asks for and for the kind of data
        /// AnalyzePasteBuffer finds. Error aborts a paste after a message has been shown.
        /// FluidsReplace_PASTE is only ever requested; analysis reports it as Fluids.
        /// </summary>
        public enum ClipTypes { Undefined, Fluids, FluidsReplace_PASTE, PlateOrWellFluids, Plate, WellFluid, WellMultiFluid, Randomization, Error }
        /// <summary>
        /// Name of the clipboard format that carries the serialized CustomClip. Only copies made by
        /// this class write it, and pastes look for it before falling back to text.
        /// </summary>
        private const String FORMAT_CUSTOM = "ALDANIX.CustomClip.2";
        private const String FORMAT_XMLSPREADSHEET = "XML Spreadsheet";

        private const String PASTE_ERRFAMILY = "ClipPaste";

        /// <summary>
        /// Style IDs declared in the spreadsheet style block and then referenced by header cells.
        /// The IDs passed to WriteStyle and to the cell writers must match.
        /// </summary>
        private const int PASTE_HEADER_STYLE_CENTER = 10;
        private const int PASTE_HEADER_STYLE_FLUID = 11;

        /// <summary>
        /// Separators for the plain-text output. Before the CSV version is stored, tab is replaced
        /// by Globals.ListSeparator.
        /// </summary>
        private static String tab = "\t";
        private static String nl = Environment.NewLine;

        /// <summary>
        /// Kept static because the clipboard thread finishes after CopyToClipboard has returned.
        /// CopyToClipboardResult closes the writer and clears this field on the UI thread.
        /// </summary>
        private static XmlWriter ClipOutXmlWriter = null;

        /// <summary>
        /// The CustomClip read from the clipboard, or null when the paste uses text. InUseCustom
        /// records which source the current paste is using.
        /// </summary>
        private static CustomClip InCustom;
        private static Boolean InUseCustom;
        /// <summary>
        /// InCells holds parsed numbers or trimmed strings. InCellsAsStrings holds the same
        /// positions as raw trimmed text, which is needed for names and unit columns that look
        /// numeric.
        /// </summary>
        private static List<Cell> InCells;
        private static List<Cell> InCellsAsStrings;
        /// <summary>
        /// Size of the raw text grid: the rows and the widest row's columns, possibly widened by
        /// the spreadsheet XML column count.
        /// </summary>
        private static Int32 InRawRows;
        private static Int32 InRawCols;
        /// <summary>
        /// Size of the incoming well-value grid, meaning the copied plate or selection area. It is
        /// set from CustomClip dimensions or from the first parsed grid, and is 0 when unknown.
        /// </summary>
        private static Int32 InDataRows;
        private static Int32 InDataCols;

        #region Clipboard Copy
        /// <summary>
        /// Returns true when the copy is refused or cannot proceed, so callers such as
        /// PromptAndCutWellFluid stop. It returns false once data has been handed to the clipboard
        /// thread or the empty-copy notice has been shown; clipboard write failures are reported
        /// later on the UI thread.
        /// </summary>
        public static Boolean CopyToClipboard(ClipTypes Type, Boolean IsCut = false, Int32 PlateIdx = -1)
        {
            switch (Type)
            {
                case ClipTypes.Fluids: break;
                case ClipTypes.Randomization: break;
                default:
                    // Randomized data cannot be copied as well values: a whole-plate copy while
                    // viewing the randomized layout, or any randomized selection, is refused.
                    if ((Type == ClipTypes.Plate && VisualMultiPlate.CurrentVPlate.ThePlate.IsRandomized && Randomize.ViewingRandomized) || Select.SelectionIsRandomized)
                    {
                        Message.ShowFamilyError("Randomized", Errors.RandCopyCut);
                        return true;
                    }    
                    // With no selection, the whole plate is copied. With a selection, every
                    // non-plate type becomes WellFluid, so the later switch only sees Plate,
                    // WellFluid, Fluids or Randomization.
                    if (Select.NoSelection)
                        Type = ClipTypes.Plate;

                    if (Type != ClipTypes.Plate)
                    {
                        // Well grids are built per plate, so a selection spanning several plates
                        // is rejected before anything is written.
                        if (Select.SelectedPlates.Count > 1)
                        {
                            Message.ShowError(Errors.ClipCopyMulti, null);
                            return true;
                        }

                        Type = ClipTypes.WellFluid;
                    }
                    break;
            }

            // The spreadsheet XML header, styles and worksheet are opened before the type-specific
            // writers run, so those writers only append rows. A Randomization copy appends nothing
            // and still closes the document below.
            var ms = new MemoryStream();
            ClipOutXmlWriter = XmlWriter.Create(ms, XML.GetWriterSettings());
            XML.StartExcelDocument(ClipOutXmlWriter);
            XML.ExcelStylesBegin(ClipOutXmlWriter);
            // The two header styles: a centred one for column numbers, row letters and the unit
            // name, and a left-aligned one for the fluid-list header row.
            XML.WriteStyle(ClipOutXmlWriter, PASTE_HEADER_STYLE_CENTER, Reports.StyleHAlign.Center, Reports.StyleVAlign.Bottom, Colors.LightGray, Colors.Transparent, false, false);
            XML.WriteStyle(ClipOutXmlWriter, PASTE_HEADER_STYLE_FLUID, Reports.StyleHAlign.Left, Reports.StyleVAlign.Bottom, Colors.LightGray, Colors.Transparent, false, true);
            XML.ExcelStylesEnd(ClipOutXmlWriter);
            XML.StartExcelWorksheet(ClipOutXmlWriter, "aldanix", 0, -1);

            var TextString = new System.Text.StringBuilder();
            var CustomData = new CustomClip();

            switch (Type)
            {
                case ClipTypes.Plate:
                case ClipTypes.WellFluid:    
                    CopyWellsToClipboard(ClipOutXmlWriter, TextString, CustomData, Type == ClipTypes.Plate);
                    Event.LogGxP("PROTOCOL", "COPY", Type == ClipTypes.Plate ? "PLATE" : "WELL FLUID", "User has copied plate/well fluid data to clipboard");
                    break;
                case ClipTypes.Fluids:
                    CopyFluidsToClipboard(ClipOutXmlWriter, TextString, CustomData);
                    Event.LogGxP("PROTOCOL", "COPY", "FLUID", "User has copied fluids to clipboard");
                    break;
                case ClipTypes.Randomization:
                    CopyRandomizationToClipboard(CustomData, PlateIdx);
                    Event.LogGxP("PROTOCOL", "COPY", "RANDOMIZATION", "User has copied randomized plate data to clipboard");
                    break;
                default:
                    logger.Warn("Unexpected copy to clipboard type: " + Type);
                    return true;
            }

            // These identifiers let a paste recognise its source. Metadata is pasted only when
            // ProtocolGUID matches the current protocol, CreateBackfillGroups recreates groups
            // only when it differs, and the fresh ClipGUID is passed to the paste-values window.
            CustomData.Type = Type;
            CustomData.ProtocolGUID = Globals.CurrentProtocol.GUID;
            CustomData.PlateGUID = VisualMultiPlate.CurrentVPlate.ThePlate.GUID;
            CustomData.ClipGUID = Guid.NewGuid();

            // Runs for every copy type. Only a Plate copy checks the plate for backfill; all other
            // types check the current selection instead.
            CopyBackfillToClipboard(CustomData, Type == ClipTypes.Plate);

            // The CSV version uses the locale's list separator in place of tabs, so a spreadsheet
            // opening it splits columns the same way as the tab text.
            String CSVString = TextString.ToString().Replace(tab, Globals.ListSeparator);            

            XML.EndExcelDocument(ClipOutXmlWriter);
            ClipOutXmlWriter.Flush();

            // Something goes to the clipboard only if at least one fluid was written, backfill was
            // collected, or this is a randomization. For example, copying a selection of empty
            // wells with no backfill only shows the CopyEmpty notice.
            if (CustomData.RawFluids.Count > 0 || CustomData.Backfill != null || Type == ClipTypes.Randomization)
            {
                var data = new DataObject();
                // A randomization map is not tabular, so only the custom format is offered for it.
                if (Type != ClipTypes.Randomization)
                {
                    data.SetData(FORMAT_XMLSPREADSHEET, ms);
                    data.SetData(DataFormats.CommaSeparatedValue, CSVString.ToString(), false);                    
                    data.SetData(DataFormats.Text, TextString.ToString(), false);
                }
                data.SetData(FORMAT_CUSTOM, CustomData);

                // Using a thread and STA so clipboard contents persist on application exit
                var thread = new System.Threading.Thread(CopyToClipboard_thread) { Name = "CopyToClipboard", IsBackground = true };
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                // The DataObject is passed as the thread's start parameter and reaches
                // CopyToClipboard_thread as its object argument.
                thread.Start(data);
            }
            else
                Message.ShowNotificationTransient(Notifications.CopyEmpty);

            return false;
        }

        private delegate void ThreadResultDelegate(Boolean Succeeded, object Info);
        /// <summary>
        /// Tries SetDataObject up to NUM_TRIES times, 250 ms apart, because the clipboard can be
        /// briefly held open by another process. The copy flag asks Windows to keep the data after
        /// the application exits. The finally block always posts the outcome back to the UI
        /// dispatcher, so the writer is closed even when an unexpected exception escapes.
        /// </summary>
        private static void CopyToClipboard_thread(object o)
        {
            Boolean Success = false;

            try
            {
                // Sleep also runs after the last failed try, so a full failure takes about four
                // 250 ms pauses (one second) plus the attempts themselves.
                const int NUM_TRIES = 4;
                for (int t = 0; t < NUM_TRIES; t++)
                {
                    try
                    {
                        Clipboard.SetDataObject(o, true);
                        Success = true;
                    } catch { }

                    if (Success) break;

                    System.Threading.Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception copying to clipboard:\n" + Utils.ExceptionString(ex));
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadResultDelegate(CopyToClipboardResult), Success, null);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the copy thread finishes. It closes the shared writer,
        /// swallowing any close error, and shows an error only when every clipboard attempt failed.
        /// </summary>
        private static void CopyToClipboardResult(Boolean Succeeded, object Info)
        {
            try { ClipOutXmlWriter.Close(); } catch { }
            ClipOutXmlWriter = null;

            if (!Succeeded)
            {
                logger.Error("CopyToClipboard");
                Message.ShowError(Errors.CopyToClipboard);
            }
        }

        /// <summary>
        /// Writes one block per protocol fluid that appears in at least one considered well: a
        /// fluid line, a header row of the unit name and column numbers 1..Cols, one row per plate
        /// row, then a blank row. Grids always have full plate dimensions; with a selection,
        /// unselected wells are written as blank cells and left null in the custom arrays.
        /// </summary>
        private static void CopyWellsToClipboard(XmlWriter xwriter, System.Text.StringBuilder textstring, CustomClip custom, Boolean PlateCopy)
        {
            var plate = VisualMultiPlate.CurrentVPlate.ThePlate;
            custom.Rows = plate.Rows;
            custom.Cols = plate.Cols;

            Boolean[,] selected = null;
            if (!PlateCopy)
            {
                // Built against the current plate, so selected wells on other plates (already
                // excluded above) and wells outside the plate bounds are never marked.
                selected = BuildSelectedWellsArray(Select.SelectedWells);

                if (Select.SelectedWells.Count() > 0)
                    custom.Selection = Select.SelectedWells;
            }

            // Metadata is sized to the whole plate. Only considered wells that have at least one
            // ID get an entry, and the rest stay null.
            custom.Meta = new List<Int32>[plate.Rows, plate.Cols];
            for (int r = 0; r < plate.Rows; r++)
            {
                for (int c = 0; c < plate.Cols; c++)
                {
                    if (selected != null && !selected[r, c]) continue;

                    Well w = plate.Wells[r, c];
                    if (w.MetaDataIDs != null && w.MetaDataIDs.Count > 0)
                        custom.Meta[r, c] = w.MetaDataIDs;
                }
            }

            // Fluids used by no considered well are skipped, so RawFluids, VolValues, ConcValues
            // and UDJWValues hold only the used fluids, in protocol order and at matching indexes.
            foreach (var fluid in Globals.CurrentProtocol.Fluids)
            {
                Boolean FluidIsUsed = false;
                for (int r = 0; r < plate.Rows; r++)
                {
                    for (int c = 0; c < plate.Cols; c++)
                    {
                        if (selected != null && !selected[r, c]) continue;
                        if (plate.Wells[r, c].HasFluid(fluid.ID)) { FluidIsUsed = true; break; }
                    }
                    if (FluidIsUsed) break;
                }
                if (!FluidIsUsed) continue;

                XML.ExcelFluidLine(xwriter, fluid);
                TextFluidLine(textstring, fluid);
                custom.RawFluids.Add(RawFluid.FromFluid(fluid));

                // add column headers
                xwriter.WriteStartElement("Row");
                XML.ExcelStringCell(xwriter, -1, Units.CurrentDispenseUnit(fluid).Name, PASTE_HEADER_STYLE_CENTER);
                for (int c = 1; c <= plate.Cols; c++)
                {
                    XML.ExcelNumberCell(xwriter, -1, c.ToString(System.Globalization.CultureInfo.InvariantCulture), PASTE_HEADER_STYLE_CENTER);
                    textstring.Append(tab + c.ToString());
                }
                xwriter.WriteEndElement();
                textstring.Append(nl);

                // Both volume and concentration are kept so a paste can pick one per fluid:
                // FindPlateSizeAndParse uses VolValues when the fluid is by volume and ConcValues
                // otherwise.
                var vals = new Double?[plate.Rows, plate.Cols];
                var concs = new Double?[plate.Rows, plate.Cols];
                var udjws = new Boolean?[plate.Rows, plate.Cols];

                for (int r = 0; r < plate.Rows; r++)
                {
                    xwriter.WriteStartElement("Row");
                    XML.ExcelStringCell(xwriter, -1, Utils.RowLetters(r), PASTE_HEADER_STYLE_CENTER);
                    textstring.Append(Utils.RowLetters(r));
                    for (int c = 0; c < plate.Cols; c++)
                    {
                        Well w = plate.Wells[r, c];

                        if (selected == null || selected[r, c])
                        {
                            FluidData fd;
                            // The text and XML cells show the well's value for the current mode,
                            // converted to current display units. The custom arrays keep the
                            // stored Volume and ConcentrationOrCount, which is why PasteWell
                            // converts units only for text data.
                            if (w.TryGetFluidData(fluid.ID, out fd))
                            {
                                vals[r, c] = fd.Volume;
                                concs[r, c] = fd.ConcentrationOrCount;

                                Double val = Utils.Value2CurrentUnits(w.GetValueForMode(fluid), fluid);
                                // The XML cell is rounded to 13 significant places and written
                                // with invariant culture. The tab text uses the unrounded value in
                                // the current culture.
                                XML.ExcelNumberCell(xwriter, -1, Utils.Round(val, 13).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                textstring.Append(tab + val.ToString());

                                continue;
                            }
                        }

                        // Reached only when the well has no data for this fluid. A junk well is
                        // then marked in every fluid block, while a junk well that also holds the
                        // fluid shows its value and gets no junk flag in that block.
                        if (selected == null || selected[r, c])
                        {
                            if (w.JunkWell)
                            {
                                udjws[r, c] = true;
                                XML.ExcelStringCell(xwriter, -1, "Junk well");
                                textstring.Append(tab + "Junk well");

                                continue;
                            }
                        }

                        // Empty wells and unselected wells still produce a cell, so every data row
                        // keeps one entry per plate column and the column positions line up with
                        // the header.
                        XML.ExcelStringCell(xwriter, -1, "");
                        textstring.Append(tab);
                    }
                    xwriter.WriteEndElement();
                    textstring.Append(nl);
                }

                // Add a blank row between fluids 
                xwriter.WriteStartElement("Row");
                xwriter.WriteEndElement();
                textstring.Append(nl);

                custom.VolValues.Add(vals);
                custom.ConcValues.Add(concs);
                custom.UDJWValues.Add(udjws);
            }
        }

        /// <summary>
        /// Writes a localized header row and then one line per protocol fluid, whether or not any
        /// well uses it. The nine header keys follow the same column order as TextFluidLine and as
        /// the text columns 0–8 read by ParseFluid.
        /// </summary>
        private static void CopyFluidsToClipboard(XmlWriter xwriter, System.Text.StringBuilder textstring, CustomClip custom)
        {
            List<String> Headers = new List<string>()
            {
                "S.Report.FluidName", "S.Report.FluidStockConc_abbr", "S.Report.FluidStockConcUnits_abbr", "S.Report.FluidClass",
                "S.Report.FluidPlate", "S.Report.FluidWell", "S.Report.FluidNoDisp", "S.Report.FluidByVol", "S.Report.FluidSmallMolecule"
            };

            // add column headers
            xwriter.WriteStartElement("Row");

            for (int c = 0; c < Headers.Count; c++)
            {
                String txt = UILocalization.GetString(Headers[c], false);
                XML.ExcelStringCell(xwriter, -1, txt, PASTE_HEADER_STYLE_FLUID);

                if (c > 0)
                    textstring.Append(tab);
                textstring.Append(txt);
            }

            xwriter.WriteEndElement();
            textstring.Append(nl);

            foreach (var fluid in Globals.CurrentProtocol.Fluids)
            {
                XML.ExcelFluidLine(xwriter, fluid);
                TextFluidLine(textstring, fluid);
                custom.RawFluids.Add(RawFluid.FromFluid(fluid));
            }
        }

        /// <summary>
        /// Records, for each location, the row (X) and column (Y) of the well randomized into it.
        /// ProcessRandomizationPaste reads the Point back in the same X=row, Y=col order. PlateIdx
        /// must be a valid index into Globals.CurrentPlates.
        /// </summary>
        private static void CopyRandomizationToClipboard(CustomClip custom, Int32 PlateIdx)
        {
            var plate = Globals.CurrentPlates[PlateIdx];
            custom.Rows = plate.Rows;
            custom.Cols = plate.Cols;

            custom.RandomMap = new Point?[plate.Rows, plate.Cols];

            for (int r = 0; r < plate.Rows && r < plate.Rows; r++)
            {
                for (int c = 0; c < plate.Cols && c < plate.Cols; c++)
                {
                    Well w = plate.Wells[r, c].RandomizedWellAtThisLocation;
                    if (w != null)
                        custom.RandomMap[r, c] = new Point(w.Row, w.Col);
                }
            }
        }

        /// <summary>
        /// Produces the nine tab-separated fields that match the fluid header. Stock concentration
        /// is converted out of default units into the fluid's own unit and rounded to 13 places.
        /// Each flag column holds a localized word or stays empty; ParseFluid treats any non-empty
        /// flag cell as true, so the word itself is never read back.
        /// </summary>
        private static void TextFluidLine(System.Text.StringBuilder textstring, Fluid f)
        {
            textstring.Append(f.Name + tab + Utils.Round(Units.FromDefaultUnits(f.StockConcentration, f.StockConcentrationUnit), 13).ToString() + tab + f.StockConcentrationUnit.Name);
            textstring.Append(tab + f.ClassAbbr);
            textstring.Append(tab + f.SourcePlate + tab + f.SourceWell);
            textstring.Append(tab + (f.NoDispense ? UILocalization.GetString("S.Fluids.NoDispense", false) : ""));
            textstring.Append(tab + (f.GetByVol() ? UILocalization.GetString("S.Fluids.ByVolume", false) : ""));
            textstring.Append(tab + (f.SmallMolecule ? UILocalization.GetString("S.Fluids.SmallMolecule", false) : ""));
            textstring.Append(nl);
        }

        /// <summary>
        /// Skips work when the plate (for a plate copy) or the selection has no backfill, so
        /// Backfill stays null and the emptiness test in CopyToClipboard still works. Otherwise it
        /// resets the groups' temporary lists, has SaveBackfill append well positions to them, and
        /// stores only the groups that received at least one well.
        /// </summary>
        private static void CopyBackfillToClipboard(CustomClip custom, Boolean PlateCopy)
        {
            if (PlateCopy && !VisualMultiPlate.CurrentVPlate.ThePlate.HasBackfill)
                return;
            else if (!PlateCopy && !Select.SelectedHasBackfill)
                return;

            custom.Backfill = new List<BackfillGroup>();
            Backfill.ClearTempBackfillGroupLists();

            if (PlateCopy)
            {
                var plate = VisualMultiPlate.CurrentVPlate.ThePlate;
                for (int r = 0; r < plate.Rows; r++)
                    for (int c = 0; c < plate.Cols; c++)
                        SaveBackfill(plate.Idx, r, c, plate.Wells[r, c]);
            }
            else
            {
                // Selected wells carry their own plate index and viewed well, so each position is
                // recorded against the plate it came from.
                foreach (var sw in Select.SelectedWells)
                    SaveBackfill(sw.PlateIdx, sw.Row, sw.Col, sw.TheVisualWell.ViewedWell);
            }

            foreach (var kvpair in Globals.CurrentProtocol.BackfillGroups)
            {
                var group = kvpair.Value;
                if (group.ParsedOrClippedWells.Count > 0)
                    custom.Backfill.Add(group);
            }
        }

        /// <summary>
        /// Packs plate, row and column with MakePRC and appends the result to every backfill group
        /// the well belongs to. Negative IDs are skipped. On paste, CreateBackfillIdxArray unpacks
        /// only the row and column, so the plate part does not place the well.
        /// </summary>
        private static void SaveBackfill(Int32 p, Int32 r, Int32 c, Well w)
        {
            var ids = w.GetSortedBackfillIDs();
            foreach (int id in ids)
            {
                if (id < 0) continue; // sanity

                BackfillGroup bg = Globals.CurrentProtocol.BackfillGroups[id];
                bg.ParsedOrClippedWells.Add(Utils.MakePRC(p, r, c));
            }
        }
        #endregion
        #region Clipboard Paste
        /// <summary>
        /// For well-type clips, takes InDataRows and InDataCols from the CustomClip. If the
        /// metadata or any volume or concentration grid does not match those dimensions, it resets
        /// them to 0,0. Randomization and Undefined clips leave the values reset by
        /// InitializeAndCheckForClipboardData, and fluid-list clips keep the custom dimensions
        /// without further checks. For example, Rows 8 and Cols 12 with every grid 8×12 keeps 8,12,
        /// while a single 16×24 grid gives 0,0.
        /// </summary>
        private static void ValidataCustomDataAndGetRC()
        {
            if (InCustom.Type == ClipTypes.Undefined)
                return;

            if (InCustom.Type == ClipTypes.Randomization)
                return;

            InDataRows = InCustom.Rows;
            InDataCols = InCustom.Cols;

            if (InCustom.RawFluids.Count < 1)
                return;

            if (InCustom.Type == ClipTypes.Fluids || InCustom.Type == ClipTypes.FluidsReplace_PASTE)
                return;

            if (InCustom.RawFluids.Count != InCustom.VolValues.Count ||
                InCustom.RawFluids.Count != InCustom.ConcValues.Count)
                return;

            // check meta data array and size of numbers arrays
            if (InCustom.Meta.GetUpperBound(0) != InDataRows - 1 || InCustom.Meta.GetUpperBound(1) != InDataCols - 1)
                { InDataRows = InDataCols = 0; return; }

            for (int i = 0; i < InCustom.VolValues.Count; i++)
            {
                if (InCustom.VolValues[i].GetUpperBound(0) != InDataRows - 1 || InCustom.VolValues[i].GetUpperBound(1) != InDataCols - 1 ||
                    InCustom.ConcValues[i].GetUpperBound(0) != InDataRows - 1 || InCustom.ConcValues[i].GetUpperBound(1) != InDataCols - 1)
                { InDataRows = InDataCols = 0; return; }
            }
        }

        // Private methods
        private static List<SelectedWell> InSelection { get { return InUseCustom ? InCustom.Selection : null; } }
        /// <summary>
        /// Non-null only for a CustomClip that actually carries backfill groups. Text pastes never
        /// carry backfill.
        /// </summary>
        private static List<BackfillGroup> InBackfill { get { return InUseCustom && (InCustom.Backfill != null && InCustom.Backfill.Count > 0) ? InCustom.Backfill : null; } }
        /// <summary>
        /// Metadata IDs are used only when the clip came from the current protocol, because they
        /// are matched by ID against that protocol.
        /// </summary>
        private static List<Int32>[,] InMeta { get { return InUseCustom && InCustom.Meta != null && InCustom.ProtocolGUID == Globals.CurrentProtocol.GUID ? InCustom.Meta : null; } }
        /// <summary>
        /// For custom data, this tells whether the source selection had more than one well. For
        /// text, it tells whether the raw grid is larger than one cell. When true, the paste-values
        /// window is offered the rows/columns choice.
        /// </summary>
        private static Boolean InIsMultipleWells { get { return InUseCustom ? InCustom.Selection.Count > 1 : (InRawCols > 1 || InRawRows > 1); } }
        /// <summary>
        /// True only when a custom paste has built a backfill index grid that was not discarded by
        /// the user's backfill choice.
        /// </summary>
        private static Boolean PastingBackfill { get { return InUseCustom && ParsedBackfillIdxLists != null; } }
        
        // Multi-threaded paste
        private delegate void ThreadResultDelegatePaste(Boolean Succeeded, Boolean IsEmpty, ClipTypes DsiredPasteType, Boolean IsPasteSPecial);
        /// <summary>
        /// For well-type pastes, the multi-plate check runs here on the UI thread before any
        /// clipboard work. The STA thread only checks that the clipboard has something. Reading and
        /// applying the data happen back on the UI thread in PasteFromClipboardResult. The request
        /// travels to the thread as a tuple.
        /// </summary>
        public static void PasteFromClipboard_Threaded(ClipTypes DesiredPasteType, Boolean IsPasteSpecial = false)
        {
            logger.Debug("PasteFromClipboard_Threaded(" + DesiredPasteType + ", " + IsPasteSpecial);

            if (DesiredPasteType != ClipTypes.Fluids && DesiredPasteType != ClipTypes.FluidsReplace_PASTE && DesiredPasteType != ClipTypes.Randomization)
            {
                Select.UpdateSelectionInfo(false);
                if (Select.SelectedPlates.Count > 1)
                {
                    Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipPasteMulti);
                    return;
                }
            }

            // Using a thread and STA for clipboard access
            var thread = new System.Threading.Thread(PasteFromClipboard_thread) { Name = "PasteFromClipboard", IsBackground = true };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start((DesiredPasteType, IsPasteSpecial));
        }
        /// <summary>
        /// Retries the clipboard check as the copy thread does. EmptyClip starts true, so if every
        /// attempt throws it is still true, and the result handler treats the outcome as an empty
        /// clipboard.
        /// </summary>
        private static void PasteFromClipboard_thread(Object data)
        {
            var o = ((ClipTypes ct, Boolean ips))data;

            Boolean Success = false;
            Boolean EmptyClip = true;

            logger.Debug("PasteFromClipboard_thread(" + o.ct + ", " + o.ips);

            try
            {
                const int NUM_TRIES = 4;
                for (int t = 0; t < NUM_TRIES; t++)
                {
                    try
                    {
                        logger.Debug("   InitializeAndCheckForClipboardData try " + t + "...");
                        EmptyClip = InitializeAndCheckForClipboardData();
                        logger.Debug("   Success!  is_empty = " + EmptyClip);
                        Success = true;
                    }
                    catch (Exception ex) {
                        logger.Debug("   Exception!  " + ex.Message);
                        logger.Warn(ex.ToString());
                    }

                    if (Success) break;

                    logger.Debug("   Sleep 250ms...");
                    System.Threading.Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception pasting from clipboard:\n" + Utils.ExceptionString(ex));
            }
            finally
            {
                logger.Debug("Calling PasteFromClipboardResult(succeeded=" + Success + ", is_empty=" + EmptyClip + ", DesiredPastetype=" + o.ct + ", IsPasteSpecial=" + o.ips);
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadResultDelegatePaste(PasteFromClipboardResult), Success, EmptyClip, o.ct, o.ips);
            }
        }
        /// <summary>
        /// Runs on the UI thread. It first reads a CustomClip if one is present, validates it and
        /// checks that its type fits the request; otherwise it parses the clipboard text. Then it
        /// analyses the data, validates derived fluids, asks before existing fluids are changed,
        /// and dispatches on the detected type.
        /// </summary>
        private static void PasteFromClipboardResult(Boolean Succeeded, Boolean IsEmpty, ClipTypes DesiredPasteType, Boolean IsPasteSpecial)
        {
            if (IsEmpty)
            {
                logger.Info("Clipboard is empty when pasting");
                return;
            }
            else if (!Succeeded)
            {
                logger.Error("PasteFromClipboard error");
                Message.ShowError(Errors.PasteFromClipboard);
            }
            
            // Reset on every paste because these are static and would otherwise keep the previous
            // paste's source.
            InUseCustom = false;
            InCustom = Clipboard.GetData(FORMAT_CUSTOM) as CustomClip;
            if (InCustom != null)
            {
                // adjust InDataRows and InDataCols and do some validation
                ValidataCustomDataAndGetRC();

                InUseCustom = true;

                // A custom clip whose type does not fit the request is rejected. Plate and
                // WellFluid clips are accepted for any of the well-type requests, and requests not
                // listed here pass unchecked.
                switch (DesiredPasteType)
                {
                    case ClipTypes.Fluids: case ClipTypes.FluidsReplace_PASTE:
                        if (InCustom.Type != ClipTypes.Fluids)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipNotFluids);
                            return;
                        }
                        break;
                    case ClipTypes.PlateOrWellFluids: case ClipTypes.Plate: case ClipTypes.WellFluid:
                        if (InCustom.Type != ClipTypes.Plate && InCustom.Type != ClipTypes.WellFluid)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipNotWellFluids);
                            return;
                        }
                        break;
                    case ClipTypes.Randomization:
                        if (InCustom.Type != ClipTypes.Randomization)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipNotRandomization);
                            return;
                        }
                        break;
                }
            }

            // InCells was emptied by InitializeAndCheckForClipboardData, so with custom data it
            // stays empty and InUseCustom alone lets processing continue.
            if (!InUseCustom)
                ParseClipboardTable();

            if (InCells.Count > 0 || InUseCustom)
            {
                ClipTypes ActualDataType = AnalyzePasteBuffer(DesiredPasteType);
                if (ActualDataType == ClipTypes.Error)
                    return;

                // CheckDerivedFluids has already shown its message when it returns true.
                if (CheckDerivedFluids()) return;

                // The user is asked only when some parsed fluid differs from the existing fluid it
                // matched.
                if (ChangesExistingFluids() && Message.Show("S.Clip.PasteWarning", "S.Clip.FluidsChange", Message.ButtonSet.ContinueCancel) != Results.Continue)
                    return;    

                switch (ActualDataType)
                {
                    case ClipTypes.FluidsReplace_PASTE: case ClipTypes.Fluids:
                        ProcessFluidsPaste(DesiredPasteType);
                        break;
                    case ClipTypes.Plate: case ClipTypes.PlateOrWellFluids:
                        ProcessPlatePaste(IsPasteSpecial);
                        break;
                    case ClipTypes.WellFluid: case ClipTypes.WellMultiFluid:
                        // The current well is the paste anchor when nothing is selected. With a
                        // selection, ProcessWellFluidPaste recomputes the anchor from the
                        // selection's top-left corner.
                        int WellSelRow = VisualMultiPlate.CurrentVPlate.CurrentWellRow;
                        int WellSelCol = VisualMultiPlate.CurrentVPlate.CurrentWellCol;
                        if (Select.NoSelection && (WellSelRow < 0 || WellSelCol < 0))
                        {
                            Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipPasteLoc);
                            return;
                        }
                        ProcessWellFluidPaste(WellSelRow, WellSelCol, IsPasteSpecial, InUseCustom ? InCustom.ClipGUID : Globals.NullGUID);
                        break;
                    case ClipTypes.Randomization:
                        ProcessRandomizationPaste();
                        break;
                }
            }
        }

        // synchronous version of paste for automation
        public static void PasteFromClipboard(ClipTypes DesiredPasteType, Boolean IsPasteSpecial = false)
        {
            // Same sequence as the threaded paste but on the calling thread, with no retry around
            // the clipboard check. WPF clipboard calls require the caller to be on an STA thread.
            if (DesiredPasteType != ClipTypes.Fluids && DesiredPasteType != ClipTypes.FluidsReplace_PASTE && DesiredPasteType != ClipTypes.Randomization)
            {
                Select.UpdateSelectionInfo(false);
                if (Select.SelectedPlates.Count > 1)
                {
                    Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipPasteMulti);
                    return;
                }
            }

            // True means the clipboard has no data object or no formats, so there is nothing to
            // paste and no message is shown.
            if (InitializeAndCheckForClipboardData())
                return;

            InUseCustom = false;
            InCustom = Clipboard.GetData(FORMAT_CUSTOM) as CustomClip;
            if (InCustom != null)
            {
                // adjust InDataRows and InDataCols and do some validation
                ValidataCustomDataAndGetRC();

                InUseCustom = true;
                switch (DesiredPasteType)
                {
                    case ClipTypes.Fluids:
                    case ClipTypes.FluidsReplace_PASTE:
                        if (InCustom.Type != ClipTypes.Fluids)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipNotFluids);
                            return;
                        }
                        break;
                    case ClipTypes.PlateOrWellFluids:
                    case ClipTypes.Plate:
                    case ClipTypes.WellFluid:
                        if (InCustom.Type != ClipTypes.Plate && InCustom.Type != ClipTypes.WellFluid)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipNotWellFluids);
                            return;
                        }
                        break;
                    case ClipTypes.Randomization:
                        if (InCustom.Type != ClipTypes.Randomization)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipNotRandomization);
                            return;
                        }
                        break;
                }
            }

            if (!InUseCustom)
                ParseClipboardTable();

            if (InCells.Count > 0 || InUseCustom)
            {
                ClipTypes ActualDataType = AnalyzePasteBuffer(DesiredPasteType);
                if (ActualDataType == ClipTypes.Error)
                    return;

                if (CheckDerivedFluids()) return;

                if (ChangesExistingFluids() && Message.Show("S.Clip.PasteWarning", "S.Clip.FluidsChange", Message.ButtonSet.ContinueCancel) != Results.Continue)
                    return;

                switch (ActualDataType)
                {
                    case ClipTypes.FluidsReplace_PASTE:
                    case ClipTypes.Fluids:
                        ProcessFluidsPaste(DesiredPasteType);
                        break;
                    case ClipTypes.Plate:
                    case ClipTypes.PlateOrWellFluids:
                        ProcessPlatePaste(IsPasteSpecial);
                        break;
                    case ClipTypes.WellFluid:
                    case ClipTypes.WellMultiFluid:
                        int WellSelRow = VisualMultiPlate.CurrentVPlate.CurrentWellRow;
                        int WellSelCol = VisualMultiPlate.CurrentVPlate.CurrentWellCol;
                        if (Select.NoSelection && (WellSelRow < 0 || WellSelCol < 0))
                        {
                            Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipPasteLoc);
                            return;
                        }
                        ProcessWellFluidPaste(WellSelRow, WellSelCol, IsPasteSpecial, InUseCustom ? InCustom.ClipGUID : Globals.NullGUID);
                        break;
                    case ClipTypes.Randomization:
                        ProcessRandomizationPaste();
                        break;
                }
            }
        }

        /// <summary>
        /// Needs custom data whose dimensions equal the current plate. It clears the existing
        /// randomization before rebuilding the map, so locations with a null entry end up not
        /// randomized. X and Y are read back as row and column, in the order
        /// CopyRandomizationToClipboard wrote them.
        /// </summary>
        private static void ProcessRandomizationPaste()
        {
            var plate = VisualMultiPlate.CurrentVPlate.ThePlate;

            if (!InUseCustom || InCustom.Rows != plate.Rows || InCustom.Cols != plate.Cols)
                return;

            Randomize.ClearPlateRandomization(plate);

            for (int r = 0; r < InCustom.Rows; r++)
            {
                for (int c = 0; c < InCustom.Cols; c++)
                {
                    Point? p = InCustom.RandomMap[r, c];
                    if (p != null)
                        plate.Wells[r, c].RandomizedWellAtThisLocation = plate.Wells[(int)p.Value.X, (int)p.Value.Y];
                }
            }

            Event.LogGxP("PROTOCOL", "PASTE", "RANDOMIZATION", "User has pasted plate randomization");
            VisualMultiPlate.CurrentVPlate.Redraw(true);
        }

        /// <summary>
        /// Whole-plate paste. It rejects plates with locked wells, warns on a size mismatch, and
        /// shows the paste-values window when this is paste special or the plate already has
        /// content. It then runs a check pass, asks about overwriting when adding, and runs the
        /// apply pass.
        /// </summary>
        private static void ProcessPlatePaste(Boolean IsPasteSpecial)
        {
            var plate = VisualMultiPlate.CurrentVPlate.ThePlate;

            if (ValidateParsedDataDims()) return;

            List<Int32> DestFluidIDs = null;
            Boolean Replace = true;
            Boolean Deriving = false;
            // True when the clip carries backfill and null when it does not. The window may set it
            // to false, in which case the parsed backfill grid is discarded below.
            Boolean? BackfillChoice = InBackfill != null ? (Boolean?)true : null;
            Boolean IsPlateEmpty = plate.IsEmpty;

            // A locked well will cause aborted paste and looks complex to check in the paste screen but easy to check here
            if (plate.HasLockedWells) {
                Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipPastePlateLocked);
                return; 
            }

            // A size mismatch only warns. For example, a 16×24 clip on an 8×12 plate pastes the
            // top-left 8×12 block, because out-of-plate targets are skipped; an 8×12 clip on a
            // 16×24 plate fills only the top-left corner.
            if (InDataCols != plate.Cols || InDataRows != plate.Rows)            
            {                
                if (Message.Show("S.Clip.PasteWarning", "S.Clip.PastePlateSize", new object[] { InDataRows, InDataCols }, Message.ButtonSet.ContinueCancel) != Results.Continue)
                    return;
            }
            
            // The window returns one destination fluid ID per parsed fluid, in ParsedFluids order,
            // which ProcessFluidMapping then applies.
            if (IsPasteSpecial || !IsPlateEmpty)
            {
                DestFluidIDs = null;
                if (!PasteValuesWindow.ShowBlocking(ParsedFluids, ref DestFluidIDs,
                    IsPasteSpecial,
                    ref Replace, ref Deriving, ref BackfillChoice))
                { return; }

                ProcessFluidMapping(DestFluidIDs);
            }
            if (BackfillChoice != true)
                ParsedBackfillIdxLists = null;

            // The range covers the whole incoming grid from 0,0. Passing PlatePaste true with a
            // null selection array makes every position count.
            RowColRange range = new RowColRange(0, InDataRows - 1, 0, InDataCols - 1);
            Select.ClearSelection();

            Errors err;
            Boolean overwrite;
            // The first pass only checks: it finds locked, junk or randomized targets, negative
            // values and concentrations above stock, and sets overwrite. Because it changes
            // nothing, an error here leaves the plate untouched.
            if ((err = ProcessPlateOrWellFluidPaste(true, range, null, 0, 0, true, Replace, false, out overwrite)) != Errors.NO_ERROR)
            {
                Message.ShowFamilyError(PASTE_ERRFAMILY, err);
                return;
            }
            // The overwrite question matters only when adding (Replace false); replacing clears
            // each target well before writing.
            if (!Replace && overwrite && Message.Show("S.Clip.PasteWarning", "S.Clip.PasteOverwrite", Message.ButtonSet.ContinueCancel) != Results.Continue) return;

            Event.LogGxP("PROTOCOL", "PASTE", "PLATE", "User has pasted plate");
            ProcessPlateOrWellFluidPaste(true, range, null, 0, 0, false, Replace, false, out overwrite);
        }

        /// <summary>
        /// All parsed fluids are added or updated inside one undo point. Derived links are resolved
        /// only after every fluid exists, so a parent created in this same paste already has an ID.
        /// </summary>
        private static void ProcessFluidsPaste(ClipTypes DesiredPasteType)
        {
            UndoRedo.CreateFluidsAndWellsUndoPoint(DesiredPasteType == ClipTypes.FluidsReplace_PASTE ? "S.Undo.ReplaceFluids" : "S.Undo.FluidPaste");
            try
            {
                Event.LogGxP("PROTOCOL", "PASTE", "WELL FLUID", "User has pasted " + ParsedFluids.Count + " fluid(s)");

                for (Int32 i = 0; i < ParsedFluids.Count; i++)
                    ModifyOrAddFluid(i, DesiredPasteType == ClipTypes.FluidsReplace_PASTE);

                LinkDerivedFluids();                
            }
            finally
            {
                UndoRedo.CloseUndo();
            }
        }

        /// <summary>
        /// Fluids mapped to -1 in the paste window are marked DoNotCopy and are neither created nor
        /// updated.
        /// </summary>
        private static void ModifyOrCreateParsedFluids()
        {
            for (Int32 i = 0; i < ParsedFluids.Count; i++)
            {
                RawFluid rf = ParsedFluids[i];
                if (!rf.DoNotCopy)
                    ModifyOrAddFluid(i);
            }

            LinkDerivedFluids();
        }

        /// <summary>
        /// In replace mode the incoming name gets a numbered suffix until FluidExists reports no
        /// clash; for example, a clashing "Buffer" becomes "Buffer(1)", then "Buffer(2)". A matched
        /// fluid is rewritten only when its values differ and the user did not map it by hand. A
        /// new fluid is filled, added to the protocol, and only then has Initializing cleared.
        /// </summary>
        private static void ModifyOrAddFluid(Int32 Index, Boolean IsReplacing = false)
        {
            RawFluid rf = ParsedFluids[Index];
            Fluid fluid = rf.MatchingOrNewFluid;

            if (IsReplacing)
            {
                String newname = rf.Name;
                String tryname = newname;
                int count = 1;

                while (Globals.CurrentProtocol.FluidExists(tryname, -1, Index, ParsedFluids.Count))
                    tryname = newname + "(" + (count++) + ")";

                rf.Name = tryname;
            }

            if (fluid != null)
            {
                if (rf.ChangesMatchingFluid && !rf.WasMapped)
                {
                    fluid.Name = rf.Name;
                    FillInFluid(fluid, rf);
                    Globals.SendGlobalEvent(GlobalEvents.FluidListChange, null);
                }                
            }
            else
            {
                fluid = new Fluid(rf.Name, false);
                FillInFluid(fluid, rf);
                Globals.CurrentProtocol.Fluids.Add(fluid);
                fluid.Initializing = false;
            }

            rf.MatchingOrNewFluid = fluid;
        }

        /// <summary>
        /// ByVol comes from the raw fluid when given and otherwise keeps the fluid's current
        /// setting. Concentration, unit and ByVol are set together; when there is no concentration
        /// but ByVol is given, only ByVol changes. Missing SmallMolecule and NoDispense become
        /// false.
        /// </summary>
        private static void FillInFluid(Fluid f, RawFluid rf)
        {
            f.SetClassID(rf.ClassID);

            Boolean ByVol = rf.ByVol.HasValue ? rf.ByVol.Value : f.GetByVol();

            if (rf.StockConcentration != null)
                f.SetConcentrationAndUnitAndByVol(rf.StockConcentration.Value, 
                    rf.StockConcentrationUnit, ByVol);
            else if (rf.ByVol != null)
                f.SetByVol(ByVol);
            
            f.Validate();
            f.SmallMolecule = rf.SmallMolecule ?? false;
            f.SourcePlate = rf.SourcePlate;
            f.SourceWell = rf.SourceWell;
            f.NoDispense = rf.NoDispense ?? false;
        }

        /// <summary>
        /// For each new or changed derived fluid, the parent is either an existing protocol fluid
        /// found by CheckDerivedFluids or the parsed fluid whose Linked_MyID equals this
        /// Linked_RootID, which must already have a created fluid. The parent ID and dilution
        /// factor are then set. Related fluids are refreshed once at the end, and only if a link
        /// was made.
        /// </summary>
        private static ClipTypes LinkDerivedFluids()
        {
            Boolean changed = false;

            foreach (RawFluid rf in ParsedFluids)
            {
                if (rf.MatchingOrNewFluid != null && rf.NewOrChangedFluid && rf.Linked_IsDerived)
                {
                    Boolean found = false;
                    Int32 parentID = -1;

                    if (rf.Linked_RootFluid != null)
                    {
                        parentID = rf.Linked_RootFluid.ID;
                        found = true;
                    }
                    else
                    {
                        foreach (RawFluid rf2 in ParsedFluids)
                        {
                            if (rf2.Linked_MyID == rf.Linked_RootID)
                            {
                                if (rf2.MatchingOrNewFluid == null)
                                    return ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);

                                parentID = rf2.MatchingOrNewFluid.ID;
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                        return ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);

                    rf.MatchingOrNewFluid.RootFluidID = parentID;
                    rf.MatchingOrNewFluid.DilutionFactorFromRoot = rf.Linked_DilutionFactor;

                    changed = true;
                }
            }

            if (changed)
                Globals.CurrentProtocol.UpdateRelatedFluids();

            return ClipTypes.Undefined;
        }

        /// <summary>
        /// DestFluidIDs runs parallel to ParsedFluids. -2 keeps the fluid as parsed, -1 skips it
        /// entirely, and any other value is an existing fluid ID. WasMapped stops ModifyOrAddFluid
        /// from overwriting the chosen fluid's properties.
        /// </summary>
        private static void ProcessFluidMapping(List<Int32> DestFluidIDs)
        {
            for (Int32 i = 0; i < ParsedFluids.Count; i++)
            {
                RawFluid rf = ParsedFluids[i];
                Int32 FluidId = DestFluidIDs[i];

                if (FluidId == -2)
                    continue;
                if (FluidId == -1)
                    rf.DoNotCopy = true;
                else if (rf.MatchingOrNewFluid == null || rf.MatchingOrNewFluid.ID != DestFluidIDs[i])
                {
                    var fluid = Globals.CurrentProtocol.FindFluid(DestFluidIDs[i]);
                    logger.Debug("Incoming fluid '" + rf.Name + "' mapped to '" + fluid.Name + "'");

                    rf.MatchingOrNewFluid = fluid;
                    rf.WasMapped = true;
                }
            }
        }

        /// <summary>
        /// Runs only when the clip came from another protocol. For each clipped group, it creates a
        /// matching group in the current protocol and rewrites the clip group's ID, so PasteWell's
        /// GetGroup lookup by InBackfill[i].ID finds the new group. A same-protocol paste keeps the
        /// original IDs.
        /// </summary>
        private static void CreateBackfillGroups()
        {
            if (InBackfill == null) return;

            Plate p = VisualMultiPlate.CurrentVPlate.ThePlate;
            if (p.ParentProtocol.GUID == InCustom.ProtocolGUID)
                return;

            foreach (BackfillGroup bf in InBackfill)
            {
                var bg2 = new BackfillGroup(Globals.CurrentProtocol, bf.Type, bf.Param, bf.ClassID, true);
                bf.ID = bg2.ID;
            }
        }

        /// <summary>
        /// Returns true to abort when the first grid is smaller than InDataRows by InDataCols; only
        /// that first grid is checked. For example, data dimensions of 8,12 against an 8×11 grid
        /// are logged and the paste stops.
        /// </summary>
        private static Boolean ValidateParsedDataDims()
        {
            // Make sure we have at least enough number rows/cols
            if (ParsedData.Count > 0)
            {
                if (ParsedData[0].GetUpperBound(0) + 1 < InDataRows || ParsedData[0].GetUpperBound(1) + 1 < InDataCols)
                {
                    logger.Error("Data size smaller than InRows/InCols: " + InDataRows + "," + InDataCols + "  " +
                        (ParsedData[0].GetUpperBound(0) + 1) + "," + (ParsedData[0].GetUpperBound(1) + 1));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pastes a clip selection or a plain number grid at an anchor well. ClipAdjSelected marks
        /// the clip's selected positions (all of them for text) in an InDataRows by InDataCols
        /// array, and ClipRange is their bounding box. For example, a clip of rows 1–2 and columns
        /// 2–3 pasted at row 3, column 4 maps 1,2 to 3,4 and 2,3 to 4,5.
        /// </summary>
        private static void ProcessWellFluidPaste(Int32 PasteRow, Int32 PasteCol, Boolean IsPasteSpecial, Guid ClipGUID)
        {
            if (ValidateParsedDataDims()) return;

            Boolean Replace = true;
            Boolean? BackfillChoice = InBackfill != null ? (Boolean?)true : null;
            Boolean? AsRowsCols = InIsMultipleWells ? (Boolean?)false : null;
            Int32 SpecialValue = 0;
            Boolean Transpose = false;
            RowColRange ClipRange = new RowColRange();
            Boolean[,] ClipAdjSelected = BuildSelectedWellsArray(InSelection, -1, InDataRows, InDataCols, ClipRange);            

            // A custom clip with a selection already has its fluids; the window, with fluid
            // mapping, appears only for paste special. Text data and custom clips without a
            // selection have numbers but no fluid, so the user picks one protocol fluid. That
            // fluid is added at index 0, matching the single grid, with the current dispense unit
            // as its grid unit.
            if (InSelection != null)
            {
                if (IsPasteSpecial)
                {
                    List<Int32> DestFluidIDs = null;

                    if (!PasteValuesWindow.ShowBlocking(ParsedFluids, ref DestFluidIDs,
                        ref Replace, ref BackfillChoice, ref AsRowsCols, ClipGUID))
                    { return; }

                    ProcessFluidMapping(DestFluidIDs);
                }
            }
            else
            {
                // With no protocol fluids there is nothing to assign the numbers to, so the paste
                // ends without a message.
                if (Globals.CurrentProtocol.Fluids.Count < 1) return;

                if (!PasteValuesWindow.ShowBlocking(Globals.CurrentProtocol.Fluids, ref SpecialValue,
                    ref AsRowsCols, ref Replace)) { return; }

                Fluid fluid = Globals.CurrentProtocol.FindFluid(SpecialValue);
                RawFluid rf = new RawFluid(fluid) { GridUnits = Units.CurrentDispenseUnit(fluid) };

                ParsedFluids.Add(rf);
            }

            if (BackfillChoice != true) ParsedBackfillIdxLists = null;

            // AsRowsCols stays null for a single-well clip, so transposing is possible only when
            // the window offered the choice and the user set it.
            Transpose = AsRowsCols == true;

            // if we're pasting to the selection, we need to figure out the row,col, because it 
            // could be at an offset from what we have been given for its PasteRow,Col
            if (Select.IsASelection)
            {
                // The anchor becomes the top-left corner of the current selection's bounding box
                // on the current plate.
                RowColRange range = new RowColRange();
                Boolean[,] destinationWells = BuildSelectedWellsArray(Select.SelectedWells, range);
                PasteRow = range.LowRow;
                PasteCol = range.LowCol;
            }

            if (PasteRow < 0 || PasteCol < 0)
            {
                logger.Error("Pasting to invalid location " + PasteRow + ", " + PasteCol);
                return;
            }

            // check for paste past plate edge
            if (PasteRow + (Transpose ? ClipRange.Cols : ClipRange.Rows) > VisualMultiPlate.CurrentVPlate.ThePlate.Rows ||
                PasteCol + (Transpose ? ClipRange.Rows : ClipRange.Cols) > VisualMultiPlate.CurrentVPlate.ThePlate.Cols)
            {
                if (Message.Show("S.Clip.PasteWarning", "S.Clip.PasteTruncated", Message.ButtonSet.ContinueCancel) != Results.Continue)
                    return;            
            }

            Errors err;
            Boolean overwrite;
            if ((err = ProcessPlateOrWellFluidPaste(false, ClipRange, ClipAdjSelected, PasteRow, PasteCol, true, Replace, Transpose, out overwrite)) != Errors.NO_ERROR)
            {
                Message.ShowFamilyError(PASTE_ERRFAMILY, err);
                return;
            }
            if (!Replace && overwrite && Message.Show("S.Clip.PasteWarning", "S.Clip.PasteOverwrite", Message.ButtonSet.ContinueCancel) != Results.Continue) { return; }

            Select.ClearSelection();

            Event.LogGxP("PROTOCOL", "PASTE", "WELL FLUID", "User has pasted well fluid values to plate");
            ProcessPlateOrWellFluidPaste(false, ClipRange, ClipAdjSelected, PasteRow, PasteCol, false, Replace, Transpose, out overwrite);
        }

        /// <summary>
        /// With JustCheck, it creates no undo point, creates no fluids and clears no wells; it only
        /// returns the first error and reports possible overwrites. Otherwise it opens the undo
        /// point, creates or updates fluids and backfill groups first (so every MatchingOrNewFluid
        /// is set), then clears (on replace), fills and selects each target well.
        /// </summary>
        private static Errors ProcessPlateOrWellFluidPaste(Boolean PlatePaste, RowColRange in_range, Boolean[,] in_selected, Int32 PasteRow, Int32 PasteCol, Boolean JustCheck, Boolean ReplaceAll, Boolean Transpose, out Boolean WillOverwrite)
        {
            WillOverwrite = false;

            if (!JustCheck)
                UndoRedo.CreateFluidsAndWellsUndoPoint(PlatePaste ? "S.Undo.PlatePaste" : "S.Undo.WellPaste");
            try
            {
                Plate plate = VisualMultiPlate.CurrentVPlate.ThePlate;

                if (!JustCheck)
                {
                    ModifyOrCreateParsedFluids();
                    CreateBackfillGroups();
                }

                for (int InRow = in_range.LowRow; InRow <= in_range.HighRow; InRow++)
                {
                    for (int InCol = in_range.LowCol; InCol <= in_range.HighCol; InCol++)
                    {
                        // skip empty entries, unless we're pasting entire plate
                        if (!PlatePaste && !in_selected[InRow, InCol])
                            continue;

                        // the coords at which each well will be pasted
                        int OutRow = (Transpose ? InCol - in_range.LowCol : InRow - in_range.LowRow) + PasteRow;
                        // With a transpose, the in-range row offset becomes the column offset. For
                        // example, range low 1,2, anchor 3,4 and input 1,3 gives OutRow = (3-2)+3
                        // = 4 and OutCol = (1-1)+4 = 4.
                        int OutCol = (Transpose ? InRow - in_range.LowRow : InCol - in_range.LowCol) + PasteCol;

                        // Targets beyond the plate edge are skipped without error; this is the
                        // truncation the user accepted earlier.
                        if (OutRow >= plate.Rows || OutCol >= plate.Cols)
                            continue;

                        Well w = plate.Wells[OutRow, OutCol];
                        // A single locked, junk or randomized target ends the whole pass with an
                        // error, so the check pass stops the paste before any well changes.
                        if (w.Locked || w.JunkWell)
                            return Errors.ClipPasteLocked;
                        if (w.IsRandomized && Randomize.ViewingRandomized)
                            return Errors.ClipPasteRand;

                        if (!JustCheck && ReplaceAll)
                        {
                            w.RemoveAllFluids();
                            w.RemoveAllBackfill();
                        }

                        Errors err = PasteWell(InRow, InCol, OutRow, OutCol, plate, JustCheck, ref WillOverwrite);
                        if (err != Errors.NO_ERROR)
                            return err;

                        if (!JustCheck)
                            VisualMultiPlate.CurrentVPlate.VisualWells[OutRow, OutCol].Selected = true;
                    }
                }
            }
            finally
            {
                UndoRedo.CloseUndo();
            }

            return Errors.NO_ERROR;
        }

        /// <summary>
        /// For each fluid, a null value becomes 0 and is not written. Text values are converted
        /// from the grid's units to default units, while custom values are already stored units.
        /// Negative values, and totals above stock for fluids that use total volume, are errors.
        /// The check pass only flags wells already holding the fluid or a related one.
        /// </summary>
        private static Errors PasteWell(Int32 InRow, Int32 InCol, Int32 OutRow, Int32 OutCol, Plate DestPlate, Boolean JustCheck, ref Boolean WillOverwrite)
        {
            Well dw = DestPlate.Wells[OutRow, OutCol];

            for (Int32 i = 0; i < ParsedFluids.Count; i++)
            {
                RawFluid rf = ParsedFluids[i];

                if (rf.DoNotCopy) continue;

                Fluid f = rf.MatchingOrNewFluid;
                Double?[,] data = ParsedData[i];
                Double? val = data[InRow, InCol];

                // A zero from an empty cell passes the checks below but writes nothing, so an
                // empty source cell leaves the target's existing value for that fluid in place.
                if (val == null)
                    val = 0.0;
                else
                {
                    if (!InUseCustom)
                        val = Units.ToDefaultUnits((Double)val, ParsedFluids[i].GridUnits);

                    if (val < 0.0)
                        return Errors.ClipNegNotValid;

                    if (f != null && f.Calc_UsesTotalVol && val > f.StockConcentration)
                        return Errors.ClipConcAboveStock;
                }

                if (JustCheck)
                {
                    if (f != null && val > 0.0 && dw.HasFluidOrRelated(f))
                        WillOverwrite = true;
                }
                else
                {
                    // B-38643 - Don't copy to sel well if source value is null
                    if (val > 0.0)
                        dw.SetValue(f, (Double)val, false);
                }
            }

            // user-defined junk wells
            for (Int32 i = 0; i < ParsedUserDefinedJunkWell.Count; i++)
            {
                // Filled only for custom pastes, so text pastes never change junk flags. A null
                // entry clears the flag, and with several fluids the last grid decides.
                Boolean?[,] udjw = ParsedUserDefinedJunkWell[i];
                Boolean? val = udjw[InRow, InCol];

                if (!JustCheck)
                {
                    if (val == null) val = false;

                    dw.JunkWell = val.Value;
                }
            }

            // backfill
            if (PastingBackfill)
            {
                // Each index points into InBackfill, and the group is looked up by an ID that
                // CreateBackfillGroups may have rewritten for a cross-protocol paste.
                List<Int32> BfIdxs = ParsedBackfillIdxLists[InRow, InCol];
                if (BfIdxs != null)
                {
                    if (JustCheck)
                    {
                        if (dw.HasBackfill())
                            WillOverwrite = true;
                    }
                    else
                    {
                        foreach (Int32 BfIdx in BfIdxs)
                        {
                            BackfillGroup bf = Globals.CurrentProtocol.GetGroup(InBackfill[BfIdx].ID);
                            dw.AddBackfill(bf, false);
                        }
                    }
                }
            }

            // meta data - if IDs are valid for protocol
            // NOTE: Not checking for overwrite - since there's no UI to replace/add versus just replace and that's OK for now
            if (InMeta != null && !JustCheck) dw.MetaDataIDs = InMeta[InRow, InCol];

            return Errors.NO_ERROR;
        }
        #endregion
        #region Private Pasting Methods
        /// <summary>
        /// Decides what the clipboard actually holds and fills ParsedFluids, ParsedData and the
        /// related lists. Randomization needs custom data with plate-sized dimensions. A fluids
        /// request reads the custom fluids or one fluid per non-empty text row. Any other request
        /// yields WellFluid for all-number text, or Plate or WellMultiFluid for fluid blocks and
        /// custom data.
        /// </summary>
        private static ClipTypes AnalyzePasteBuffer(ClipTypes DesiredPasteType)
        {
            if (DesiredPasteType == ClipTypes.Randomization)
            {
                if (!InUseCustom)
                    return ShowErrorForAnalyzePasteBuffer(Errors.ClipNotRandomization);

                Plate p = VisualMultiPlate.CurrentVPlate.ThePlate;
                if (InCustom.Rows != p.Rows || InCustom.Cols != p.Cols)
                {
                    Message.ShowFamilyErrorWithParameters(PASTE_ERRFAMILY, Errors.ClipRandomPlateSize, InCustom.Rows, InCustom.Cols);
                    return ClipTypes.Error;
                }

                return ClipTypes.Randomization;
            }

            ParsedFluids.Clear();
            ParsedData.Clear();
            ParsedUserDefinedJunkWell.Clear();

            // Both grids use the raw text size, so for custom data (InRawRows 0) they are empty
            // and are only consulted on the text branches.
            Cell[,] DataGridMixed = new Cell[InRawRows, InRawCols];
            foreach (Cell cell in InCells)
                DataGridMixed[cell.Row, cell.Col] = cell;

            Cell[,] DataGridStrings = new Cell[InRawRows, InRawCols];
            foreach (Cell cell in InCellsAsStrings)
                DataGridStrings[cell.Row, cell.Col] = cell;

            if (DesiredPasteType == ClipTypes.Fluids || DesiredPasteType == ClipTypes.FluidsReplace_PASTE)
            {
                int ParsedFluidCount = 0;

                if (InUseCustom)
                {
                    for (int i = 0; i < InCustom.RawFluids.Count; i++)
                    {
                        RawFluid TempRawFluid = ParseFluid(null, null, 0, DesiredPasteType, ParsedFluidCount++, i);

                        if (CheckForParsingErrors(TempRawFluid))
                            return ClipTypes.Error;

                        ParsedFluids.Add(TempRawFluid);
                    }
                }
                else
                {
                    Boolean HeaderOK = true;

                    for (int Row = 0; Row < InRawRows; Row++)
                    {
                        if (RowIsEmpty(DataGridMixed, Row)) continue;

                        // Only the first non-empty row can count as a header, and only after the
                        // user confirms; every later row is parsed as a fluid.
                        if (HeaderOK && RowLooksLikeHeader(DataGridMixed, Row))
                        {
                            HeaderOK = false;
                            if (Message.Show("S.Clip.PasteWarning", "S.Clip.PasteHeader", Message.ButtonSet.ContinueCancel, null, null, "Icon_Alert") != Results.Continue)
                                return ClipTypes.Error;
                        }
                        else
                        {
                            HeaderOK = false;

                            RawFluid TempRawFluid = ParseFluid(DataGridMixed, DataGridStrings, Row, DesiredPasteType, ParsedFluidCount++);

                            if (TempRawFluid == null)
                                return ShowErrorForAnalyzePasteBuffer(Errors.ClipType);
                            if (TempRawFluid.ChangesDerivedFluid)
                                return ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteChgDerived);
                            if (TempRawFluid.IncompatibleUnits)
                                return ShowErrorForAnalyzePasteBuffer(Errors.ClipIncompatibleUnits);

                            ParsedFluids.Add(TempRawFluid);
                        }
                    }

                    if (ParsedFluids.Count < 1)
                        return ShowErrorForAnalyzePasteBuffer(Errors.ClipType);
                }

                return ClipTypes.Fluids;
            }
            else
            {
                Boolean IsWellFluid = true;

                if (InUseCustom)
                    IsWellFluid = false;
                else
                {
                    // Any string cell means the text has fluid blocks. For example, "1.5\t2\n3\t4"
                    // has none and becomes a single 2×2 WellFluid grid.
                    foreach (Cell TempCell in DataGridMixed)
                    {
                        if (TempCell is StringCell)
                        {
                            IsWellFluid = false;
                            break;
                        }
                    }
                }

                if (IsWellFluid)
                {
                    // Empty cells stay null, which PasteWell later treats as no value.
                    Double?[,] CellValues = new Double?[InRawRows, InRawCols];

                    for (int i = 0; i < InRawRows; i++)
                    {
                        for (int j = 0; j < InRawCols; j++)
                        {
                            CellValues[i, j] = DataGridMixed[i, j] is NumberCell ? ((NumberCell)DataGridMixed[i, j]).Data : (Double?)null;
                        }
                    }

                    ParsedData.Add(CellValues);

                    InDataRows = InRawRows;
                    InDataCols = InRawCols;

                    return ClipTypes.WellFluid;
                }
                else
                {
                    // The backfill index grid is also reset here, so a text paste never reuses one
                    // built by an earlier custom paste.
                    ParsedFluids.Clear();
                    ParsedData.Clear();
                    ParsedUserDefinedJunkWell.Clear();
                    ParsedBackfillIdxLists = null;

                    if (FindPlateSizeAndParse(DataGridMixed, DataGridStrings))
                        return ClipTypes.Error;

                    foreach (RawFluid rf in ParsedFluids)
                    {
                        if (CheckForParsingErrors(rf))
                            return ClipTypes.Error;
                    }

                    // Builds the backfill grid only for custom data with groups, after InDataRows
                    // and InDataCols are known.
                    CreateBackfillIdxArray();

                    if (InSelection != null)
                        return ClipTypes.WellMultiFluid;
                    else
                        return ClipTypes.Plate;
                }
            }
        }

        /// <summary>
        /// Returns Error so callers can write `return ShowErrorForAnalyzePasteBuffer(...)` in
        /// methods that return ClipTypes.
        /// </summary>
        private static ClipTypes ShowErrorForAnalyzePasteBuffer(Errors error, Object o = null)
        {
            if (o != null)
                Message.ShowFamilyErrorWithParameter(PASTE_ERRFAMILY, error, o);
            else
                Message.ShowFamilyError(PASTE_ERRFAMILY, error);

            return ClipTypes.Error;
        }

        /// <summary>
        /// Returns true to abort after showing a message. A null fluid is reported as a parse error
        /// with -1 as its parameter.
        /// </summary>
        private static Boolean CheckForParsingErrors(RawFluid rf)
        {
            if (rf == null)
            {
                ShowErrorForAnalyzePasteBuffer(Errors.ClipFluidParse, -1);
                return true;
            }

            if (rf.ChangesDerivedFluid)
            {
                ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteChgDerived);
                return true;
            }

            if (rf.IncompatibleUnits)
            {
                ShowErrorForAnalyzePasteBuffer(Errors.ClipIncompatibleUnits);
                return true;
            }

            return false;
        }

        private static Boolean ChangesExistingFluids()
        {
            foreach (RawFluid rf in ParsedFluids)
            {
                if (rf.ChangesMatchingFluid)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A row is empty when every column holds no cell; whitespace-only cells were never added,
        /// so they count as empty.
        /// </summary>
        private static Boolean RowIsEmpty(Cell[,] DataGrid, int Row)
        {
            for (int i = 0; i <= DataGrid.GetUpperBound(1); i++)    // horizontal
            {
                if (DataGrid[Row, i] != null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Needs at least two columns, and every cell in the row must be a string. An empty cell is
        /// null, not a StringCell, so a header row with a blank column is not detected.
        /// </summary>
        private static Boolean RowLooksLikeHeader(Cell[,] DataGrid, int Row)
        {
            int MaxCol = DataGrid.GetUpperBound(1) + 1;
            if (MaxCol < 2)
                return false;

            for (int i = 0; i < MaxCol; i++)
            {
                if (!(DataGrid[Row, i] is StringCell))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// For each new or changed fluid whose name ParseDerivedFluidName accepts, it finds a root:
        /// first a parsed fluid already linked by ID, then a parsed fluid named with the prefix,
        /// then an existing protocol fluid with that name. The root must match ByVol, class and
        /// unit, and have stock equal to child stock times the dilution factor; for example, child
        /// stock 1 with factor 10 needs a root stock of 10. Returns true after an error message.
        /// </summary>
        private static Boolean CheckDerivedFluids()
        {
            Int32 id = 0;

            foreach (RawFluid rf in ParsedFluids)
            {
                Boolean found = false;

                if (rf.NewOrChangedFluid)
                {
                    String pfx;
                    Int32 pwr;
                    if (!Fluid.ParseDerivedFluidName(rf.Name, out pfx, out pwr))
                    {
                        if (rf.Linked_IsDerived)
                        {
                            ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);
                            return true;
                        }
                        continue;
                    }

                    // A dilution factor carried by the clip must agree with the one parsed from
                    // the name; when the clip carries none, the parsed one is adopted.
                    if (rf.Linked_DilutionFactor > 0 && rf.Linked_DilutionFactor != pwr)
                    {
                        ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);
                        return true;
                    }
                    else
                        rf.Linked_DilutionFactor = pwr;

                    if (rf.Linked_RootID >= 0)
                    {
                        foreach (RawFluid rf2 in ParsedFluids)
                        {
                            if (rf2.Linked_MyID == rf.Linked_RootID)
                            {
                                rf2.Linked_IsRoot = true;
                                found = true;
                                break;
                            }
                        }
                    }
                    // A missing root ID is replaced by Int32.MaxValue, so later comparisons
                    // against Linked_MyID values that are still negative cannot match by accident.
                    if (rf.Linked_RootID < 0)
                        rf.Linked_RootID = Int32.MaxValue;

                    // Parent fluid might be the new root or in the existing collection of fluids
                    if (!found)
                    {
                        foreach (RawFluid rf2 in ParsedFluids)
                        {
                            if (rf2.Name == pfx)
                            {
                                // Class, StockConcUnit, ByVol (note stock conc is validated to match dilution factor)
                                if ((rf2.ByVol == true) == (rf.ByVol == true) &&
                                    rf2.ClassID == rf.ClassID &&
                                    rf2.StockConcentrationUnit == rf.StockConcentrationUnit &&
                                    rf2.StockConcentration == (rf.StockConcentration * rf.Linked_DilutionFactor))
                                {
                                    // Link to other fluid
                                    if (rf2.Linked_MyID < 0)
                                        rf2.Linked_MyID = id++;
                                    rf2.Linked_IsRoot = true;

                                    rf.Linked_RootID = rf2.Linked_MyID;
                                }
                                else
                                {
                                    ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);
                                    return true;
                                }

                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
                            {
                                if (f.Name == pfx)
                                {
                                    if ((f.GetByVol()) == (rf.ByVol == true) &&
                                        f.ClassID == rf.ClassID &&
                                        f.StockConcentrationUnit == rf.StockConcentrationUnit &&
                                        f.StockConcentration == (rf.StockConcentration * rf.Linked_DilutionFactor))
                                    {
                                        // Link to other fluid
                                        rf.Linked_RootFluid = f;
                                    }
                                    else
                                    {
                                        ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);
                                        return true;
                                    }

                                    found = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!found)
                    {
                        ShowErrorForAnalyzePasteBuffer(Errors.ClipPasteDerived);
                        return true;
                    }
                }                
            }    

            return false;
        }

        /// <summary>
        /// Returns true on error, after showing a message. Custom data supplies each fluid and its
        /// volume or concentration grid directly. Text must hold one block per fluid: a fluid line,
        /// a units row whose first cell names the grid unit, data rows with a label in column 0,
        /// and a blank row. Data starts in column 1 and is sized from the first block.
        /// </summary>
        private static Boolean FindPlateSizeAndParse(Cell[,] RawDataGridMixed, Cell[,] RawDataGridStrings)
        {
            RawFluid TempRawFluid = null;
            Boolean FluidUnitsInherited = false;
            int NumParsedRows = -1;

            if (InUseCustom)
            {
                for (int i = 0; i < InCustom.RawFluids.Count; i++)
                {
                    TempRawFluid = ParseFluid(null, null, 0, ClipTypes.WellMultiFluid, 0, i);

                    if (CheckForParsingErrors(TempRawFluid))
                        return true;

                    ParsedFluids.Add(TempRawFluid);

                    ParsedData.Add(TempRawFluid.ByVol == true ? InCustom.VolValues[i] : InCustom.ConcValues[i]);
                }

                for (int i = 0; i < InCustom.UDJWValues.Count; i++)
                    ParsedUserDefinedJunkWell.Add(InCustom.UDJWValues[i]);
            }
            else
            {
                int Row = 0;

                // Each pass consumes one fluid block and leaves Row on the next block's fluid
                // line.
                while (Row < InRawRows)   // Find all fluids and their data rows
                {
                    TempRawFluid = ParseFluid(RawDataGridMixed, RawDataGridStrings, Row, ClipTypes.WellMultiFluid);
                    if (TempRawFluid == null)
                    {
                        Message.ShowFamilyErrorWithParameter(PASTE_ERRFAMILY, Errors.ClipFluidParse, Row + 1);
                        return true;
                    }
                    Row++;

                    if (Row >= InRawRows)
                    {
                        Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipType);
                        return true;
                    }

                    // The grid unit comes from the units row's first cell. If that cell is empty,
                    // the fluid's current unit is used and the error is shown only once per paste.
                    // A by-volume fluid needs a volume unit, and any other fluid needs a unit of
                    // the same type as its stock concentration unit.
                    TempRawFluid.GridUnits = null;

                    // next line must be types 
                    if (RawDataGridStrings[Row, 0] == null)
                    {
                        if (!FluidUnitsInherited)
                        {
                            logger.Error("ClipGridNoUnits");
                            Message.ShowError(Errors.ClipGridNoUnits);
                        }
                        FluidUnitsInherited = true;
                        if (TempRawFluid.MatchingOrNewFluid != null)
                            TempRawFluid.GridUnits = Utils.CurrentUnit(TempRawFluid.MatchingOrNewFluid);
                        else
                            TempRawFluid.GridUnits = Utils.CurrentUnit(TempRawFluid);
                    }
                    else
                        TempRawFluid.GridUnits = Units.FindUnitByName(RawDataGridStrings[Row, 0].ToString());

                    if (TempRawFluid.GridUnits == null)
                    {
                        Message.ShowFamilyErrorWithParameter(PASTE_ERRFAMILY, Errors.ClipFluidParse, Row + 1);
                        return true;
                    }

                    // ByVol and the concentration unit are taken from the pasted line first, then
                    // from the matching existing fluid, then from the global defaults.
                    Boolean FluidByVol = Globals.DefaultDispenseByVol;
                    if (TempRawFluid.ByVol != null)
                        FluidByVol = TempRawFluid.ByVol == true;
                    else if (TempRawFluid.MatchingOrNewFluid != null)
                        FluidByVol = TempRawFluid.MatchingOrNewFluid.GetByVol();

                    Unit FluidConcUnits = Globals.DefaultStockConcentrationUnit;
                    if (TempRawFluid.StockConcentrationUnit != null)
                        FluidConcUnits = TempRawFluid.StockConcentrationUnit;
                    else if (TempRawFluid.MatchingOrNewFluid != null)
                        FluidConcUnits = TempRawFluid.MatchingOrNewFluid.StockConcentrationUnit;

                    if ((FluidByVol && TempRawFluid.GridUnits.Type != UnitType.Volume) ||
                        (!FluidByVol && TempRawFluid.GridUnits.Type != FluidConcUnits.Type))
                    {
                        Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipIncompatibleGridUnits);
                        return true;
                    }

                    ParsedFluids.Add(TempRawFluid);

                    // The rows of data begin here
                    int DataSetStartRow = Row = Row + 1;

                    // in order to find the size of the data grid, we search for blank line start from this row
                    int NumberBlankHeaderRows = 2;
                    Boolean LostHeaderRow = false;
                    while (Row < InRawRows)
                    {
                        if (RawDataGridMixed[Row, 0] == null)
                            LostHeaderRow = true;
                        else if (LostHeaderRow)
                            break;   // end of our search is blank header followed by non-blank header

                        Row++;
                        NumberBlankHeaderRows++;
                    }
                    NumberBlankHeaderRows -= 3;   // 2 header rows + the row we searched too far

                    // check for non-fatal mismatch in number of rows of data (perhaps next header was accidentally blanked)
                    int NumDataRows = Row >= InRawRows ? NumberBlankHeaderRows + 1 : NumberBlankHeaderRows;

                    // validate size of this data set versus others for this paste
                    if (ParsedData.Count < 1)
                    {
                        if (NumDataRows < 1 || InRawCols < 2)
                        {
                            Message.ShowFamilyError(PASTE_ERRFAMILY, Errors.ClipType);
                            return true;
                        }

                        NumParsedRows = NumDataRows;
                    }
                    else if (Row > InRawRows || (NumberBlankHeaderRows != NumParsedRows && NumDataRows != NumParsedRows))
                    {
                        Message.ShowFamilyErrorWithParameter(PASTE_ERRFAMILY, Errors.ClipSizeSame, Row + 1);
                        return true;
                    }

                    // special case for last line being ignored as data because the next data header was blanked
                    if (ParsedData.Count < 1 && Row >= InRawRows)
                    {
                        if (LostHeaderRow)
                            NumParsedRows--;
                    }

                    // Column 0 of the text holds row labels, so the grid has one fewer column than
                    // the raw text.
                    Double?[,] GridRowData = new Double?[NumParsedRows, InRawCols - 1];

                    // load the data rows
                    for (int CurrRow = 0; CurrRow < NumParsedRows; CurrRow++)
                    {
                        for (int CurrCol = 0; CurrCol < InRawCols - 1; CurrCol++)
                        {
                            // A string in the data area is an error. The message gives 1-based
                            // positions, so grid column c is reported as c + 2.
                            if (RawDataGridMixed[DataSetStartRow + CurrRow, CurrCol + 1] is StringCell)
                            {
                                Message.ShowFamilyErrorWithParameters(PASTE_ERRFAMILY, Errors.ClipWellValue, DataSetStartRow + CurrRow + 1, CurrCol + 2);
                                return true;
                            }
                            else if (RawDataGridMixed[DataSetStartRow + CurrRow, CurrCol + 1] is NumberCell)
                            {
                                Double NumValue = ((NumberCell)RawDataGridMixed[DataSetStartRow + CurrRow, CurrCol + 1]).Data;
                                GridRowData[CurrRow, CurrCol] = NumValue;
                            }
                        }
                    }

                    ParsedData.Add(GridRowData);
                }

                // The data size is the first grid's size; ValidateParsedDataDims later checks only
                // that grid against it.
                if (ParsedData.Count > 0)
                {
                    InDataRows = ParsedData[0].GetUpperBound(0) + 1;    // InData's are InputGrid dims - size of "selection"
                    InDataCols = ParsedData[0].GetUpperBound(1) + 1;
                }
            }

            return false;
        }

        /// <summary>
        /// Same as ShowErrorForAnalyzePasteBuffer but returns true, in the form used by the
        /// Boolean-returning parse methods.
        /// </summary>
        private static Boolean ShowErrorForFindPlateSizeAndParse(Errors error, Object o = null)
        {
            if (o != null)
                Message.ShowFamilyErrorWithParameter(PASTE_ERRFAMILY, error, o);
            else
                Message.ShowFamilyError(PASTE_ERRFAMILY, error);

            return true;
        }

        /// <summary>
        /// Unpacks every clipped position and records the group's index at that row and column. For
        /// example, group 0 holding a packed position for row 2, column 5 adds 0 to the list at
        /// [2,5]. Rows and columns must fall within InDataRows by InDataCols.
        /// </summary>
        private static void CreateBackfillIdxArray()
        {
            if (InBackfill == null) return;

            ParsedBackfillIdxLists = new List<Int32>[InDataRows, InDataCols];

            for (int i = 0; i < InBackfill.Count; i++)
            {
                foreach (Int32 j in InBackfill[i].ParsedOrClippedWells)
                {
                    Int32 p, r, c;
                    Utils.SplitPRC(j, out p, out r, out c);

                    if (ParsedBackfillIdxLists[r, c] == null)
                        ParsedBackfillIdxLists[r, c] = new List<Int32>();
                    ParsedBackfillIdxLists[r, c].Add(i);
                }
            }
        }

        /// <summary>
        /// Builds a fresh RawFluid from the custom entry at CustomIdx or from text row Row. Text
        /// columns 0–8 are name, stock, stock unit, class with an optional cell type, source plate,
        /// source well, no-dispense, by-volume and small-molecule. Returns null on any invalid
        /// field. The fluid is then matched to a protocol fluid, by position for a replace and by
        /// name otherwise, and its change flags are computed.
        /// </summary>
        private static RawFluid ParseFluid(Cell[,] RawDataGridMixed, Cell[,] RawDataGridStrings,
        int Row, ClipTypes DesiredPasteType, int ReplaceIdx = 0, int CustomIdx = -1)
        {
            RawFluid rf = null;

            String FluidName;
            if (InUseCustom)
            {
                rf = InCustom.RawFluids[CustomIdx];
                FluidName = rf.Name.Trim();
            }
            else
            {
                if (RawDataGridStrings[Row, 0] == null)
                    return null;
                FluidName = RawDataGridStrings[Row, 0].ToString().Trim();
            }

            if (FluidName.Length < 1)
                return null;

            Boolean IsFluidsPaste = (DesiredPasteType == ClipTypes.Fluids || DesiredPasteType == ClipTypes.FluidsReplace_PASTE);
            Boolean IsFluidReplace = (DesiredPasteType == ClipTypes.FluidsReplace_PASTE);

            RawFluid TempRawFluid = new RawFluid(null) { Name = FluidName };

            if (InUseCustom)
            {
                //Copy everything here from custom object's copy of fluid
                TempRawFluid.StockConcentration = rf.StockConcentration;

                if (rf.StockConcentrationUnit == null)
                    return null;
                TempRawFluid.StockConcentrationUnit = rf.StockConcentrationUnit;

                TempRawFluid.ClassID = rf.ClassID;
                TempRawFluid.SmallMolecule = rf.SmallMolecule;
                TempRawFluid.SourcePlate = rf.SourcePlate;
                TempRawFluid.SourceWell = rf.SourceWell;
                TempRawFluid.NoDispense = rf.NoDispense;
                TempRawFluid.ByVol = rf.ByVol;

                TempRawFluid.Linked_MyID = rf.Linked_MyID;
                TempRawFluid.Linked_RootID = rf.Linked_RootID;
                TempRawFluid.Linked_DilutionFactor = rf.Linked_DilutionFactor;
            }
            else
            {
                // A stock that is not a number rejects the row; an empty cell leaves the stock
                // null.
                if (1 < InRawCols)
                {
                    if (RawDataGridMixed[Row, 1] is NumberCell)
                        TempRawFluid.StockConcentration = ((NumberCell)RawDataGridMixed[Row, 1]).Data;
                    else if (RawDataGridMixed[Row, 1] is StringCell)
                        return null;
                }

                if (2 < InRawCols && RawDataGridStrings[Row, 2] != null)
                {
                    TempRawFluid.StockConcentrationUnit = Units.FindConcentrationUnitByName(RawDataGridStrings[Row, 2].ToString());
                    if (TempRawFluid.StockConcentrationUnit == null)
                        return null;
                }

                if (3 < InRawCols && RawDataGridStrings[Row, 3] != null)
                {
                    // Split with no separators splits on whitespace. The first word names the
                    // class and the optional second word names a cell type, which counted-cell
                    // classes require and which is only validated here.
                    String[] ClassCell = RawDataGridStrings[Row, 3].ToString().Split();

                    FluidClass TempFluidClass = FluidClass.GetClass(ClassCell[0]);
                    CellType TempCellType = ClassCell.Length > 1 ? CellType.GetType(ClassCell[1]) : null;

                    if (TempFluidClass == null)
                        return null;
                    if (TempFluidClass.IsCountedCells && TempCellType == null)
                        return null;

                    TempRawFluid.ClassID = TempFluidClass.ID;
                }

                // Cell classes with no unit get the default count unit. Otherwise stock and unit
                // must be both present or both absent, and a present stock is converted to default
                // units.
                if (FluidClass.ClassIsCells(TempRawFluid.ClassID) && TempRawFluid.StockConcentrationUnit == null)
                    TempRawFluid.StockConcentrationUnit = Globals.DefaultCountConcentrationUnit;
                else
                {
                    if (TempRawFluid.StockConcentration != null && TempRawFluid.StockConcentrationUnit == null ||
                    TempRawFluid.StockConcentration == null && TempRawFluid.StockConcentrationUnit != null)
                        return null;

                    if (TempRawFluid.StockConcentration != null)
                        TempRawFluid.StockConcentration = Units.ToDefaultUnits((Double)TempRawFluid.StockConcentration, TempRawFluid.StockConcentrationUnit);
                }

                // A clean up code path to handle these items not being listed/referenced in the paste buffer

                if (4 < InRawCols)
                {
                    if (RawDataGridStrings[Row, 4] != null)
                        TempRawFluid.SourcePlate = RawDataGridStrings[Row, 4].ToString();
                    else if (IsFluidsPaste)
                        TempRawFluid.SourcePlate = "";
                }

                if (5 < InRawCols)
                {
                    if (RawDataGridStrings[Row, 5] != null)
                        TempRawFluid.SourceWell = RawDataGridStrings[Row, 5].ToString();
                    else if (IsFluidsPaste)
                        TempRawFluid.SourceWell = "";
                }

                if (6 < InRawCols)
                {
                    if (RawDataGridStrings[Row, 6] != null)
                        TempRawFluid.NoDispense = true;
                    else if (IsFluidsPaste)
                        TempRawFluid.NoDispense = false;
                }

                // ByVol is set false from an empty cell only when a stock concentration exists;
                // with no stock it stays null.
                if (7 < InRawCols)
                {
                    if (RawDataGridStrings[Row, 7] != null)
                        TempRawFluid.ByVol = true;
                    else if (IsFluidsPaste && TempRawFluid.StockConcentration != null)
                        TempRawFluid.ByVol = false;
                }

                if (8 < InRawCols)
                {
                    if (RawDataGridStrings[Row, 8] != null)
                        TempRawFluid.SmallMolecule = true;
                    else if (IsFluidsPaste)
                        TempRawFluid.SmallMolecule = false;
                }

                // A zero stock is allowed only for fluids dispensed by volume.
                if (TempRawFluid.StockConcentration == 0.0 && TempRawFluid.ByVol != true)
                    return null;
            }

            // A replace pairs the n-th pasted fluid with the n-th protocol fluid; pasted fluids
            // beyond the protocol's count become new fluids.
            if (IsFluidReplace)
                TempRawFluid.MatchingOrNewFluid = ReplaceIdx < Globals.CurrentProtocol.Fluids.Count ? Globals.CurrentProtocol.Fluids[ReplaceIdx] : null;
            else
                TempRawFluid.MatchingOrNewFluid = Globals.CurrentProtocol.FindFluid(TempRawFluid.Name);
            TempRawFluid.IsNewFluid = TempRawFluid.MatchingOrNewFluid == null;

            // normalize some values to coordinate derived fluids et al
            FluidClass.FixRawFluidConcAndUnitsAndByVol(TempRawFluid.ClassID, ref TempRawFluid.StockConcentration,
                ref TempRawFluid.StockConcentrationUnit, ref TempRawFluid.ByVol);

            if (TempRawFluid.MatchingOrNewFluid != null)
            {
                // A field counts as changed only when the pasted value is present and differs.
                // Concentrations are compared after rounding to 13 places, and source fields are
                // compared against the trimmed, non-null existing values.
                TempRawFluid.ChangesMatchingFluid =
                    TempRawFluid.Name != TempRawFluid.MatchingOrNewFluid.Name ||
                    (TempRawFluid.StockConcentration != null && Utils.Round((Double)TempRawFluid.StockConcentration, 13) != Utils.Round(TempRawFluid.MatchingOrNewFluid.StockConcentration, 13)) ||
                    (TempRawFluid.StockConcentrationUnit != null && TempRawFluid.StockConcentrationUnit.ID != TempRawFluid.MatchingOrNewFluid.StockConcentrationUnit.ID) ||
                    (TempRawFluid.ClassID != -1 && TempRawFluid.ClassID != TempRawFluid.MatchingOrNewFluid.ClassID) ||
                    (TempRawFluid.ByVol != null && TempRawFluid.ByVol != TempRawFluid.MatchingOrNewFluid.GetByVol()) ||
                    (TempRawFluid.SmallMolecule != null && TempRawFluid.SmallMolecule != TempRawFluid.MatchingOrNewFluid.SmallMolecule) ||
                    (TempRawFluid.SourcePlate != null && TempRawFluid.SourcePlate != Utils.NotNullTrimmed(TempRawFluid.MatchingOrNewFluid.SourcePlate)) ||
                    (TempRawFluid.SourceWell != null && TempRawFluid.SourceWell != Utils.NotNullTrimmed(TempRawFluid.MatchingOrNewFluid.SourceWell)) ||
                    (TempRawFluid.NoDispense != null && TempRawFluid.NoDispense != TempRawFluid.MatchingOrNewFluid.NoDispense);

                // Editing a derived fluid's own values is an error at parse time; derived fluids
                // take their values from their root.
                TempRawFluid.ChangesDerivedFluid = TempRawFluid.ChangesMatchingFluid && TempRawFluid.MatchingOrNewFluid.IsDerivedFluid;

                FluidClass fc = FluidClass.GetClass(TempRawFluid.ClassID);
                // A class that is not by-volume-only cannot switch to a unit of another type, for
                // example from a mass-based concentration to a count.
                TempRawFluid.IncompatibleUnits =
                    (TempRawFluid.StockConcentrationUnit != null && fc != null && !fc.ByVolOnly &&
                        TempRawFluid.StockConcentrationUnit.Type != TempRawFluid.MatchingOrNewFluid.StockConcentrationUnit.Type);
            }

            return TempRawFluid;
        }

        /// <summary>
        /// A cut removes every fluid and all backfill from the selected wells. A delete lets the
        /// user pick one fluid or all of them, and whether to remove backfill. When the list from
        /// GetFluidsInSelection has fewer than two entries, only backfill is removed (if present)
        /// and the method returns.
        /// </summary>
        public static void PromptAndRemoveOrCutWellFluid(Boolean Cutting)
        {
            if (Select.NoSelection)
                return;

            if (Select.SelectionIncludesPartialRandomized)
            {
                Message.ShowFamilyError("Randomized", Errors.RandRemoveFluid);
                return;
            }

            Fluid DeleteFluid = null;
            Boolean DeleteBackfill = true;

            if (!Cutting)
            {
                DeleteBackfill = false;

                Boolean HasBackfill;
                ObservableCollection<Fluid> selfluids = Select.GetFluidsInSelection(true, out HasBackfill);
                if (selfluids.Count < 2)    // with backfill, one does not remove the backfill so size should be 1
                {
                    if (HasBackfill)
                        Backfill.RemoveBackfill();
                    return;
                }

                if (!RemoveFluidWindow.ShowBlocking(selfluids, HasBackfill, out DeleteFluid, ref DeleteBackfill))
                    return;
            }

            UndoRedo.CreateWellsUndoPoint(Cutting ? "S.Undo.CutFluid" : "S.Undo.DeleteFluid");
            try
            {
                List<Int32> plates = new List<Int32>();
                String logmsg = "";

                foreach (var cell in Select.SelectedWells)
                {
                    // A cut leaves DeleteFluid null, and a negative ID from the window also means
                    // all fluids, so both remove everything.
                    if (DeleteFluid == null || DeleteFluid.ID < 0)
                    {
                        cell.TheVisualWell.ViewedWell.RemoveAllFluids();
                        logmsg = "all fluids";
                    }
                    else
                    {
                        cell.TheVisualWell.ViewedWell.SetValue(DeleteFluid, 0.0, true);
                        logmsg = "fluid " + DeleteFluid.LongLabel;
                    }

                    if (DeleteBackfill)
                    {
                        logmsg += " and all backfill";
                        cell.TheVisualWell.ViewedWell.RemoveAllBackfill();
                    }

                    cell.TheVisualWell.ViewedWell.ForceRedraw();

                    // Collects the distinct plate indexes only for the count in the log message.
                    if (!plates.Contains(cell.PlateIdx))
                        plates.Add(cell.PlateIdx);
                }

                Event.LogGxP("PROTOCOL", Cutting ? "CUT" : "DELETE", "FLUID", "User has " + (Cutting ? "cut" : "deleted") + " " + logmsg + " in " + Select.SelectedWells.Count + " wells over " + plates.Count + " plates");
            }
            finally
            {
                UndoRedo.CloseUndo();
            }
        }

        public static void PromptAndRemoveWellFluid()
        {
            PromptAndRemoveOrCutWellFluid(false);
        }

        /// <summary>
        /// Cut is copy then remove. If the copy is refused (returns true), the wells are left
        /// untouched.
        /// </summary>
        public static void PromptAndCutWellFluid()
        {
            if (CopyPaste.CopyToClipboard(ClipTypes.WellFluid, true))
                return;

            PromptAndRemoveOrCutWellFluid(true);
        }
        #endregion
        #region Helper Methods
        /// <summary>
        /// Returns an OutRows by OutCols array. A null or empty list marks every cell and sets the
        /// range to the full grid. Otherwise it marks wells on PlateIdx (any plate when negative)
        /// that fall inside the bounds and shrinks the range to their bounding box. For example,
        /// wells 1,2 and 2,3 give rows 1–2 and columns 2–3. If no well qualifies, the range stays
        /// inverted, with low equal to the size and high at -1.
        /// </summary>
        private static Boolean[,] BuildSelectedWellsArray(List<SelectedWell> SelectedWells, int PlateIdx, int OutRows, int OutCols, RowColRange SelectedRange)
        {
            Boolean[,] TempSelectedWells = new Boolean[OutRows, OutCols];

            if (SelectedWells == null || SelectedWells.Count < 1)
            {
                for (int i = 0; i < OutRows; i++)
                {
                    for (int j = 0; j < OutCols; j++)
                    {
                        TempSelectedWells[i, j] = true;
                    }
                }

                if (SelectedRange != null)
                {
                    SelectedRange.LowRow = SelectedRange.LowCol = 0;
                    SelectedRange.HighRow = OutRows - 1; SelectedRange.HighCol = OutCols - 1;
                }
            }
            else
            {
                if (SelectedRange != null)
                {
                    SelectedRange.LowRow = OutRows;
                    SelectedRange.LowCol = OutCols;
                    SelectedRange.HighRow = SelectedRange.HighCol = -1;
                }

                foreach (var cell in SelectedWells)
                {
                    if (PlateIdx >= 0 && cell.PlateIdx != PlateIdx)
                        continue;

                    if (cell.Row >= OutRows || cell.Col >= OutCols)
                        continue;

                    TempSelectedWells[cell.Row, cell.Col] = true;

                    if (SelectedRange != null)
                    {
                        if (cell.Row < SelectedRange.LowRow) SelectedRange.LowRow = cell.Row;
                        if (cell.Row > SelectedRange.HighRow) SelectedRange.HighRow = cell.Row;
                        if (cell.Col < SelectedRange.LowCol) SelectedRange.LowCol = cell.Col;
                        if (cell.Col > SelectedRange.HighCol) SelectedRange.HighCol = cell.Col;
                    }
                }
            }
            return TempSelectedWells;
        }

        /// <summary>
        /// Marks every well of the given plate, whatever is selected.
        /// </summary>
        private static Boolean[,] BuildEntirePlateSelectedWellsArray(Plate p)
        {
            Boolean[,] TempSelectedWells = new Boolean[p.Rows, p.Cols];

            for (int i = 0; i < p.Rows; i++)
            {
                for (int j = 0; j < p.Cols; j++)
                {
                    TempSelectedWells[i, j] = true;
                }
            }

            return TempSelectedWells;
        }

        /// <summary>
        /// Uses the current plate's index and size. Selected wells on other plates are ignored, and
        /// no range is reported.
        /// </summary>
        private static Boolean[,] BuildSelectedWellsArray(List<SelectedWell> SelectedWells)
        {
            int CurrPlateIdx = VisualMultiPlate.CurrentVPlateIdx;
            Plate plate = VisualMultiPlate.CurrentVPlate.ThePlate;
            return BuildSelectedWellsArray(SelectedWells, CurrPlateIdx, plate.Rows, plate.Cols, null);
        }

        /// <summary>
        /// Same as the overload above, but also reports the bounding box of the qualifying wells
        /// through SelectedRange.
        /// </summary>
        private static Boolean[,] BuildSelectedWellsArray(List<SelectedWell> SelectedWells, RowColRange SelectedRange)
        {
            int CurrPlateIdx = VisualMultiPlate.CurrentVPlateIdx;
            Plate plate = VisualMultiPlate.CurrentVPlate.ThePlate;
            return BuildSelectedWellsArray(SelectedWells, CurrPlateIdx, plate.Rows, plate.Cols, SelectedRange);
        }

        /// <summary>
        /// Resets every raw and data size and the cell lists before any parsing, because
        /// ParseClipboardTable only appends. Returns true when the clipboard has no data object or
        /// no formats.
        /// </summary>
        private static Boolean InitializeAndCheckForClipboardData()
        {
            InCells = new List<Cell>();
            InCellsAsStrings = new List<Cell>();
            InRawRows = 0;
            InRawCols = 0;
            InDataRows = 0;
            InDataCols = 0;

            IDataObject iData = Clipboard.GetDataObject();
            if (iData == null)
                return true;

            // Determines whether the data is in a format you can get.
            String[] formats = iData.GetFormats(false);
            if (formats.Length < 1)
                return true;

            return false;
        }

        // adds to Cells, sets InRawRows and InRawCols
        private static void ParseClipboardTable()
        {
            // the "XML Spreadsheet" format is from Excel - try to parse that first
            MemoryStream data = Clipboard.GetData(FORMAT_XMLSPREADSHEET) as MemoryStream;
            // The spreadsheet XML supplies only a column count, which can widen InRawCols beyond
            // the widest text row. The text parse runs afterwards and only raises InRawCols
            // further.
            if (data != null)
                ParseXmlDataForColumnCount(data);

            // Excel also gives us the "CSV" format, which actually delimits with tabs, hence this tortured logic
            String text = Clipboard.GetData(DataFormats.CommaSeparatedValue) as String;
            // CSV is preferred and Unicode text is the fallback; both are parsed with the same
            // separators.
            if (text == null)
                text = Clipboard.GetData(DataFormats.UnicodeText) as String;

            if (text != null && text.Length > 0)
                ParseTextData(text);
        }

        private static void ParseXmlDataForColumnCount(MemoryStream ms)
        {
            // DTDs are ignored and no resolver is set, so reading the clipboard XML loads no
            // external entities.
            XPathDocument xDoc = new XPathDocument(XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
            XPathNavigator xNav = xDoc.CreateNavigator();

            if (!xNav.MoveToFollowing("Table", "urn:schemas-microsoft-com:office:spreadsheet"))
                return;

            if (!xNav.MoveToAttribute("ExpandedColumnCount", "urn:schemas-microsoft-com:office:spreadsheet"))
                return;

            try
            {
                int val = xNav.ValueAsInt;
                if (val > InRawCols)
                    InRawCols = val;    // Add extra empty column(s) to column count
            }
            catch { }
        }

        /// <summary>
        /// Normalizes line endings, drops one trailing newline and splits into rows, then splits
        /// each row on the list-separator characters and tab. Each cell is stored both as a number
        /// or trimmed string and as raw trimmed text. For example, "Water\t10\tunit" gives string,
        /// number and string cells in InCells and three string cells in InCellsAsStrings.
        /// </summary>
        private static void ParseTextData(String text)
        {
            text = text.Replace("\r\n", "\n");
            if (text[text.Length - 1] == '\n')
                text = text.Substring(0, text.Length - 1);

            String[] rows = text.Split('\n', '\r');
            // Blank rows are counted too, since block parsing relies on them to find where each
            // fluid's data ends.
            InRawRows = rows.Count();

            for (int i = 0; i < rows.Count(); i++)
            {
                List<Char> delims = Globals.ListSeparator.ToList();
                delims.Add('\t');

                String[] cols = rows[i].Split(delims.ToArray());

                if (cols.Count() >= InRawCols)
                    InRawCols = cols.Count();

                for (int j = 0; j < cols.Count(); j++)
                {
                    // Negative numbers are kept here, so PasteWell can report them with
                    // ClipNegNotValid instead of treating them as fluid names.
                    Object cellData = TryParseDouble(cols[j], true);

                    if (cellData is Double)
                        InCells.Add(new NumberCell(i, j, (Double)cellData));
                    else
                    {
                        String s = cellData.ToString().Trim();    // This now represents fluid names ONLY
                        if (s.Length > 0)
                            InCells.Add(new StringCell(i, j, s));
                    }

                    String sAsStrings = cols[j].Trim();
                    if (sAsStrings.Length > 0)
                        InCellsAsStrings.Add(new StringCell(i, j, sAsStrings));
                }
            }
        }

        /// <summary>
        /// Returns the parsed Double, or the trimmed text when parsing fails or the value is
        /// negative and negatives are not allowed.
        /// </summary>
        private static Object TryParseDouble(String sval, Boolean AllowNegative = false)
        {
            Double NumVal;

            if (!Utils.DoubleTryParse(sval, out NumVal) || (NumVal < 0.0 && !AllowNegative))
                return sval.Trim();

            return NumVal;
        }
        #endregion
        #region Clear
        /// <summary>
        /// Clears on an STA thread with the same four-try, 250 ms retry loop as copy. Nothing
        /// reports back to the UI, so a clear that never succeeds leaves no message.
        /// </summary>
        public static void ClearClipboard()
        {
            // Using a thread and STA for clipboard access
            var thread = new System.Threading.Thread(ClearClipboard_thread) { Name = "ClearClipboard", IsBackground = true };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }
        private static void ClearClipboard_thread()
        {
            Boolean Success = false;

            try
            {
                const int NUM_TRIES = 4;
                for (int t = 0; t < NUM_TRIES; t++)
                {
                    try
                    {
                        Clipboard.Clear();
                        Success = true;
                    }
                    catch { }

                    if (Success) break;

                    System.Threading.Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception clearing clipboard:\n" + Utils.ExceptionString(ex));
            }
        }
        #endregion
    }
}
