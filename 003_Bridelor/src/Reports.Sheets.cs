/*
 * Writes report sheets through shared row and cell writers: a per-plate grid holding one chosen
 * quantity per well, a summary of run settings, and a fluids sheet made of tables of fluids,
 * dispense heads, per-well units, cassettes and plates. Tables are built by calling RowBegin, then
 * one cell writer per column, then RowEnd, between TableBegin and TableEnd, with widths declared
 * between ColumnDefsBegin and ColumnDefsEnd where a layout needs them. Print or PDF output and
 * other output differ through IsPrintOrPDF and NotPrintOrPDF, which drop, narrow or rename
 * columns. Per-well values come from WellData under a combined plate, row and column key.
 * Per-fluid styling offsets a base style by the fluid's dispense index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bridelor
{
    public static partial class Reports
    {        
        /// <summary>
        /// Writes one grid sheet for a plate. A header row holds the title and the 1-based column
        /// numbers, then each plate row is headed by its letter and has one cell per well holding
        /// the value that SheetType selects. FluidOrAll limits the values to one fluid; null means
        /// all fluids combined, passes DispIdx -1 to the WellReportData queries and gives the
        /// composite title. A well without WellData, or whose value is absent for the sheet, gets
        /// no cell.
        /// </summary>
        private static void WriteStandardGrid(int PlateIdx, StandardSheets SheetType, Fluid FluidOrAll)
        {
            // -1 for whole plate
            int DispIdx = FluidOrAll == null ? -1 : FluidOrAll.DispenseIdx;
            // Passed to TotalVolumeDispensed as its second argument on the volume and
            // concentration sheets; it is true only when a single fluid marked NoDispense is being
            // reported.
            bool DonDispWells = FluidOrAll != null && FluidOrAll.NoDispense;
            string title = (FluidOrAll == null) ? UILocalization.GetString("S.Report.Composite") : FluidOrAll.Name;

            RowBegin();
            string TitleStr = title;
            // The composite title never gets a unit suffix. For one fluid, a volume sheet turns
            // the fluid name into that name followed by the current volume unit name in
            // parentheses; sheet types with no case here keep the bare name.
            if (FluidOrAll != null)
                switch (SheetType)
                {
                    // Both time sheets keep the bare fluid name.
                    case StandardSheets.Time: // nothing special
                    case StandardSheets.DispTime:
                        break;

                    case StandardSheets.Concentration:
                    case StandardSheets.NoDispConcentration:
                        // When the fluid hides its concentration or count, the parentheses hold
                        // the localized not-available text instead of a unit name.
                        TitleStr += " (" + (FluidOrAll.ShowConcCount ? Units.CurrentConcentrationOrCountUnit(FluidOrAll).Name : UILocalization.GetString("S.NA")) + ")";
                        break;

                    case StandardSheets.Volume:
                    case StandardSheets.NoDispVolume:
                        TitleStr += " (" + Units.CurrentVolumeUnit.Name + ")";
                        break;

                    case StandardSheets.DispErr:
                        TitleStr += " (%)";
                        break;

                }

            // The title goes in the corner cell above the row letters. A single fluid takes its
            // own header style, HeaderFluidStyleStart plus its dispense index, while the composite
            // title uses the fixed red bold style.
            StringRowCell(-1, TitleStr, DispIdx < 0 ? (int)FontStyles.RedBoldCenter : HeaderFluidStyleStart + DispIdx, false);
            // Column headers are numbered from 1, so a 12-column plate gets headers 1 to 12.
            for (int C = 0; C < PlateInfo[PlateIdx].Cols; C++)
            {
                NumberRowCell(-1, C + 1, (int)FontStyles.RedBoldCenter, false, null); // column header
            }
            RowEnd();

            for (int R = 0; R < PlateInfo[PlateIdx].Rows; R++)
            {
                RowBegin();
                // The first cell of every row is the row letter, so data columns start at position
                // 1, which is why the explicit positions below are C + 1.
                StringRowCell(-1, Utils.RowLetters(R), (int)FontStyles.RedBoldCenter, false);
                // True while no earlier well in this row has been skipped, and every cell is then
                // written with column -1. After the first skip the flag stays false for the rest
                // of the row, and each later cell passes its explicit position C + 1. For example,
                // if the well at index 2 is skipped, the well at index 3 is written at position 4,
                // so the gap is kept.
                bool AtLeastOneCell = true;
                for (int C = 0; C < PlateInfo[PlateIdx].Cols; C++)
                {
                    // MakePRC folds plate, row and column into the single key that WellData is
                    // looked up by.
                    int PRC = Utils.MakePRC(PlateIdx, R, C);
                    WellReportData WD;
                    // A well with no report data leaves a gap and switches the rest of the row to
                    // explicit positions.
                    if (!WellData.TryGetValue(PRC, out WD))
                    {
                        AtLeastOneCell = false;
                        continue;
                    }
                    // The well is read from the current plate. At a randomized position the well
                    // actually placed there is used instead, so the junk-well flag describes what
                    // sits at this location.
                    Well experimentWell = Globals.CurrentPlates[PlateIdx].Wells[R, C];
                    if (experimentWell.IsRandomized)
                    {
                        experimentWell = experimentWell.RandomizedWellAtThisLocation;
                    }
                    bool isJunkWell = experimentWell.JunkWell;
                    // A plate-level flag, read only in the counted-cell Non-single cell branches
                    // below.
                    bool hasJunkWells = Globals.CurrentPlates[PlateIdx].HasJunkWells;
                    DISPENSE_NOTE Note = FluidOrAll == null ? DISPENSE_NOTE.None : WD.FirstNote(WD, DispIdx);
                    switch (SheetType)
                    {
                        case StandardSheets.Concentration:
                        case StandardSheets.NoDispConcentration:
                            double Total = 0;
                            double desired = 0;
                            double totalVol = 0;
                            Fluid UseFluid = null;
                            int fluidQty = 0;
                            bool FluidJunkCells = false;
                            // On the composite sheet each well picks its own fluid. DispIdx is
                            // replaced by the index that FluidDispenseIdx(true) returns for this
                            // well, and fluidQty keeps the count from FluidQty(true), which is
                            // used below when no single value is shown.
                            if (FluidOrAll == null)
                            {
                                DispIdx = WD.FluidDispenseIdx(true);
                                fluidQty = WD.FluidQty(true);
                            }
                            // A negative index leaves UseFluid null and Total at 0. The Total > 0
                            // branch is the only one that reads UseFluid, and it can be reached
                            // only when UseFluid was set here.
                            if (DispIdx >= 0)
                            {
                                UseFluid = ReportFluidsByDispenseIdx[DispIdx];
                                totalVol = WD.TotalVolumeDispensed(DispIdx, DonDispWells, false);
                                // Counted-cell fluids report cells instead of a concentration:
                                // Total is the number of cells dispensed, and any difference from
                                // the number desired flags the well. For example, 1 desired and 2
                                // dispensed sets FluidJunkCells.
                                if (UseFluid.IsCountedCellClass)
                                {
                                    desired = WD.TotalCellsDesired(Convert.ToInt32(DispIdx));
                                    Total = WD.TotalCellsDispensed(Convert.ToInt32(DispIdx));
                                    FluidJunkCells = !(desired == Total);
                                }
                                else
                                {
                                    // The well's total volume is the plate assay volume plus every
                                    // dispensed volume that CopyAndCombineDispensed returns for
                                    // the well. For example, an assay volume of 50 with dispenses
                                    // of 5 and 10 gives 65, and Vol2ConcOrCount then relates this
                                    // fluid's own dispensed volume to that total.
                                    double totalWellVolume = PlateInfo[PlateIdx].PlateAssayVolume + WD.CopyAndCombineDispensed().Sum(item => {
                                        return item.VolumeDispensed;
                                    });
                                    Total = Utils.Vol2ConcOrCount(totalVol, UseFluid, totalWellVolume);
                                }
                            }
                            // Junk wells and counted-cell mismatches are handled before normal
                            // values. A junk well shows the text Junk well in bold; otherwise the
                            // dispensed cell count is the candidate value.
                            if (FluidJunkCells || isJunkWell)
                            {
                                string junkCellValue = isJunkWell ? "Junk well" : Total.ToString();
                                string cellFunctionStr = string.Empty;
                                // A count mismatch where exactly one cell was desired shows
                                // Non-single cell. This branch and the next cover plates without
                                // and with junk wells, and both write the same cell.
                                if (FluidJunkCells && (!hasJunkWells && desired == 1))
                                {
                                    cellFunctionStr = "Non-single cell";
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, cellFunctionStr, isJunkWell ? (int)FontStyles.Bold : CenterFluidStyle(DispIdx), false);
                                    continue;
                                }
                                else if (FluidJunkCells && hasJunkWells && desired == 1)
                                {
                                    cellFunctionStr = "Non-single cell";
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, cellFunctionStr, isJunkWell ? (int)FontStyles.Bold : CenterFluidStyle(DispIdx), false);
                                    continue;
                                }
                                else if (junkCellValue == "Junk well" || junkCellValue == "Non cell")
                                {
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, junkCellValue, isJunkWell ? (int)FontStyles.Bold : CenterFluidStyle(DispIdx), false);
                                    continue;
                                }

                                // What remains is a counted-cell mismatch where the desired count
                                // is not one. The cell shows the dispensed count parsed back from
                                // its text, for example 3 when 2 were desired.
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, int.Parse(junkCellValue), CenterFluidStyle(DispIdx), false, null);
                                continue;
                            }
                            else if (Total > 0)
                            {
                                // A fluid that hides concentration or count still gets an empty
                                // cell in its fluid style, so the well keeps that styling.
                                if (!UseFluid.ShowConcCount)
                                {
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, "", CenterFluidStyle(DispIdx), false);
                                    continue;
                                }

                                // Total is converted from default units into the unit currently
                                // chosen for this fluid, then rounded with Utils.Round before it
                                // is written.
                                double conc = Utils.Round(Units.FromDefaultUnits(Total, Units.CurrentConcentrationOrCountUnit(UseFluid)));
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, conc, CenterFluidStyle(DispIdx), true, null);

                                continue;
                            }
                            else if (fluidQty > 1)
                            {
                                StringRowCell(AtLeastOneCell ? -1 : C + 1, UILocalization.GetStringWithParameter("S.Report.NFluids", fluidQty), (int)FontStyles.Bold);
                                continue;
                            }
                            // Nothing can be shown, so the well leaves a gap.
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.Volume:
                        case StandardSheets.NoDispVolume:
                            double vol = (double)(WD.TotalVolumeDispensed(DispIdx, DonDispWells, false));
                            // Only positive volumes are shown and zero leaves a gap. The value is
                            // converted from default units to VolumeUnit and rounded; the cell
                            // style index comes from CheckForSingleFluid for this well and
                            // DispIdx.
                            if (vol > 0)
                            {
                                vol = Utils.Round(Units.FromDefaultUnits(vol, VolumeUnit));
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, vol, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), true, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.TargetVol:
                            double targVol = WD.TotalTargetVol(DispIdx);
                            // Any non-zero target volume is shown, negative ones included, unlike
                            // the positive-only test on dispensed volume.
                            if (targVol != 0)
                            {
                                targVol = Units.FromDefaultUnits(targVol, VolumeUnit);
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, Utils.Round(targVol), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.Time:
                            DateTime FirstStart = WD.FirstStartTime(DispIdx);
                            // DateTime.MinValue marks a well with no recorded start and leaves a
                            // gap. Otherwise the first start time is written with fractional
                            // seconds.
                            if (FirstStart != DateTime.MinValue)
                            {
                                DateTimeRowCell(AtLeastOneCell ? -1 : C + 1, FirstStart, DateTimeFormat.TimeWithFractionalSec, CenterFluidTimeWithTenthsStyle(CheckForSingleFluid(WD, DispIdx)), false);
                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.DispTime:
                            // DispIdx will be -1 for whole plate
                            double totDispTime = WD.TotalDispenseTime(DispIdx);
                            if (totDispTime > 0)
                            {
                                // The time is written as text formatted with N3, so 1.23456
                                // becomes 1.235, and the current culture's separators apply.
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, totDispTime.ToString("N3"), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                continue;
                            }
                            AtLeastOneCell = false;

                            break;

                        case StandardSheets.DispErr:
                            // DispIdx will be -1 for whole plate
                            double desVol = WD.TotalVolumeDesired(DispIdx);
                            // Dispensed volume is always taken with false as the second argument,
                            // whatever the fluid's NoDispense flag, unlike on the volume sheets.
                            double dispVol = WD.TotalVolumeDispensed(DispIdx, false, false);
                            if (desVol > 0)
                            {
                                // The error is signed percent of the desired volume: 95 dispensed
                                // against 100 desired gives (95 - 100) / 100 * 100 = -5. A desired
                                // volume of 0 or less is skipped, which also rules out dividing by
                                // zero.
                                double errPercent = (dispVol - desVol) / (double)desVol * 100.0;
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, Utils.Round(errPercent), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.MinTemp:
                            int MinTemp = WD.MinTemp(DispIdx);
                            // Temperatures of 0 or below leave a gap, so only positive readings
                            // appear. The minimum is written as text, and the maximum below as a
                            // number.
                            if (MinTemp > 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, MinTemp.ToString(), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.MaxTemp:
                            int MaxTemp = WD.MaxTemp(DispIdx);
                            if (MaxTemp > 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, MaxTemp, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.Pulses:
                            // Pulses, and drops below, are shown only when positive, so a count of
                            // 0 leaves a gap.
                            int Pulses = WD.TotalPulses(DispIdx);
                            if (Pulses > 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, Pulses, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.Drops:
                            int Drops = WD.TotalDrops(DispIdx);
                            if (Drops > 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, Drops, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.Mask:
                            string Masks = WD.Masks(DispIdx);
                            // A null, empty or whitespace-only mask text leaves a gap.
                            if (!string.IsNullOrWhiteSpace(Masks))
                            {
                                StringRowCell(AtLeastOneCell ? -1 : C + 1, Masks, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.PulsesPerBurst:
                            List<int> BurstPulses = WD.PulsesPerBurst(DispIdx);
                            // A null list means no burst data. A single entry is written as a
                            // number, while several are joined by Utils.FormatAsString into one
                            // text cell. The peaks, cells and quality sheets below follow the same
                            // pattern.
                            if (BurstPulses != null)
                            {
                                if (BurstPulses.Count == 1)
                                    NumberRowCell(AtLeastOneCell ? -1 : C + 1, BurstPulses[0], CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                else
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, Utils.FormatAsString(BurstPulses), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false);

                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.PeaksPerBurst:
                            List<int> BurstPeaks = WD.PeaksPerBurst(DispIdx);
                            if (BurstPeaks != null)
                            {
                                if (BurstPeaks.Count == 1)
                                    NumberRowCell(AtLeastOneCell ? -1 : C + 1, BurstPeaks[0], CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                else
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, Utils.FormatAsString(BurstPeaks), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false);

                                continue;
                            }
                            AtLeastOneCell = false;
                            break;
                        case StandardSheets.CellsPerBurst:
                            List<int> CellsPerBurst = WD.CellsPerBurst(DispIdx);
                            if (CellsPerBurst != null)
                            {
                                if (CellsPerBurst.Count == 1)
                                    NumberRowCell(AtLeastOneCell ? -1 : C + 1, CellsPerBurst[0], CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                else
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, Utils.FormatAsString(CellsPerBurst), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false);

                                continue;
                            }
                            AtLeastOneCell = false;
                            break;
                        case StandardSheets.QualityPerBurst:
                            List<int> QualityPerBurst = WD.QualityPerBurst(DispIdx);
                            if (QualityPerBurst != null)
                            {
                                if (QualityPerBurst.Count == 1)
                                    NumberRowCell(AtLeastOneCell ? -1 : C + 1, QualityPerBurst[0], CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                else
                                    StringRowCell(AtLeastOneCell ? -1 : C + 1, Utils.FormatAsString(QualityPerBurst), CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false);

                                continue;
                            }
                            AtLeastOneCell = false;
                            break;
                        case StandardSheets.TotalPeaks:
                            int Total_Peaks = WD.TotalPeaks(DispIdx);
                            // Zero peaks is still written because the test is non-negative, and
                            // only a negative result leaves a gap. The three cell totals below use
                            // the same test.
                            if (Total_Peaks >= 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, Total_Peaks, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                continue;
                            }
                            AtLeastOneCell = false;

                            break;
                        case StandardSheets.TotalCellsDesired:
                            // Cell totals are cast to int before writing, which truncates, so 2.7
                            // is written as 2.
                            int tot_cells_desired = (int)WD.TotalCellsDesired(Convert.ToInt32(DispIdx));
                            if (tot_cells_desired >= 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, tot_cells_desired, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                continue;
                            }
                            AtLeastOneCell = false;
                            break;
                        case StandardSheets.TotalCellsDispensed:
                            int tot_cells_dispensed = (int)WD.TotalCellsDispensed(Convert.ToInt32(DispIdx));
                            if (tot_cells_dispensed >= 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, tot_cells_dispensed, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                continue;
                            }
                            AtLeastOneCell = false;
                            break;
                        case StandardSheets.TotalCellQuality:
                            int tot_cell_quality = (int)WD.TotalCellsQuality(Convert.ToInt32(DispIdx));
                            if (tot_cell_quality >= 0)
                            {
                                NumberRowCell(AtLeastOneCell ? -1 : C + 1, tot_cell_quality, CenterFluidStyle(CheckForSingleFluid(WD, DispIdx)), false, null);
                                continue;
                            }
                            AtLeastOneCell = false;
                            break;
                        // Sheet types not handled here leave every well in the row empty.
                        default:
                            AtLeastOneCell = false;
                            break;
                    }
                }
                RowEnd();
            }
        }

        /// <summary>
        /// Writes the summary section. WriteSummary_start comes first, then up to four optional
        /// setting entries: normalization order, two shake settings and rounding. Then the table,
        /// WriteSummary_end and the section are closed, in that order. In print or PDF output each
        /// setting goes through PrintLabeledText; otherwise it becomes a row of label, description
        /// and bold value.
        /// </summary>
        private static void WriteSummary()
        {
            WriteSummary_start();

            string labelCell, valueCell;
            
            // The normalization entry appears only when backfill fluids exist. Its value is the
            // text that Utils.StringFromOb builds for BackfillOrder from
            // Backfill.BackfillOrderList.
            if (BackfillFluids.Count > 0)
            {
                labelCell = UILocalization.GetString("S.Normalization");
                valueCell = UILocalization.GetString("S.Report.DispenseOrder");
                if (IsPrintOrPDF)
                    PrintLabeledText(valueCell, Utils.StringFromOb(Backfill.BackfillOrderList, BackfillOrder), labelCell); 
                else
                {
                    RowBegin();
                    StringRowCell(-1, labelCell, (int)FontStyles.RedBoldCenter, false);
                    StringRowCell(-1, valueCell);
                    StringRowCell(-1, Utils.StringFromOb(Backfill.BackfillOrderList, BackfillOrder), (int)FontStyles.Bold);
                    RowEnd();
                }
            }

            // Per-well and per-fluid shaking can both be on, giving two entries under the same
            // label: per-well shows ShakeThreshold and per-fluid shows ShakeDuration.
            if (ShakePerWell || ShakePerFluid)
            {
                if (ShakePerWell)
                {
                    labelCell = UILocalization.GetString("S.Report.Shake");
                    valueCell = UILocalization.GetString("S.Report.ShakeEachWell");
                    if (IsPrintOrPDF)
                    {
                        PrintLabeledText(valueCell, ShakeThreshold.ToString(), labelCell);
                    }
                    else
                    {
                        RowBegin();
                        StringRowCell(-1, labelCell, (int)FontStyles.RedBoldCenter, false);
                        StringRowCell(-1, valueCell);
                        NumberRowCell(-1, ShakeThreshold, (int)FontStyles.Bold, false, null);
                        RowEnd();
                    }
                }
                
                if (ShakePerFluid)
                {
                    labelCell = UILocalization.GetString("S.Report.Shake");
                    valueCell = UILocalization.GetString("S.Report.ShakeAfterDispense");
                    if (IsPrintOrPDF)
                    {
                        PrintLabeledText(valueCell, ShakeDuration.ToString(), labelCell);
                    }
                    else
                    {
                        RowBegin();
                        StringRowCell(-1, labelCell, (int)FontStyles.RedBoldCenter, false);
                        StringRowCell(-1, valueCell);
                        NumberRowCell(-1, ShakeDuration, (int)FontStyles.Bold, false, null);
                        RowEnd();
                    }
                }
            }

            // The rounding entry appears only when report rounding is on and shows the number of
            // significant digits; its print form passes null as the label.
            if (Globals.ReportRoundData)
            {
                labelCell = UILocalization.GetString("S.Report.Rounding");
                valueCell = UILocalization.GetString("S.Report.RoundDigits");

                if (IsPrintOrPDF)
                {
                    PrintLabeledText(valueCell, Globals.ReportRoundSigDig.ToString(), null); 
                }
                else
                {
                    RowBegin();
                    StringRowCell(-1, labelCell, (int)FontStyles.RedBoldCenter, false);
                    StringRowCell(-1, valueCell);
                    NumberRowCell(-1, Globals.ReportRoundSigDig, (int)FontStyles.Bold, false, null);
                    RowEnd();
                }
            }

            // TableEnd closes the table the setting rows were written into, before
            // WriteSummary_end and EndSection finish the section.
            TableEnd();

            WriteSummary_end();

            EndSection();
        }

        /// <summary>
        /// Writes the fluids section as a series of tables separated by Break calls: fluids,
        /// dispense heads, per-well units (non-print only), cassettes, then plates. A table's
        /// header row has to line up with its column definitions and with the cells each data row
        /// writes. Adding a column therefore means changing the definitions, the header and every
        /// row branch together, for both output forms.
        /// </summary>
        private static void WriteFluidsSheet()
        {
            BeginSection(UILocalization.GetString("S.Report.FluidsSheet"), 0, -1, true, true);

            ColumnDefsBegin();

            // Non-print output has 13 columns: index, wide name, stock concentration, stock units
            // and nine more of width 70. Print output has 11 with no index or units column: wide
            // name, four of 70, four narrow ones for the X flags and head count, and two volume
            // columns.
            if (NotPrintOrPDF)
            {
                ColumnDef(60);
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                ColumnDef(112);
                ColumnDef(112);
                for (int ii = 0; ii < 9; ii++) ColumnDef(70);
            }
            else
            {
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                // In print, the four columns of 70 hold stock concentration, class, source plate
                // and source well.
                for (int ii = 0; ii < 4; ii++) ColumnDef(70);
                for (int ii = 0; ii < 4; ii++) ColumnDef(NARROW_COLUMN_WIDTH);
                for (int ii = 0; ii < 2; ii++) ColumnDef(70);
            }

            ColumnDefsEnd();

            TableBegin();

            RowBegin();
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.Fluid"), (int)FontStyles.RedBoldCenter);
            }
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidName"), (int)FontStyles.BoldHeader);
            // Print uses shorter header texts, from the keys ending in _abbr or _print.
            StringRowCell(-1, UILocalization.GetString(NotPrintOrPDF ? "S.Report.FluidStockConc" : "S.Report.FluidStockConc_abbr"), (int)FontStyles.RedBoldCenter);
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidStockConcUnits"), (int)FontStyles.RedBoldCenter);
            }
            StringRowCell(-1, UILocalization.GetString("S.Class"), (int)FontStyles.RedBoldCenter);
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidPlate"), (int)FontStyles.RedBoldCenter);
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidWell"), (int)FontStyles.RedBoldCenter);
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidNoDisp"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidByVol"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidSmallMolecule"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.DispenseHeads"), (int)FontStyles.RedBoldCenter, true);
                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.FluidLoadVol", Units.LargeVolumeUnit.Name), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.FluidDispVol", Units.LargeVolumeUnit.Name), (int)FontStyles.RedBoldCenter);
            }
            else
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidNoDisp_print"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidByVol_print"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidSmallMolecule_print"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.DispenseHeads_print"), (int)FontStyles.RedBoldCenter, true);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidLoadVol_print"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidDispVol_print"), (int)FontStyles.RedBoldCenter);
            }
            RowEnd();

            // Main table of fluids
            foreach (Fluid fluid in ReportFluidsByListOrder)
            {
                // Fluids are listed in list order, and every cell in the row uses the fluid's own
                // style, offset by its dispense index from the left or centre base style.
                RowBegin();
                if (NotPrintOrPDF)
                    NumberRowCell(-1, FluidTableIndexAsString(fluid), CenterFluidStyleStart + fluid.DispenseIdx);
                StringRowCell(-1, fluid.Name, LeftFluidStyleStart + fluid.DispenseIdx);
                // Backfill or fake fluids, and fluids without a stock concentration, get blank
                // cells in place of value and unit, so the columns stay aligned.
                if (fluid.IsBackfillOrFake || fluid.NoStockConc)
                {
                    StringRowCell(-1, "", CenterFluidStyleStart + fluid.DispenseIdx);
                    if (NotPrintOrPDF)
                        StringRowCell(-1, "", CenterFluidStyleStart + fluid.DispenseIdx);
                }
                else
                {
                    // The stock concentration is converted from default units into the fluid's own
                    // stock unit and rounded.
                    NumberRowCell(-1, Utils.Round(Units.FromDefaultUnits(fluid.StockConcentration, fluid.StockConcentrationUnit)), CenterFluidStyleStart + fluid.DispenseIdx, false, fluid.StockConcentrationUnit.Name);
                    if (NotPrintOrPDF)
                        StringRowCell(-1, fluid.StockConcentrationUnit.Name, CenterFluidStyleStart + fluid.DispenseIdx);
                }
                StringRowCell(-1, fluid.ClassAbbr, CenterFluidStyleStart + fluid.DispenseIdx);
                StringRowCell(-1, fluid.SourcePlate, CenterFluidStyleStart + fluid.DispenseIdx);
                StringRowCell(-1, fluid.SourceWell, CenterFluidStyleStart + fluid.DispenseIdx);
                StringRowCell(-1, fluid.NoDispense ? "X" : "", CenterFluidStyleStart + fluid.DispenseIdx);
                // The by-volume mark needs both IsDispensedByVolume and ShowDispenseByIcon.
                StringRowCell(-1, fluid.IsDispensedByVolume && (fluid.ShowDispenseByIcon) ? "X" : "", CenterFluidStyleStart + fluid.DispenseIdx);
                StringRowCell(-1, fluid.SmallMolecule ? "X" : "", CenterFluidStyleStart + fluid.DispenseIdx);

                // The head count and volumes are summed over the fluid's Loaded entries. For
                // example, two heads loaded with 100 and 150 give 2 heads and 250 loaded. A fluid
                // with no head data gets three blank cells instead, so the row keeps the same
                // number of columns.
                if (FluidDataByDispenseIdx[fluid.DispenseIdx] != null)
                {
                    int NumHeads = 0;
                    double VolLoaded = 0;
                    double VolDispensed = 0;
                    foreach (KeyValuePair<int, HeadData> entry in FluidDataByDispenseIdx[fluid.DispenseIdx].Loaded)
                    {
                        NumHeads++;
                        VolLoaded += entry.Value.VolumeLoaded;
                        VolDispensed += entry.Value.VolumeDispensed;
                    }
                    NumberRowCell(-1, NumHeads, CenterFluidStyleStart + fluid.DispenseIdx);
                    // The loaded volume passes UsedD4 from the fluid data as its flag, while the
                    // dispensed volume always passes false.
                    LargeVolumeNumberRowCell(-1, VolLoaded, CenterFluidStyleStart + fluid.DispenseIdx, FluidDataByDispenseIdx[fluid.DispenseIdx].UsedD4, Units.LargeVolumeUnit.Name);
                    LargeVolumeNumberRowCell(-1, VolDispensed, CenterFluidStyleStart + fluid.DispenseIdx, false, Units.LargeVolumeUnit.Name);
                }
                else
                {
                    for (int ii = 0; ii < 3; ii++)
                    {
                        StringRowCell(-1, "", CenterFluidStyleStart + fluid.DispenseIdx);
                    }
                }

                RowEnd();
            }

            TableEnd();

            Break();

            // Only print output redefines widths for the heads table: a wide name, six columns of
            // 70 and a wide final column for notes.
            if (IsPrintOrPDF)
            {
                ColumnDefsBegin();
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                for (var i = 0; i < 6; i++)
                {
                    ColumnDef(70);
                }
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                ColumnDefsEnd();
            }

            // The heads table header holds name, cassette type, cassette, head, load time and the
            // two volumes, plus the index column outside print.
            TableBegin();

            // Secondary table of heads
            RowBegin();
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.Fluid"), (int)FontStyles.RedBoldCenter);
            }
            StringRowCell(-1, UILocalization.GetString("S.Report.FluidName"), (int)FontStyles.BoldHeader);
            StringRowCell(-1, UILocalization.GetString("S.Report.CassetteType"), (int)FontStyles.RedBoldCenter);
            StringRowCell(-1, UILocalization.GetString("S.Cassette"), (int)FontStyles.RedBoldCenter);
            StringRowCell(-1, UILocalization.GetString(NotPrintOrPDF ? "S.Report.DispenseHead" : "S.Report.DispenseHead_print"), (int)FontStyles.RedBoldCenter, true);
            StringRowCell(-1, UILocalization.GetString("S.Report.LoadTime"), (int)FontStyles.RedBoldCenter);
            if (NotPrintOrPDF)
            {
                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.FluidLoadVol", Units.LargeVolumeUnit.Name), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetStringWithParameter("S.Report.FluidDispVol", Units.LargeVolumeUnit.Name), (int)FontStyles.RedBoldCenter);
            }
            else
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidLoadVol_print"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidDispVol_print"), (int)FontStyles.RedBoldCenter);
            }
            // The notes header appears only when dispense notes are included; non-print adds an
            // empty second header cell after it.
            if (IncludesDispenseNotes)
            {
                StringRowCell(-1, UILocalization.GetString("S.Notes"), (int)FontStyles.BoldHeader);
                if (NotPrintOrPDF)
                    StringRowCell(-1, null, (int)FontStyles.BoldHeader);
            }
            RowEnd();

            // One row per dispensed head. Its fluid is looked up by the head's dispense index, and
            // the cassette and head indexes are shown 1-based.
            foreach (HeadReportData rho in DispensedHeads)
            {
                Fluid f = ReportFluidsByDispenseIdx[rho.FluidDispenseIdx];
                RowBegin();
                if (NotPrintOrPDF)
                    NumberRowCell(-1, FluidTableIndexAsString(f), CenterFluidStyleStart + f.DispenseIdx);
                StringRowCell(-1, f.Name, LeftFluidStyleStart + rho.FluidDispenseIdx);
                StringRowCell(-1, rho.CassetteType.Name, CenterFluidStyleStart + rho.FluidDispenseIdx);
                NumberRowCell(-1, rho.CassetteIdx + 1, CenterFluidStyleStart + rho.FluidDispenseIdx);
                NumberRowCell(-1, rho.HeadIdx + 1, CenterFluidStyleStart + rho.FluidDispenseIdx);
                DateTimeRowCell(-1, rho.LoadTime, DateTimeFormat.TimeWithTenths, CenterFluidTimeWithTenthsStyleStart + rho.FluidDispenseIdx);
                // Volumes come from the matching HeadData. When FindHeadData returns null, both
                // volume cells are left out and the row is shorter.
                HeadData loaded = FindHeadData(rho);
                if (loaded != null)
                {
                    LargeVolumeNumberRowCell(-1, loaded.VolumeLoaded, CenterFluidStyleStart + rho.FluidDispenseIdx, rho.CassetteType.IsHighVolType, Units.LargeVolumeUnit.Name);
                    LargeVolumeNumberRowCell(-1, loaded.VolumeDispensed, CenterFluidStyleStart + rho.FluidDispenseIdx, false, Units.LargeVolumeUnit.Name);
                }
                // A note cell is written only when the head has a note, so rows without one end
                // after the volumes.
                if (rho.Note!= DISPENSE_NOTE.None)
                {
                    StringRowCell(-1, Note(rho.Note, false), LeftFluidStyleStart + rho.FluidDispenseIdx);
                    if (NotPrintOrPDF)
                        StringRowCell(-1, null, LeftFluidStyleStart + rho.FluidDispenseIdx);
                }
                RowEnd();
            }

            TableEnd();

            Break();

            WriteFluidsSheet_notes();

            // The units table exists only outside print. It lists, for each fluid, the
            // concentration or count unit and the volume unit that the grid sheets convert to. The
            // concentration unit is blank for backfill, fake or hidden-concentration fluids.
            if (NotPrintOrPDF)
            {
                // Table of fluid volumes & concentrations per well
                TableBegin();
                RowBegin();
                StringRowCell(-1, UILocalization.GetString("S.Report.Fluid"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidName"), (int)FontStyles.BoldHeader);
                // The header mentions counts only when IncludesCounts is set.
                StringRowCell(-1, UILocalization.GetString(IncludesCounts ? "S.Report.FluidWellConcOrCountUnits" : "S.Report.FluidWellConcUnits"), (int)FontStyles.RedBoldCenter);
                StringRowCell(-1, UILocalization.GetString("S.Report.FluidWellVolUnits"), (int)FontStyles.RedBoldCenter);
                RowEnd();

                foreach (Fluid fluid in ReportFluidsByListOrder)
                {
                    RowBegin();
                    NumberRowCell(-1, FluidTableIndexAsString(fluid), CenterFluidStyleStart + fluid.DispenseIdx);
                    StringRowCell(-1, fluid.Name, LeftFluidStyleStart + fluid.DispenseIdx);
                    StringRowCell(-1, (fluid.IsBackfillOrFake || !fluid.ShowConcCount) ? "" : Units.CurrentConcentrationOrCountUnit(fluid).Name, CenterFluidStyleStart + fluid.DispenseIdx);
                    StringRowCell(-1, Units.CurrentVolumeUnit.Name, CenterFluidStyleStart + fluid.DispenseIdx);
                    RowEnd();
                }
                TableEnd();
                Break();
            }
            // For print, the cassette table gets its own widths: three base columns, one more for
            // observed cell concentration when the protocol has counted-cell fluids, four more for
            // service fit data with service access, and a final column 400 wide.
            if (IsPrintOrPDF)
            {
                ColumnDefsBegin();
                ColumnDef(60);
                ColumnDef(EXTRA_WIDE_COLUMN_WIDTH);
                ColumnDef(60);
                if (Globals.CurrentProtocol.HasCountedCellFluids)
                {
                    ColumnDef(60);
                    if (Utils.HasServiceAccess)
                    {
                        ColumnDef(60);
                        ColumnDef(60);
                        ColumnDef(60);
                        ColumnDef(60);
                    }
                }
                ColumnDef(400);
                ColumnDefsEnd();
            }

            TableBegin();

            // Table of cassettes
            RowBegin();
            StringRowCell(-1, UILocalization.GetString("S.Cassette"), (int)FontStyles.RedBoldCenter);
            StringRowCell(-1, UILocalization.GetString("S.Report.CassetteID"), (int)FontStyles.BoldHeader);
            StringRowCell(-1, UILocalization.GetString("S.Report.CassetteType"), (int)FontStyles.RedBoldCenter);
            // These headers match the widths above: observed concentration only for protocols with
            // counted-cell fluids, and the service fit columns only with service access as well.
            if (Globals.CurrentProtocol.HasCountedCellFluids)
            {
                StringRowCell(-1, UILocalization.GetString("S.Report.ObservedCellConcentration"), GOLD_BOLD_CENTER_HEADER);
                if (Utils.HasServiceAccess)
                {
                    StringRowCell(-1, "[Service] Num Fit Points", BLUE_BOLD_CENTER_HEADER);
                    StringRowCell(-1, "[Service] Slope", BLUE_BOLD_CENTER_HEADER);
                    StringRowCell(-1, "[Service] Intercept", BLUE_BOLD_CENTER_HEADER);
                    StringRowCell(-1, "[Service] RSquared", BLUE_BOLD_CENTER_HEADER);
                }
            }

            RowEnd();

            // CassetteData is walked in its enumeration order, and each cassette is numbered as
            // its key plus one.
            foreach (KeyValuePair<int, CassetteReportData> pair in CassetteData)
            {
                RowBegin();
                NumberRowCell(-1, pair.Key + 1, (int)FontStyles.Bold);
                StringRowCell(-1, pair.Value.ID);
                StringRowCell(-1, pair.Value.CassetteType.Name, (int)FontStyles.Bold);
                // Concentration cells are written only for counted-cell cassettes, so other
                // cassettes leave those columns blank even when the header has them.
                if (pair.Value.CassetteType.IsCountedCellCassette)
                {
                    // A usable fit needs at least 20 points: 19 gives the Insufficient data text
                    // and no service values, while 20 gives the concentration.
                    if (pair.Value.CellConc.NumFitPoints >= 20)
                    {
                        // Math.Round rounds halves to the nearest even number, so 2.5 becomes 2
                        // and 3.5 becomes 4.
                        NumberRowCell(-1, Math.Round(pair.Value.CellConc.Concentration), (int)FontStyles.RedBold, false, null);
                        if (Utils.HasServiceAccess)
                        {
                            NumberRowCell(-1, pair.Value.CellConc.NumFitPoints, (int)FontStyles.RedBold, false, null);
                            NumberRowCell(-1, pair.Value.CellConc.Slope, (int)FontStyles.RedBold, false, null);
                            NumberRowCell(-1, pair.Value.CellConc.Intercept, (int)FontStyles.RedBold, false, null);
                            NumberRowCell(-1, pair.Value.CellConc.RSquared, (int)FontStyles.RedBold, false, null);
                        }
                    }
                    else
                    {
                        StringRowCell(-1, "Insufficient data", RED_BOLD_CENTER_HEADER, false);
                    }
                }
                RowEnd();
            }

            TableEnd();

            Break();

            // Table of plates
            int PlateNumber = 0;
            // Plates are numbered by their position in PlateInfo, starting at 1, through
            // PlateNumber rather than the plate's Idx.
            TableBegin();
            RowBegin();
            StringRowCell(-1, UILocalization.GetString("S.Report.Plate"), (int)FontStyles.RedBoldCenter);
            StringRowCell(-1, UILocalization.GetString("S.Report.PlateName"), (int)FontStyles.BoldHeader);
            StringRowCell(-1, UILocalization.GetString("S.Report.PlateID"), (int)FontStyles.BoldHeader);
            StringRowCell(-1, UILocalization.GetString("S.Report.PlateType"), (int)FontStyles.RedBoldCenter);
            // The success column needs both the CELL_DISPENSE feature and counted-cell fluids in
            // the protocol.
            if (Globals.FeatureEnabled("CELL_DISPENSE") && Globals.CurrentProtocol.HasCountedCellFluids)
            {
                StringRowCell(-1, "Single Cell Success %", (int)FontStyles.RedBoldCenter);
            }
            RowEnd();
            foreach (ReportPlateInfo rpi in PlateInfo)
            {
                RowBegin();
                NumberRowCell(-1, PlateNumber + 1, (int)FontStyles.Bold);
                StringRowCell(-1, rpi.Name);
                StringRowCell(-1, rpi.ID);
                StringRowCell(-1, rpi.PlateType.FullName, (int)FontStyles.Bold);
                // Plates marked DontDispense get no success cell at all. A value of -1 in
                // single_cell_well_success_percent means no result and shows the localized
                // not-available text.
                if (Globals.FeatureEnabled("CELL_DISPENSE") && Globals.CurrentProtocol.HasCountedCellFluids && !rpi.DontDispense)
                {
                    if (Globals.CurrentPlates[rpi.Idx].single_cell_well_success_percent != -1)
                    {
                        // The percentage is divided by 100 because PercentRowCell takes a
                        // fraction, for example 95 gives 0.95.
                        PercentRowCell(-1, Globals.CurrentPlates[rpi.Idx].single_cell_well_success_percent / 100.0);
                    }
                    else
                    {
                        StringRowCell(-1, UILocalization.GetString("S.NA"), (int)FontStyles.Bold);
                    }
                }
                PlateNumber++;               
                RowEnd();
            }

            TableEnd();

            // Closes the section opened by the BeginSection call at the start of this method.
            EndSection();
        }
    }
}
