/*
 * Builds three parts of a report through the section, column, table, row and cell writers of the
 * `Reports` class: a per-plate summary, a set of summary images, and a per-well tabular sheet.
 * Each writer follows the same order of calls: `BeginSection`, `ColumnDefsBegin`, the `ColumnDef`
 * calls, `ColumnDefsEnd`, `TableBegin`, rows built with `RowBegin`, the cell writers and `RowEnd`,
 * then `TableEnd` and `EndSection`. The sheets read shared report state filled elsewhere:
 * `PlateInfo`, `WellData` (keyed by a plate/row/column code), the fluid lists and
 * `Globals.CurrentPlates`. The image part reads `Globals.MemoryDetailDispenseSummary` and empties
 * it when it is done.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xfinium.Pdf;
using MediaColor = System.Windows.Media.Color;

namespace Bridelor
{
    public static partial class Reports
    {
        /// <summary>
        /// Writes a landscape section with one header row and then one row per entry in
        /// `PlateInfo`. The columns are plate number, name, ID, type, rows, columns, assay volume,
        /// DMSO limit and the two flag columns, plus up to three columns that depend on feature
        /// flags.
        /// </summary>
        private static void WritePlatesSheet()
        {
            BeginSection(UILocalization.GetString("S.Report.PlatesSheet"),
                0,  // landscape
                -1,
                true,
                true,
                false);

            // The column definitions must match the header cells one for one. One narrow column,
            // three of width 110 and six of width 60 give the ten fixed headers. Each optional
            // column is added under the same condition that later adds its header cell.
            ColumnDefsBegin();
            ColumnDef(NARROW_COLUMN_WIDTH);
            for (int i = 0; i < 3; i++) ColumnDef(110);
            for (int i = 0; i < 6; i++) ColumnDef(60);
            if (Globals.FeatureEnabled("DEIONIZE_OPTION_FOR_SUBPLATE")) ColumnDef(60);
            if (Globals.FeatureEnabled("PLATE_CHANGE_OPTION_FOR_SUBPLATE")) ColumnDef(60);
            // The success column needs both the `CELL_DISPENSE` feature and a protocol with
            // counted cell fluids. The header at the end of the header row and the data cell at
            // the end of each plate row test this same pair.
            if (Globals.FeatureEnabled("CELL_DISPENSE") && Globals.CurrentProtocol.HasCountedCellFluids) ColumnDef(60);
            ColumnDefsEnd();

            TableBegin();

            RowBegin();
            StringRowCell(-1, UILocalization.GetString("S.Report.Plate"), 11, false);
            StringRowCell(-1, UILocalization.GetString("S.Report.PlateName"), 10, false);
            StringRowCell(-1, UILocalization.GetString("S.Report.PlateID"), 10, false);
            StringRowCell(-1, UILocalization.GetString("S.Report.PlateType"), 11, false);
            StringRowCell(-1, UILocalization.GetString("S.Rows"), 11, false);
            StringRowCell(-1, UILocalization.GetString("S.Columns"), 11, false);
            // On screen the assay volume heading takes the current large-volume unit name as a
            // parameter. For print and PDF it uses a separate fixed string.
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.AssayVol", Units.LargeVolumeUnit.Name), 11, false);
            }
            else
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.AssayVol_print"), 11, false);
            }
            StringRowCell(-1, UILocalization.GetString("S.Report.DMSOLimit"), 11, false);
            StringRowCell(-1, UILocalization.GetString("S.Report.DontShake"), 11, false);
            StringRowCell(-1, UILocalization.GetString("S.Report.DontDispense"), 11, false);
            if (Globals.FeatureEnabled("DEIONIZE_OPTION_FOR_SUBPLATE")) StringRowCell(-1, "Deionize", 11, false);
            if (Globals.FeatureEnabled("PLATE_CHANGE_OPTION_FOR_SUBPLATE")) StringRowCell(-1, "Prompt Plate Load", 11, false);
            if (Globals.FeatureEnabled("CELL_DISPENSE") && Globals.CurrentProtocol.HasCountedCellFluids) StringRowCell(-1, "Single Cell Success %", 11, false);
            RowEnd();

            // The printed plate number comes from this counter and not from `rec.Idx`, so the
            // first entry in `PlateInfo` always shows as 1.
            int plateNumber = 0;
            foreach (ReportPlateInfo rec in PlateInfo)
            {
                RowBegin();

                NumberRowCell(-1, plateNumber + 1, 1, false);
                StringRowCell(-1, rec.Name, -1, false);
                StringRowCell(-1, rec.ID, -1, false);
                StringRowCell(-1, rec.PlateType.FullName, 1, false);
                NumberRowCell(-1, rec.PlateType.Rows, 1, false);
                NumberRowCell(-1, rec.PlateType.Cols, 1, false);
                // An assay volume of exactly zero gives an empty cell rather than a printed 0. Any
                // other value is converted from default units to the large-volume unit and then
                // rounded.
                if (rec.PlateAssayVolume != 0)
                {
                    NumberRowCell(-1, Utils.Round(Units.FromDefaultUnits(rec.PlateAssayVolume, Units.LargeVolumeUnit), RED_BOLD_CENTER_HEADER), 1, false, Units.LargeVolumeUnit.Name);
                }
                else
                {
                    StringRowCell(-1, "", 1, false);
                }

                // `PercentRowCell` receives the stored limit unchanged, so `DMSOLimit` is expected
                // to already be a fraction.
                PercentRowCell(-1, rec.DMSOLimit);
                StringRowCell(-1, rec.DontShake ? "X" : "", 1, false);
                StringRowCell(-1, rec.DontDispense ? "X" : "", 1, false);
                // `rec.Idx` indexes `Globals.CurrentPlates`, so each `PlateInfo` entry must carry
                // a valid index into that list whenever these feature columns are on.
                if (Globals.FeatureEnabled("DEIONIZE_OPTION_FOR_SUBPLATE")) StringRowCell(-1, Globals.CurrentPlates[rec.Idx].Deionize ? "Y" : "N", 1, false);
                if (Globals.FeatureEnabled("PLATE_CHANGE_OPTION_FOR_SUBPLATE")) StringRowCell(-1, Globals.CurrentPlates[rec.Idx].PromptPlateLoad ? "Y" : "N", 1, false);
                // This adds one more test beyond the header's: `DontDispense` must be false. For a
                // plate marked Don't Dispense, the row ends without a cell in the success column.
                if (Globals.FeatureEnabled("CELL_DISPENSE") && Globals.CurrentProtocol.HasCountedCellFluids && rec.DontDispense == false)
                {
                    // A stored value of -1 means there is no success figure, and the cell shows
                    // the localized N/A text instead of a percentage.
                    if (Globals.CurrentPlates[rec.Idx].single_cell_well_success_percent != -1)
                    {
                        // The stored value is on a 0–100 scale and PercentRowCell takes a
                        // fraction. For example, 87 becomes 0.87.
                        PercentRowCell(-1, Globals.CurrentPlates[rec.Idx].single_cell_well_success_percent / 100.0);
                    }
                    else
                    {
                        StringRowCell(-1, UILocalization.GetString("S.NA"), 1, false);
                    }
                }

                RowEnd();

                plateNumber++;
            }

            TableEnd();

            EndSection();
        }

        /// <summary>
        /// Waits a limited time for `Globals.PublishImage` to become true, then writes the detail
        /// and dispense summary images if it did. The held images are released in every case.
        /// </summary>
        private static void WriteResultSummaryImage()
        {
            // Write Detail and Dispense Image at here.
            int count = 0;
            // Polls the flag with a cap of five sleeps of 2000 ms each, about 10 seconds in total.
            // If the flag turns true during a sleep, the loop exits at the next check. If it is
            // still false after the fifth sleep, the images are not written.
            while (Globals.PublishImage == false)
            {
                count++;
                System.Threading.Thread.Sleep(2000);
                if (count >= 5)
                    break;
            }

            // Any exception from writing the images is printed to the console and not rethrown, so
            // the rest of the report still gets produced.
            try
            {
                if (Globals.PublishImage)
                    WriteDetailDispenseSummaryImage();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                // Runs whether the section was written, skipped or failed. The stored images are
                // disposed and the dictionary is emptied, so the next report starts with no images
                // left over.
                ClearDetailDispenseMemoryStream();
            }
        }

        /// <summary>
        /// Writes a landscape section holding every image in `Globals.MemoryDetailDispenseSummary`.
        /// The images are grouped under a heading by the prefix of each key's file name. An image
        /// taller than a page is cut into page-height strips, and each image or strip is placed as
        /// one row of its own table.
        /// </summary>
        private static void WriteDetailDispenseSummaryImage()
        {
            BeginSection(UILocalization.GetString("S.Report.DetailSummary"),
                         0,  // landscape
                         -1,
                         true,
                         true,
                         false);

            ColumnDefsBegin();
            // image left
            for (int i = 0; i < 2; i++)
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
            ColumnDefsEnd();

            // Counters per category: index 0 for Cassette, 1 for Fluid, 2 for Plate. A category's
            // heading is printed only when its first image is reached, so headings appear in the
            // dictionary's enumeration order.
            int[] count = new int[3];
            foreach (var item in Globals.MemoryDetailDispenseSummary)
            {
                // Only the file name of the key, without its extension, is tested. A key that
                // matches none of the three prefixes gets no heading and no blank line, but its
                // image is still written.
                string name = Path.GetFileNameWithoutExtension(item.Key);
                if (name.StartsWith("Cassette"))
                {
                    count[0]++;
                    if (count[0] == 1)
                    {
                        PrintLabeledText(UILocalization.GetString("S.Report.CassettesUsed"), "");
                    }
                }
                else if (name.StartsWith("Fluid"))
                {
                    // The blank line comes before the heading check. Each Fluid or Plate image,
                    // including the first, is therefore preceded by a blank line, while Cassette
                    // images are not.
                    PDF.BlankLine();
                    count[1]++;
                    if (count[1] == 1)
                    {
                        PrintLabeledText(UILocalization.GetString("S.Main.ViewDispensed"), "");
                    }
                }
                else if (name.StartsWith("Plate"))
                {
                    PDF.BlankLine();
                    count[2]++;
                    if (count[2] == 1)
                    {
                        PrintLabeledText(UILocalization.GetString("S.Report.PlateUsed"), "");
                    }
                }

                // A new `Bitmap` is built from the stored value and disposed at the end of this
                // iteration. The stored values are disposed separately by
                // `ClearDetailDispenseMemoryStream`.
                Bitmap bitMap = new Bitmap(item.Value);
                // Page heights in the image, rounded up. For example, a height of 2500 on a
                // page of 1000 gives 3, so the image is cut into three strips of 833 each.
                var split_count = (int)Math.Ceiling((double)bitMap.Height / PDF.PageHeight);
                // An image taller than a page is cut into strips no taller than a page, each one
                // row in its own table. A shorter image goes in as one row in its own table.
                if (bitMap.Height > PDF.PageHeight)
                {
                    // The image is split with one column and `split_count` rows, so each strip has
                    // the full width and a height of the image height divided by `split_count`,
                    // using integer division.
                    Bitmap[] bitmaps = SplitBitmap(bitMap, 1, split_count);
                    foreach (var bitmap in bitmaps)
                    {
                        TableBegin();
                        RowBegin();
                        PDF.AddGraphicRowData(0, bitmap, 1);
                        RowEnd();
                        TableEnd();

                        bitmap.Dispose();
                    }

                    foreach (var bitmap in bitmaps)
                    {
                        bitmap.Dispose();
                    }
                }
                else
                {
                    TableBegin();

                    RowBegin();

                    PDF.AddGraphicRowData(0, bitMap, 1);

                    RowEnd();
                    TableEnd();
                }

                // Disposes the bitmap built for this entry once its rows have been added.
                bitMap.Dispose();
            }

            EndSection();
        }

        /// <summary>
        /// Disposes every value in `Globals.MemoryDetailDispenseSummary` and then clears it. No
        /// caller may use those values after this call.
        /// </summary>
        private static void ClearDetailDispenseMemoryStream()
        {
            foreach (var bitmap in Globals.MemoryDetailDispenseSummary.Values)
            {
                bitmap.Dispose();
            }
            Globals.MemoryDetailDispenseSummary.Clear();
        }

        /// <summary>
        /// Compares only the first character of the last backslash-separated segment of each path.
        /// For example, `a\Cassette1.png` and `b\Cassette2.png` match on 'C', while `a\Fluid1.png`
        /// and `a\Plate1.png` do not. A path ending in a backslash leaves an empty last segment,
        /// and indexing it throws `IndexOutOfRangeException`.
        /// </summary>
        private static bool SameCategoryImage(string previousFile, string currentFile)
        {
            var pre_words = previousFile.Split('\\');
            var cur_words = currentFile.Split('\\');
            if (pre_words[pre_words.Length - 1][0].Equals(cur_words[cur_words.Length - 1][0]))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Cuts the bitmap into a grid of `numColumns` by `numRows` tiles. The tiles are returned
        /// in row-major order, each cloned with the source pixel format. The caller owns the tiles
        /// and must dispose them. A zero column or row count makes the divisions throw
        /// `DivideByZeroException`.
        /// </summary>
        public static Bitmap[] SplitBitmap(Bitmap bitmap, int numColumns, int numRows)
        {
            int tileWidth = bitmap.Width / numColumns;
            // Integer division drops any remainder. For a height of 2500 split into 3 rows, the
            // tiles start at 0, 833 and 1666 and cover pixel rows 0 to 2498, so row 2499 is in no
            // tile.
            int tileHeight = bitmap.Height / numRows;
            Bitmap[] tiles = new Bitmap[numColumns * numRows];
            int currentY = 0;
            int currentX = 0;
            int tileIndex = 0;
            for (int row = 0; row < numRows; row++)
            {
                for (int col = 0; col < numColumns; col++)
                {
                    // Each tile's origin is computed from its grid position, not accumulated, so
                    // every tile has exactly `tileWidth` by `tileHeight` pixels.
                    currentX = col * tileWidth;
                    currentY = row * tileHeight;
                    Rectangle tileRectangle = new Rectangle(currentX, currentY, tileWidth, tileHeight);
                    Bitmap tile = bitmap.Clone(tileRectangle, bitmap.PixelFormat);
                    tiles[tileIndex] = tile;
                    tileIndex++;
                }
            }
            return tiles;
        }

        /// <summary>
        /// Writes a portrait section with one header row and then one row per well of every plate
        /// not marked Don't Dispense. Each well row holds the well's contents, its primary
        /// concentration or count, a concentration or count per fluid, the composite volume, a
        /// volume per fluid, the total well volume and a DMSO percentage.
        /// </summary>
        private static void WriteTabularSheet()
        {
            BeginSection(UILocalization.GetString("S.Report.TabularSheet"),
              1,  // portrait
              -1,
              false,
              false,
              false);

            // The fixed definitions are 1 + 1 + 6 + 1 + 1 + 1 = 11, and the loop adds three more
            // plus the two dispensed counts. Fourteen fixed columns cover the eleven leading
            // headers and the three single columns: composite volume, total well volume and DMSO
            // %.
            ColumnDefsBegin();
            ColumnDef(100);

            ColumnDef(NARROW_COLUMN_WIDTH);

            for (int i = 0; i < 6; i++)
                ColumnDef(70);

            ColumnDef(100);
            ColumnDef(100);
            ColumnDef(NARROW_COLUMN_WIDTH);

            for (int i = 0; i < DispensedCountNoBackfill + DispensedCountWithBackfill + 3; i++)
                ColumnDef(100);

            ColumnDefsEnd();

            TableBegin();

            // column positions of specific columns (0-based)
            int firstConcColumn,
                firstVolColumn,
                compVolColumn;

            // These positions are set while the header row is written. The data cells then use
            // them to address their columns directly rather than relying on write order.
            firstConcColumn = 0;
            firstVolColumn = 0;
            compVolColumn = 0;

            RowBegin();

            int column = 0;

            // Eleven fixed headers come first, so `firstConcColumn` always ends up as 11.
            StringRowCell(column++, UILocalization.GetString("S.Report.PlateID"), 10, false);
            StringRowCell(column++, UILocalization.GetString("S.Report.Plate"), 11, false);
            StringRowCell(column++, UILocalization.GetString("S.Report.Well"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.Row"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.Col"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.OrigWell"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.OrigRow"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.OrigCol"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.WellContents"), 10, false);
            // The heading names concentration or count only when the report includes counts.
            StringRowCell(column++, UILocalization.GetString(IncludesCounts ? "S.Report.ConcOrCount" : "S.Report.SingleFluidConcentration"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Units"), 11, true);

            // header for concentration columns, one per fluid
            firstConcColumn = column;
            foreach (Fluid f in ReportFluidsByListOrder)
            {
                // This filter must stay identical to the one in the per-well concentration loop.
                // That loop counts its column offset over the same fluids in the same list order.
                if (f.NoDispense || f.IsBackfillOrFake) continue;

                // A fluid with no stock concentration shows the N/A text in place of a unit name
                // in its header.
                string unitName = f.NoStockConc ? UILocalization.GetString("S.NA") : Units.CurrentConcentrationOrCountUnit(f).Name;
                // The style number is the header style base offset by the fluid's dispense index,
                // so each fluid's header gets its own style. Data cells use the same index with
                // the center or left style base.
                StringRowCell(column++, UILocalization.GetStringWithParameters(f.IsCellClass ? "S.Report.CountFluid" : "S.Report.ConcFluid", new object[] { unitName, f.Name }), HeaderFluidStyleStart + f.DispenseIdx, true);
            }

            // header for the composite volume column after concentration columns
            StringRowCell(column++, UILocalization.GetStringWithParameter("S.Report.VolComposite", VolumeUnit.Name), 11, true);

            // header for individual fluid volume columns
            firstVolColumn = column;
            foreach (Fluid f in ReportFluidsByListOrder)
            {
                // This filter skips only `NoDispense` fluids. Backfill and fake fluids therefore
                // get volume columns but no concentration columns. For example, two ordinary
                // fluids and one backfill give concentration columns 11–12, composite at 13,
                // volumes at 14–16, total at 17 and DMSO at 18.
                if (f.NoDispense) continue;

                StringRowCell(column++, UILocalization.GetStringWithParameters("S.Report.VolFluid", new object[] { VolumeUnit.Name, f.Name }), HeaderFluidStyleStart + f.DispenseIdx, true);
            }

            // header for the composite volume at end of volume columns
            compVolColumn = column;
            // The DMSO column is written right after this one, so the data rows address it as
            // `compVolColumn + 1`.
            StringRowCell(column++, UILocalization.GetStringWithParameter("S.Report.TotalWellVolComposite", VolumeUnit.Name), 11);

            // header for compound DMSO %
            StringRowCell(column++, UILocalization.GetString("S.Report.DMSOPct"), 11);

            RowEnd();

            // plates
            for (int plate = 0; plate < PlateQty; plate++)
            {
                // Plates marked Don't Dispense produce no rows at all. The loop still uses the
                // plate's real index, so `PRC` and `Globals.CurrentPlates` stay aligned for the
                // other plates.
                if (PlateInfo[plate].DontDispense == true) continue;

                // wells
                for (int row = 0; row < PlateInfo[plate].Rows; row++)
                {
                    for (int col = 0; col < PlateInfo[plate].Cols; col++)
                    {
                        Well thisWell = Globals.CurrentPlates[plate].Wells[row, col];
                        // For a randomized well, the well actually placed at this location
                        // replaces it. Here that well is read only for its `JunkWell` flag; the
                        // report data is still looked up by the location's `PRC`.
                        if (thisWell.IsRandomized == true) thisWell = thisWell.RandomizedWellAtThisLocation;
                        bool junkWell = thisWell.JunkWell;

                        RowBegin();

                        // `PRC` combines plate, row and column into the single key used by
                        // `WellData`.
                        int PRC = Utils.MakePRC(plate, row, col);
						// Called right after `RowBegin`, so whatever it writes comes before the
						// contents cell that follows it.
						WriteDetailPlateRowCol(plate, row, col, PRC);

                        // prepare all action for this well

                        // various preparations
                        int priDispenseIdx = -1;  // dispense index for primary fluid
                        int priCscStyle = -1;     // single CSC fluid's dispnse index, or -1
                        int numFluids = 0;  // number of fluid components in this well
                        double totalWellVol = 0.0;  // total fluid volume just for this well, in default units, excludes assay volume

                        double totalWellVolWithAssay = 0.0;  // total fluid volume just for this well, in default units, including assay volume
                        double concConfirmVol = 0.0;
                        // Despite its name, this holds the desired cell count returned by
                        // `TotalCellsDesired`, and the tests below compare it with 1.
                        double wellSuccessPrecent = 0.0;
                        string wellQuality = "";
                        Fluid thisFluid = null;

                        WellReportData wellData;
                        // A well with no entry keeps every default. `totalWellVol` stays 0, so the
                        // writing block is skipped and the unassigned `wellData` is never read.
                        if (WellData.TryGetValue(PRC, out wellData))
                        {
                            priDispenseIdx = wellData.FluidDispenseIdx();  // may be -1 if no fluid
							priCscStyle = wellData.FluidDispenseIdx(true);

                            numFluids = wellData.FluidQty(true);

                            totalWellVol = wellData.TotalVolumeDispensed(-1, false, false);  // does not include assay volume
                            totalWellVolWithAssay = wellData.TotalVolumeDispensed(-1, false, true);  // includes assay volume

                            // Only a non-negative index picks a primary fluid. Otherwise
                            // `thisFluid` stays null and the contents cell falls back to the fluid
                            // count.
                            if (priCscStyle >= 0)
                            {
                                thisFluid = ReportFluidsByDispenseIdx[priCscStyle];

                                // For counted cell fluids, `concConfirmVol` holds the number of
                                // cells dispensed, and `wellQuality` is built from the quality
                                // code and the desired count. Every branch sets a non-empty text,
                                // either "Junk well", a status or the count.
                                if (thisFluid.IsCountedCellClass)
                                {
                                    concConfirmVol = wellData.TotalCellsDispensed(priCscStyle);
                                    wellSuccessPrecent = wellData.TotalCellsDesired(priCscStyle);
                                    int qualityCode = (int)wellData.TotalCellsQuality(priCscStyle);
                                    // Example: quality code 3 skips this first branch. With one
                                    // cell desired and two dispensed, the next branch gives
                                    // "Non-single cell". With one desired and one dispensed, the
                                    // final branch gives "1".
                                    if (qualityCode > 0 && qualityCode != 3 && qualityCode != 10 && wellSuccessPrecent != 1)
                                    {
                                        wellQuality = junkWell ? "Junk well" : "Non cell";
                                    }
                                    else if (concConfirmVol != wellSuccessPrecent && wellSuccessPrecent == 1)
                                    {
                                        wellQuality = junkWell ? "Junk well" : "Non-single cell";
                                    }
                                    else if (concConfirmVol != wellSuccessPrecent && wellSuccessPrecent != 1)
                                    {
                                        wellQuality = junkWell ? "Junk well" : concConfirmVol.ToString();
                                    }
                                    else
                                    {
                                        wellQuality = junkWell ? "Junk well" : concConfirmVol.ToString();
                                    }
                                }
                                else
                                {
                                    double thisWellFluidSum = wellData.TotalVolumeDispensed(priCscStyle, false, false);
                                    // The denominator is the plate's assay volume plus every
                                    // dispensed volume in the well. For example, an assay of 50
                                    // plus dispenses of 0.3 and 0.2 gives 50.5, in default units.
                                    double primaryWellTotalVolume = PlateInfo[plate].PlateAssayVolume + wellData.CopyAndCombineDispensed().Sum(item => item.VolumeDispensed);
                                    concConfirmVol = Utils.Vol2ConcOrCount(thisWellFluidSum, thisFluid, primaryWellTotalVolume);
                                }
                            }
                        }

                        #region write report
                        // Wells with no dispensed volume get a row holding only what
                        // `WriteDetailPlateRowCol` wrote.
                        if (totalWellVol > 0)
                        {
                            // write cells
                            if (thisFluid != null)
                            {
                                // The primary fluid's name is shown when there is one. Otherwise
                                // the contents cell shows how many fluids the well holds.
                                StringRowCell(-1, thisFluid.Name, LeftFluidStyleStart + priCscStyle);
                            }
                            else if (numFluids > 0)
                            {
                                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.NFluids", numFluids));
                            }

                            if (thisFluid != null)
                            {
                                // A fluid that hides its concentration or count still gets an
                                // empty styled cell, which keeps the units column in place.
                                if (!thisFluid.ShowConcCount)
                                {
                                    StringRowCell(-1, "", CenterFluidStyleStart + priCscStyle);
                                }
                                else if (wellQuality == "")
                                {
                                    NumberRowCell(-1, Utils.Round(Units.FromDefaultUnits(concConfirmVol, Units.CurrentConcentrationOrCountUnit(thisFluid)), RED_BOLD_CENTER_HEADER), CenterFluidStyleStart + priCscStyle);

                                    var unit = Units.CurrentConcentrationOrCountUnit(thisFluid);
                                    StringRowCell(-1, unit.Name, CenterFluidStyleStart + priCscStyle);
                                }
                                else
                                {
                                    if (wellQuality == "Junk well" || wellQuality == "Non cell" || wellQuality == "Non-single cell")
                                    {
                                        // Style 1 is used for junk wells, and the fluid's center
                                        // style otherwise.
                                        StringRowCell(-1, wellQuality, junkWell ? 1 : CenterFluidStyle(priCscStyle));  // red because failed dispensed
                                    }
                                    else
                                    {
                                        // The count text is parsed as an integer. Text that cannot
                                        // be parsed, such as a count with a fractional part, falls
                                        // back to a plain text cell in style 1.
                                        try
                                        {
                                            NumberRowCell(-1, int.Parse(wellQuality), CenterFluidStyleStart + priCscStyle, false);
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine(ex.ToString());
                                            StringRowCell(-1, wellQuality, 1);  // red because failed dispensed
                                        }

                                    }

                                    // Counted cells have no unit, so the units column is left
                                    // blank here.
                                    StringRowCell(-1, "", CenterFluidStyleStart + priCscStyle);
                                }
                            }

                            // write the conc or count for each fluid
                            int column2 = 0;
                            double wellSuccess;

                            foreach (Fluid f in ReportFluidsByListOrder)
                            {
                                // Fluids with ShowConcCount off still take their concentration
                                // column, written empty.
                                if (f.NoDispense || f.IsBackfillOrFake) continue;

                                // compute conc or count, including handling of double units
                                double thisWellFluidSum;
                                int qualityCode = -1;
                                string qualityMesg = "";
                                // Each counted cell fluid gets a text result in `qualityMesg`, so
                                // it never reaches the numeric path below. Zero cells with quality
                                // code 0 on a non-junk well gives "0".
                                if (f.IsCountedCellClass)
                                {
                                    thisWellFluidSum = wellData.TotalCellsDispensed(f.DispenseIdx);
                                    wellSuccess = wellData.TotalCellsDesired(f.DispenseIdx);

                                    qualityCode = (int)wellData.TotalCellsQuality(f.DispenseIdx);
                                    if (qualityCode == 0 && thisWellFluidSum == 0 && !junkWell)
                                        qualityMesg = thisWellFluidSum.ToString();
                                    else
                                        if (qualityCode > 0 && qualityCode != 3 && qualityCode != 10 && wellSuccessPrecent != 1)
                                    {
                                        qualityMesg = junkWell ? "Junk well" : "Non cell";
                                    }
                                    else if (thisWellFluidSum != wellSuccessPrecent && wellSuccessPrecent == 1)
                                    {
                                        qualityMesg = junkWell ? "Junk well" : "Non-single cell";
                                    }
                                    else if (thisWellFluidSum != wellSuccess && f == thisFluid && wellSuccessPrecent != 1)
                                    {
                                        qualityMesg = junkWell ? "Junk well" : thisWellFluidSum.ToString();
                                    }
                                    else
                                    {
                                        qualityMesg = junkWell ? "Junk well" : thisWellFluidSum.ToString();
                                    }
                                }
                                else
                                {
                                    double fluidVol = wellData.TotalVolumeDispensed(f.DispenseIdx, false, false);  // does not include assay volume
                                    double primaryWellTotalVolume = PlateInfo[plate].PlateAssayVolume + wellData.CopyAndCombineDispensed().Sum(item => item.VolumeDispensed);
                                    // Uses the same denominator as the primary fluid's
                                    // calculation: plate assay volume plus all dispensed volumes.
                                    thisWellFluidSum = Utils.Vol2ConcOrCount(fluidVol, f, primaryWellTotalVolume);
                                }

                                if (!f.ShowConcCount)
                                {
                                    StringRowCell(firstConcColumn + column2, "", CenterFluidStyleStart + f.DispenseIdx);
                                }
                                else
                                if (qualityMesg == "")
                                {
                                    thisWellFluidSum = Utils.Round(Units.FromDefaultUnits(thisWellFluidSum, Units.CurrentConcentrationOrCountUnit(f)), RED_BOLD_CENTER_HEADER);

                                    // When the fluid has a dispense note, the cell becomes text:
                                    // the number, a space, then the note's text. Otherwise it is
                                    // written as a number.
                                    DISPENSE_NOTE dnote = wellData.FirstNote(wellData, f.DispenseIdx);
                                    if (dnote != DISPENSE_NOTE.None)
                                    {
                                        string dispenseVol = NumberAsString(thisWellFluidSum);
                                        StringRowCell(firstConcColumn + column2, dispenseVol + ' ' + Note(dnote), CenterFluidStyleStart + f.DispenseIdx);
                                    }
                                    else
                                    {
                                        NumberRowCell(firstConcColumn + column2, thisWellFluidSum, CenterFluidStyleStart + f.DispenseIdx);
                                    }
                                }
                                else
                                {
                                    // A status on either this fluid or the well as a whole makes
                                    // the cell text. A well marked Non-single cell therefore shows
                                    // this fluid's count as plain text.
                                    if (qualityMesg == "Junk well" || qualityMesg == "Non cell" || qualityMesg == "Non-single cell" ||
                                        wellQuality == "Junk well" || wellQuality == "Non-single cell" || wellQuality == "Non cell")
                                    {
                                        StringRowCell(firstConcColumn + column2, qualityMesg, junkWell ? 1 : CenterFluidStyle(f.DispenseIdx));  // red because failed dispensed
                                    }
                                    else
                                    {
                                        NumberRowCell(firstConcColumn + column2, qualityMesg, CenterFluidStyleStart + f.DispenseIdx, false);
                                    }
                                }

                                column2++;
                            }

                            // composite volume
                            NumberRowCell(firstVolColumn - 1, Utils.Round(Units.FromDefaultUnits(totalWellVol, VolumeUnit), RED_BOLD_CENTER_HEADER), CenterFluidStyle(priDispenseIdx), false);

                            // individual fluid volumes
                            column2 = 0;
                            foreach (Fluid f in ReportFluidsByListOrder)
                            {
                                if (f.NoDispense) continue;

                                double fluidVol = wellData.TotalVolumeDispensed(f.DispenseIdx, false, false);  // does not include assay volume

                                // A fluid with no volume in this well leaves its cell empty, but
                                // `column2` still advances so the later fluids stay under their
                                // headers.
                                if (fluidVol > 0)
                                {
                                    fluidVol = Utils.Round(Units.FromDefaultUnits(fluidVol, VolumeUnit), RED_BOLD_CENTER_HEADER);
                                    NumberRowCell(firstVolColumn + column2, fluidVol, CenterFluidStyleStart + f.DispenseIdx);
                                }

                                column2++;
                            }

                            // final volume, compound DMSO%, compound concentration
                            double totalVolumeCompVol = PlateInfo[plate].PlateAssayVolume + totalWellVol;

                            NumberRowCell(compVolColumn, Utils.Round(Units.FromDefaultUnits(totalVolumeCompVol, VolumeUnit), RED_BOLD_CENTER_HEADER), 1);
                            // `PercentRowCell` takes a fraction, here the well volume including
                            // assay divided by `wellData.TotalVolumeIncludingAssay`.
                            PercentRowCell(compVolColumn + 1, totalWellVolWithAssay / wellData.TotalVolumeIncludingAssay);
                        }
                        #endregion

                        RowEnd();
                    }  // col
                }  // row
            }  // plate

            TableEnd();

            EndSection();
        }

        /// <summary>
        /// Writes a portrait per-well tabular sheet with the same plate and well loops as
        /// `WriteTabularSheet`, but with a different column set. There is no units column; a
        /// FluidVol column follows the composite volume. Concentrations are computed over
        /// `wellData.TotalVolumeIncludingAssay`, and no cell quality or dispense notes are shown.
        /// </summary>
        private static void WriteTabularSheet_old()
        {
            BeginSection(UILocalization.GetString("S.Report.TabularSheet"),
              1,  // portrait
              -1,
              false,
              false,
              false);

            ColumnDefsBegin();
            ColumnDef(100);

            ColumnDef(NARROW_COLUMN_WIDTH);

            for (int i = 0; i < 6; i++)
                ColumnDef(70);

            // The fixed definitions are 1 + 1 + 6 = 8, and 6 more make 14. These cover the ten
            // leading headers plus the composite, FluidVol, total and DMSO columns.
            for (int i = 0; i < DispensedCountNoBackfill + DispensedCountWithBackfill + 6; i++)
                ColumnDef(100);

            ColumnDefsEnd();

            TableBegin();

            // column positions of specific columns (0-based)
            int firstConcColumn,
                firstVolColumn,
                compVolColumn;

            firstConcColumn = 0;
            firstVolColumn = 0;
            compVolColumn = 0;

            RowBegin();

            int column = 0;

            StringRowCell(column++, UILocalization.GetString("S.Report.PlateID"), 10, false);
            StringRowCell(column++, UILocalization.GetString("S.Report.Plate"), 11, false);
            StringRowCell(column++, UILocalization.GetString("S.Report.Well"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.Row"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.Col"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.OrigWell"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.OrigRow"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.OrigCol"), 11, true);
            StringRowCell(column++, UILocalization.GetString("S.Report.FluidContents"), 10, false);
            StringRowCell(column++, UILocalization.GetString(IncludesCounts ? "S.Report.ConcOrCount" : "S.Concentration"), 11, true);

            // header for concentration columns, one per fluid
            firstConcColumn = column;
            foreach (Fluid f in ReportFluidsByListOrder)
            {
                if (f.NoDispense || f.IsBackfillOrFake) continue;

                string unitName = f.NoStockConc ? UILocalization.GetString("S.NA") : Units.CurrentConcentrationOrCountUnit(f).Name;
                StringRowCell(column++, UILocalization.GetStringWithParameters(f.IsCellClass ? "S.Report.CountFluid" : "S.Report.ConcFluid", new object[] { unitName, f.Name }), HeaderFluidStyleStart + f.DispenseIdx, true);
            }

            // header for the composite volume column after concentration columns
            StringRowCell(column++, UILocalization.GetStringWithParameter("S.Report.VolComposite", VolumeUnit.Name), 11, true);

            // Because this extra column sits between the composite column and the volume columns,
            // the composite column is `firstVolColumn - 2` and this one is `firstVolColumn - 1`.
            StringRowCell(column++, UILocalization.GetStringWithParameter("S.Report.FluidVol", VolumeUnit.Name), 11, true);

            // header for individual fluid volume columns
            firstVolColumn = column;
            foreach (Fluid f in ReportFluidsByListOrder)
            {
                if (f.NoDispense) continue;

                StringRowCell(column++, UILocalization.GetStringWithParameters("S.Report.VolFluid", new object[] { VolumeUnit.Name, f.Name }), HeaderFluidStyleStart + f.DispenseIdx, true);
            }

            // header for the composite volume at end of volume columns
            compVolColumn = column;
            StringRowCell(column++, UILocalization.GetStringWithParameter("S.Report.TotalWellVolComposite", VolumeUnit.Name), 11, false);

            // header for compound DMSO %
            StringRowCell(column++, UILocalization.GetString("S.Report.DMSOPct"), 11, false);

            RowEnd();

            // plates
            for (int plate = 0; plate < PlateQty; plate++)
            {
                if (PlateInfo[plate].DontDispense == true) continue;

                // wells
                for (int row = 0; row < PlateInfo[plate].Rows; row++)
                    for (int col = 0; col < PlateInfo[plate].Cols; col++)
                    {
                        RowBegin();

                        int PRC = Utils.MakePRC(plate, row, col);
						WriteDetailPlateRowCol(plate, row, col, PRC);

                        // prepare all action for this well

                        // various preparations
                        int primaryDispenseIdx = -1,       // dispense index for the first fluid found, or -1
                            singleCellSelectionIdx = -1;   // dispense index for the single cell well selection fluid, or -1

                        int numFluids = 0;                 // number of fluid components in this well

                        double totalWellVol = 0,           // total fluid volume just for this well, in default units, excludes assay volume
                                    totalWellVolWithAssay = 0;     // total fluid volume just for this well, in default units, including assay volume

                        double primaryConcOrCount = 0;     // first fluid conc
                        Fluid primaryFluid = null;

                        // get the well data
                        WellReportData wellData;
                        // A well with no entry leaves `totalWellVol` at 0, so the writing block is
                        // skipped and `wellData` is never read.
                        if (WellData.TryGetValue(PRC, out wellData))
                        {
                            primaryDispenseIdx = wellData.FluidDispenseIdx();  // may be -1 if no fluid
							singleCellSelectionIdx = wellData.FluidDispenseIdx(true);

                            numFluids = wellData.FluidQty(true);

                            totalWellVol = wellData.TotalVolumeDispensed(-1, false);  // does not include assay volume
                            totalWellVolWithAssay = wellData.TotalVolumeDispensed(-1, false, true);  // includes assay volume

                            if (singleCellSelectionIdx >= 0)
                            {
                                // Counted cell fluids give a cell count. Other fluids give a
                                // concentration over the well's total volume including assay.
                                primaryFluid = ReportFluidsByDispenseIdx[singleCellSelectionIdx];

                                if (primaryFluid.IsCountedCellClass)
                                    primaryConcOrCount = wellData.TotalCellsDispensed(singleCellSelectionIdx);
                                else
                                    primaryConcOrCount = Utils.Vol2ConcOrCount(wellData.TotalVolumeDispensed(singleCellSelectionIdx, false), primaryFluid, wellData.TotalVolumeIncludingAssay);
                            }
                        }

                        #region write report
                        if (totalWellVol > 0)
                        {
                            // write cells
                            if (primaryFluid != null)
                            {
                                StringRowCell(-1, primaryFluid.Name, LeftFluidStyleStart + singleCellSelectionIdx);
                            }
                            else if (numFluids > 0)
                            {
                                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.NFluids", numFluids));
                            }

                            if (primaryFluid != null)
                            {
                                if (!primaryFluid.ShowConcCount)
                                {
                                    StringRowCell(-1, "", CenterFluidStyleStart + singleCellSelectionIdx);
                                }
                                else
                                {
                                    NumberRowCell(-1, Utils.Round(Units.FromDefaultUnits(primaryConcOrCount, Units.CurrentConcentrationOrCountUnit(primaryFluid)), RED_BOLD_CENTER_HEADER), CenterFluidStyleStart + singleCellSelectionIdx);
                                }
                            }

                            // write the conc or count for each fluid
                            double thisWellFluidSum;
                            int column2 = 0;

                            foreach (Fluid f in ReportFluidsByListOrder)
                            {
                                if (f.NoDispense || f.IsBackfillOrFake || !f.ShowConcCount) continue;

                                // compute conc or count, including handling of double units
                                if (f.IsCountedCellClass)
                                    thisWellFluidSum = wellData.TotalCellsDispensed(f.DispenseIdx);
                                else
                                    thisWellFluidSum = Utils.Vol2ConcOrCount(wellData.TotalVolumeDispensed(f.DispenseIdx, false), f, wellData.TotalVolumeIncludingAssay);

                                // A zero or negative result leaves the cell empty, while `column2`
                                // still advances.
                                if (thisWellFluidSum > 0)
                                {
                                    if (!f.ShowConcCount)
                                    {
                                        StringRowCell(firstConcColumn + column2, "", CenterFluidStyleStart + f.DispenseIdx);
                                    }
                                    else
                                    {
                                        thisWellFluidSum = Utils.Round(Units.FromDefaultUnits(thisWellFluidSum, Units.CurrentConcentrationOrCountUnit(f)), RED_BOLD_CENTER_HEADER);

                                        DISPENSE_NOTE dnote = wellData.FirstNote(wellData, f.DispenseIdx);
                                        NumberRowCell(firstConcColumn + column2, thisWellFluidSum, CenterFluidStyleStart + f.DispenseIdx);

                                    }
                                }

                                column2++;
                            }

                            // composite volume
                            NumberRowCell(firstVolColumn - 2, Utils.Round(Units.FromDefaultUnits(totalWellVol, VolumeUnit), RED_BOLD_CENTER_HEADER), CenterFluidStyle(primaryDispenseIdx), false);

                            // Written only when positive. It goes into the FluidVol column,
                            // converted with `VolumeUnit` and styled with the selected fluid's
                            // center style.
                            if (primaryConcOrCount > 0)
                            {
                                NumberRowCell(firstVolColumn - 1, Utils.Round(Units.FromDefaultUnits(primaryConcOrCount, VolumeUnit), RED_BOLD_CENTER_HEADER), CenterFluidStyleStart + singleCellSelectionIdx);
                            }

                            // individual fluid volumes
                            column2 = 0;
                            // Uses the same filter and order as the volume headers, so each volume
                            // lands under its own fluid's column.
                            foreach (Fluid f in ReportFluidsByListOrder)
                            {
                                if (f.NoDispense) continue;

                                double fluidVol = wellData.TotalVolumeDispensed(f.DispenseIdx, false, false);  // does not include assay volume

                                if (fluidVol > 0)
                                {
                                    fluidVol = Utils.Round(Units.FromDefaultUnits(fluidVol, VolumeUnit), RED_BOLD_CENTER_HEADER);
                                    DISPENSE_NOTE dnote = wellData.FirstNote(wellData, f.DispenseIdx);
                                    NumberRowCell(firstVolColumn + column2, fluidVol, CenterFluidStyleStart + f.DispenseIdx);
                                }

                                column2++;
                            }

                            // final volume, compound DMSO%, compond concentration
                            double totalVolumeCompVol = PlateInfo[plate].PlateAssayVolume + totalWellVol;

                            // The total column uses the plate's assay volume plus the dispensed
                            // volume, and the next column gets the percentage as a fraction, as in
                            // `WriteTabularSheet`.
                            NumberRowCell(compVolColumn, Utils.Round(Units.FromDefaultUnits(totalVolumeCompVol, VolumeUnit), RED_BOLD_CENTER_HEADER), 1);
                            PercentRowCell(compVolColumn + 1, totalWellVolWithAssay / wellData.TotalVolumeIncludingAssay);
                        }
                        #endregion

                        RowEnd();
                    }  // col
            }  // plate

            TableEnd();

            EndSection();
        }
    }
}
