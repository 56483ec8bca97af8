/*
 * Hosts a tool window around a three-page panel (volume/concentration, titration, targeted
 * titration) chosen by toggle buttons. The window is hidden rather than closed and reshown through
 * ShowPage. OK and the panel's Apply event both go through DoIt, which checks the selection and
 * panel results, asks before replacing fluids or cells and about shift or extension, then writes
 * values into the selected wells inside an undo point and logs a GxP event. OK and Apply
 * enablement live in two dependency properties recomputed when the panel's validity or modified
 * state changes.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class TitrationWindow : DraggableWindow
    {
        /// <summary>
        /// Registered without metadata, so both default to false; read and written through the
        /// private properties near the end.
        /// </summary>
        public static readonly DependencyProperty EnabledApplyButtonProperty = DependencyProperty.Register("EnabledApplyButton", typeof(Boolean), typeof(TitrationWindow));
        public static readonly DependencyProperty EnabledOKButtonProperty = DependencyProperty.Register("EnabledOKButton", typeof(Boolean), typeof(TitrationWindow));

        private static ILog logger = LogManager.GetLogger("Debug");

        public void ShowPage(int Page)
        {
            SetPage(Page);
            Show();
            // Runs after the page is set and shown, so OK skips DoIt until the panel is edited
            // again.
            ThePanel.ClearModified();
        }

        public TitrationWindow()
        {
            InitializeComponent();

            MainGrid.DataContext = this;

            // Apply lives inside the panel and reaches this window through this event.
            ThePanel.ApplyButtonClicked += TitrationPanel_ApplyBtn_Click;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PositionWindow();
        }

        private void PositionWindow()
        {
            // Placed to the north-east of the owner at offsets 20 and 50; repeated on load, on
            // render and on every show.
            Utils.PositionRelative(this, Direction.NE, 20, 50);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            PositionWindow();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                PositionWindow();
            }
            else
            {
                // Hands activation back to the owner when hidden.
                Owner.Activate();
            }
        }

        private void ThePanel_ValidOrModifiedChanged(object sender, RoutedEventArgs e)
        {
            // Invalid disables both; valid but unmodified enables only OK; valid and modified
            // enables both.
            EnabledApplyButton = EnabledOKButton = false;

            if (ThePanel.IsValid)
            {
                EnabledOKButton = true;

                if (ThePanel.IsModified)
                {
                    EnabledApplyButton = true;
                }
            }
        }

        private void CloseIcon_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            // Marks the click handled so it does not route further up.
            e.Handled = true;
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // DoIt returns true only for a randomized selection or a declined replace prompt,
            // which keeps the window open; every other outcome, success included, hides it.
            if (ThePanel.IsModified && DoIt())
            {
                return;
            }

            Hide();
        }

        private void TitrationPanel_ApplyBtn_Click(object sender, EventArgs e)
        {
            DoIt();
        }

        /// <summary>
        /// Returns true to mean the window should stay open.
        /// </summary>
        private bool DoIt()
        {
            if (Select.NoSelection)
            {
                return false;
            }
            else if (Select.SelectionIsRandomized)
            {
                // no action yet
                return true;
            }

            // Assay volume and DMSO limit come from the first selected plate only.
            double AssayVolume = Select.SelectedPlates[0].AssayVolume;
            double DMSOLimit = Select.SelectedPlates[0].DMSOLimit;
            TitrationPanelResults r = ThePanel.GetResults(false);
            if (!r.Valid)
            {
                return false;
            }

            logger.Debug("Titration panel:\n" + Titration.ResultsString(r));

            if (Select.IsFluidOrRelatedInSelection(r.Fluid))
            {
                // Declining returns true so OK leaves the window open with the edits intact.
                if (Message.Show("S.TitrationMsg.ReplaceFluid", Message.ButtonSet.ReplaceCancel, Obscure) != Results.Continue)
                {
                    return true;
                }
            }

            if (r.Fluid.IsCountedCellClass && Select.AreCellsInSelection())
            {
                if (Message.Show("S.TitrationMsg.ReplaceCell", Message.ButtonSet.ReplaceCancel, Obscure) != Results.Continue)
                {
                    return true;
                }

                // Cells are removed only after confirmation and before the shift/extension check.
                Select.RemoveCellsInSelection();
            }

            ShiftExtensionResult fer = Titration.CheckForShiftOrExtension(r, AssayVolume, DMSOLimit);
            Titration.Recommendation rec;

            // The prompt's answer is used only to stop on NoSolution; later branches test
            // fer.Recommend itself.
            if (fer.Recommend != Titration.Recommendation.OK)
            {
                rec = AskForShiftExtend(fer);
                if (rec == Titration.Recommendation.NoSolution)
                {
                    return false;
                }
            }

            switch (r.Page)
            {
                case 0:     // Vol/Conc
                    VolConcPageResults vr = r as VolConcPageResults;
                    if (vr == null)
                    {
                        return false;
                    }

                    // The finally ensures the undo point is closed even if writing a well throws.
                    UndoRedo.CreateFluidsAndWellsUndoPoint("S.Undo.SetValue");

                    try
                    {
                        Fluid SetMustBeThisFluid = vr.Fluid;

                        if (fer.Recommend == Titration.Recommendation.Shift)
                        {
                            Titration.ProcessShiftExtension(vr, fer, false);
                            // After shift processing, the shifted fluid replaces the panel's fluid
                            // for logging and writing.
                            SetMustBeThisFluid = vr.ShiftFluid;
                        }

                        double d = Utils.CurrentUnits2DefaultUnits(vr.HighValue, SetMustBeThisFluid);
                        if (SetMustBeThisFluid.IsCountedCellClass)
                        {
                            // Counted cells are rounded to whole numbers, e.g. 1234.6 becomes
                            // 1235.
                            d = Math.Round(d);
                        }

                        var wellList = new List<Dictionary<string, object>>();
                        // Distinct plate indices, used only for the plate count in the log text.
                        var plates = new List<int>();
                        foreach (var w in Select.SelectedWells)
                        {
                            wellList.Add(new Dictionary<string, object>() { { "col", w.Col }, { "row", w.Row }, { "plateIdx", w.PlateIdx } });

                            if (!plates.Contains(w.PlateIdx))
                            {
                                plates.Add(w.PlateIdx);
                            }
                        }

                        var data = new Dictionary<string, object>() { { "wizard", "Titration" }, { "FLUID", SetMustBeThisFluid.ToDictionary(false) }, { "quantity", d }, { "WELL LIST", wellList } };

                        string change = "Set " + Select.SelectedWells.Count.ToString() + " well" + (Select.SelectedWells.Count == 1 ? "" : "s") + " over " + plates.Count.ToString() + " plate" + (plates.Count == 1 ? "" : "s")
                            + " with vol/conc " + d.ToString() + " of fluid " + SetMustBeThisFluid.Description + " with ID=" + SetMustBeThisFluid.ID;

                        // Here the log entry is written before the wells change.
                        Event.LogGxP("PROTOCOL", "MODIFY", "WELL", change, Event.GxPTypeData("WIZARD", data), null, null, true);

                        for (int Idx = 0; Idx < Select.SelectedWells.Count; Idx++)
                        {
                            // Every selected well receives the same fluid and quantity.
                            Select.SelectedWells[Idx].TheVisualWell.ViewedWell.SetValue(SetMustBeThisFluid, d, false, false);
                        }
                    }
                    finally
                    {
                        UndoRedo.CloseUndo();
                    }
                    break;

                case 1:         // Titration
                case 2:         // Targeted Titration
                    // Sorting must come first: DoTitration pairs its computed values with
                    // SelectedWells by index.
                    SortWellList(r.Flow);
                    UndoRedo.CreateFluidsAndWellsUndoPoint(r.Page == 2 ? "S.Undo.TargetedTitration" : "S.Undo.Titration");

                    try
                    {
                        DoTitration(r, AssayVolume, fer);
                    }
                    finally
                    {
                        UndoRedo.CloseUndo();
                    }
                    break;
            }
            
            // Reached after either page branch; refresh and clear modified, then return false so
            // OK hides.
            Select.UpdateSelectionInfo(false);
            ThePanel.ClearModified();

            return false;
        }

        private void SortWellList(int FlowPattern)
        {
            // Sets three static flags on SelectedWell and then sorts the selection, so the
            // resulting order depends on how SelectedWell compares under those flags; a flow
            // number outside 0 to 7 leaves the flags as they were.
            switch (FlowPattern)
            {
                case 0:     // RowsLeftToRight, 
                    SelectedWell.SortIntoColumns = false;
                    SelectedWell.InvertRows = false;
                    SelectedWell.InvertCols = false;
                    break;

                case 2:     // RowsRightToLeft, 
                    SelectedWell.SortIntoColumns = false;
                    SelectedWell.InvertRows = false;
                    SelectedWell.InvertCols = true;
                    break;

                case 6:     // RowsLeftToRightBottomsUp,
                    SelectedWell.SortIntoColumns = false;
                    SelectedWell.InvertRows = true;
                    SelectedWell.InvertCols = false;
                    break;

                case 4:     // RowsRightToLeftBottomsUp, 
                    SelectedWell.SortIntoColumns = false;
                    SelectedWell.InvertRows = true;
                    SelectedWell.InvertCols = true;
                    break;

                case 1:     // ColumnsTopDown, 
                    SelectedWell.SortIntoColumns = true;
                    SelectedWell.InvertRows = false;
                    SelectedWell.InvertCols = false;
                    break;

                case 3:     // ColumnsBottomUp, 
                    SelectedWell.SortIntoColumns = true;
                    SelectedWell.InvertRows = false;
                    SelectedWell.InvertCols = true;
                    break;

                case 7:     // ColumnsTopDownRightToLeft, 
                    SelectedWell.SortIntoColumns = true;
                    SelectedWell.InvertRows = true;
                    SelectedWell.InvertCols = false;
                    break;

                case 5:     // ColumnsBottomUpRightToLeft, 
                    SelectedWell.SortIntoColumns = true;
                    SelectedWell.InvertRows = true;
                    SelectedWell.InvertCols = true;
                    break;
            }

            Select.SelectedWells.Sort();
        }

        /// <summary>
        /// OK passes through; NoSolution asks Continue or Cancel, mapping Continue to OK and Cancel
        /// to NoSolution; any other recommendation is decided by ShiftExtendWindow.
        /// </summary>
        public Titration.Recommendation AskForShiftExtend(ShiftExtensionResult fer)
        {
            if (fer.Recommend == Titration.Recommendation.OK)
            {
                return Titration.Recommendation.OK;
            }
            else if (fer.Recommend == Titration.Recommendation.NoSolution)
            {
                if (Message.Show("ShiftExtendNoSolution", Message.ButtonSet.ContinueCancel, Obscure) != Results.Continue)
                {
                    return Titration.Recommendation.NoSolution;
                }
                return Titration.Recommendation.OK;
            }

            return ShiftExtendWindow.AskForShiftExtend(this, Obscure, fer, false);
        }

        /// <summary>
        /// Processes shift or extension, computes one ID and value per step, and writes the nth
        /// value to the nth selected well; the shorter list sets the count, e.g. 10 values and 8
        /// wells write 8.
        /// </summary>
        public static void DoTitration(TitrationPanelResults r, double AssayVolume, ShiftExtensionResult ser)
        {
            Titration.ProcessShiftExtension(r, ser, false);

            List<IDAndValue> Values = Titration.CalculateTitrationValues(r, AssayVolume, false, null);

            List<int> plates = new List<int>();
            var wellList = new List<Dictionary<string, object>>();
            string fluidString = "";
            for (int idx = 0; idx < Values.Count && idx < Select.SelectedWells.Count; idx++)
            {
                IDAndValue ViV = Values[idx];
                // Each value carries its own fluid ID, looked up in the current protocol.
                Fluid f = Globals.CurrentProtocol.FindFluid(ViV.ID);

                SelectedWell sw = Select.SelectedWells[idx];
                sw.TheVisualWell.ViewedWell.SetValue(f, ViV.Value, false, false);

                wellList.Add(new Dictionary<string, object>() { { "col", sw.Col }, { "row", sw.Row }, { "plateIdx", sw.PlateIdx }, { "fluid", f.ToDictionary(false) }, { "value", ViV.Value } });
                if (!plates.Contains(sw.PlateIdx))
                {
                    plates.Add(sw.PlateIdx);
                }
            }

            string change = "Titrate " + Select.SelectedWells.Count.ToString() + " well" + (Select.SelectedWells.Count == 1 ? "" : "s") + " over " + plates.Count.ToString() + " plate" + (plates.Count == 1 ? "" : "s")
                + " with fluids " + fluidString;

            // Unlike the vol/conc branch, the log entry follows the writes.
            Event.LogGxP("PROTOCOL", "MODIFY", "WELL", change, Event.GxPTypeData("WELL LIST", wellList), null, null, true);
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before ThePanel is set.
            if (ThePanel == null)
            {
                return;
            }

            if (VolConcBtn.IsChecked.Value)
            {
                SetPage(0);     // Vol/Conc
            }
            else if (TitrationBtn.IsChecked.Value)
            {
                SetPage(1);     // Titration
            }
            else if (TargetedTitrationBtn.IsChecked.Value)
            {
                SetPage(2);     // Targeted Titration
            }
        }

        private void MainGrid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Takes keyboard focus away from whatever control inside the panel held it.
            MainGrid.Focus();
        }

        private bool EnabledApplyButton
        {
            get { return (bool)GetValue(EnabledApplyButtonProperty); }
            set { SetValue(EnabledApplyButtonProperty, value); }
        }

        private bool EnabledOKButton
        {
            get { return (bool)GetValue(EnabledOKButtonProperty); }
            set { SetValue(EnabledOKButtonProperty, value); }
        }

        private void SetPage(int NewPage)
        {
            // Any other number also checks the Vol/Conc button, while ThePanel.Page receives the
            // number as given.
            switch (NewPage)
            {
                case 0:
                default:
                    VolConcBtn.IsChecked = true;
                    break;

                case 1:
                    TitrationBtn.IsChecked = true;
                    break;

                case 2:
                    TargetedTitrationBtn.IsChecked = true;
                    break;
            }

            ThePanel.Page = NewPage;
        }
    }
}
