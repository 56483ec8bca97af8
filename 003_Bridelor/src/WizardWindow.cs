using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using log4net;

namespace Bridelor
{
    /// <summary>
    /// Base of the plate wizards (EnzymeWindow, QuickPlateWindow, SynergyWindow,
    /// CellCharacterizationWindow). The subclass hands over its named controls and page numbers;
    /// this class steps through the pages (one child of Pages each, one chevron each), runs the
    /// plate page (plate type, assay volume, DMSO limit and the row/column Selector), hands out the
    /// plate regions the subclass layout fills, shows the resulting plates on the summary page and
    /// on Finish adds them to the protocol.
    /// </summary>
    public abstract class WizardWindow : DraggableWindow
    {
        protected static ILog logger = LogManager.GetLogger("Debug");

        /// <summary>
        /// The rows and columns offered to the layout, for the plate type chosen on the plate page.
        /// </summary>
        public static SelectorPlate Selector;

        public string WizardID;

        // Page numbers; a page the wizard does not have is -1
        public int PlatePage = -1;
        public int TitrationPage = -1;
        public int SummaryPage = -1;
        public int Page { get; private set; }

        // Controls of the subclass
        public StackPanel Chevrons;
        public Grid Pages;
        public Grid SelectorPlateGrid;
        public Button NextOrFinish;
        public Grid PlateGrid;
        public StackPanel PlateNav;
        public Button PrevPlate;
        public TextBlock PlateLabel;
        public Button NextPlate;
        public Grid SummaryPanel;
        public TextBlock SummaryPrompt;
        public TextBoxEnterUpdate AssayVolumeTB;
        public TextBoxEnterUpdate DMSOLimitTB;
        public Grid ObscureGrid;
        public WizardBackfillRandomize BackfillAndRandomize;
        public CheckBox DontCrossExcludedCB;

        public ObservableCollection<WellPlate> WellPlates;

        // Plate page results
        protected WellPlate PlateType;
        protected double AssayVolume;
        protected double DMSOLimit;
        protected bool DontCrossExcluded;

        // Layout state
        protected bool ByRows = true;
        /// <summary>
        /// Largest value per fluid ID in the layout, for the shading of the summary plates.
        /// </summary>
        protected Dictionary<int, double> MaxValues = new Dictionary<int, double>();
        /// <summary>
        /// The plate that NextRegion hands out next, counted from the first new plate.
        /// </summary>
        protected int PlateOffset;
        /// <summary>
        /// Index of the next region on plate PlateOffset.
        /// </summary>
        protected int LayoutRegion;
        public int LastPlateOffsetUsed;
        protected int NewPlateCount;

        public static readonly DependencyProperty GridIsValidProperty = DependencyProperty.Register("GridIsValid", typeof(bool), typeof(WizardWindow));
        protected bool GridIsValid { get { return (bool)GetValue(GridIsValidProperty); } set { SetValue(GridIsValidProperty, value); } }
        public static readonly DependencyProperty MultiGridIsValidProperty = DependencyProperty.Register("MultiGridIsValid", typeof(bool), typeof(WizardWindow));
        protected bool MultiGridIsValid { get { return (bool)GetValue(MultiGridIsValidProperty); } set { SetValue(MultiGridIsValidProperty, value); } }

        // Summary
        private Dictionary<int, List<IDAndValue>> Layout;
        private int ShownPlate;
        private string PlateNameKey;
        private string PlateNameParam;

        protected WizardWindow()
        {
            Closed += (s, e) => DereferenceAndDisconnect();
        }

        #region Subclass work

        /// <summary>
        /// Called on Finish while the undo point that holds the new plates is still open.
        /// </summary>
        protected abstract void DoWhileUndoActive();
        /// <summary>
        /// Called once the wizard's result is in the protocol.
        /// </summary>
        protected abstract void LogGxP();
        /// <summary>
        /// Called when the window closes.
        /// </summary>
        protected abstract void DereferenceAndDisconnect();
        /// <summary>
        /// Plate/row/column (Utils.MakePRC, plate counted from the first new plate) to the fluid
        /// IDs and values of that well; null when the layout does not fit.
        /// </summary>
        protected abstract Dictionary<int, List<IDAndValue>> DoLayout(bool UseDumyRegions = false);
        /// <summary>
        /// Called on leaving the titration page; true keeps the wizard on it.
        /// </summary>
        protected abstract bool ShiftExtensionCheck();
        protected abstract void SelectPage(int page);

        #endregion

        #region Pages

        protected void WindowLoadedHelper()
        {
            Chevrons.Children.Clear();
            int count = Pages.Children.Count;
            for (int i = 0; i < count; i++)
                Chevrons.Children.Add(new ChevronSegment() { Text = (i + 1).ToString(), NoLeftChevron = i == 0, NoRightChevron = i == count - 1 });

            if (PlatePage >= 0)
            {
                Plate current = VisualMultiPlate.CurrentVPlate.ThePlate;
                AssayVolume = current.AssayVolume;
                DMSOLimit = current.DMSOLimit;
                AssayVolumeTB.Text = Utils.Round(Units.FromDefaultUnits(AssayVolume, Units.LargeVolumeUnit), 13).ToString();
                DMSOLimitTB.Text = Utils.Round(DMSOLimit * 100.0, 13).ToString();

                SelectorPlateGrid.SizeChanged += (s, e) => Selector?.SizeToThis(e.NewSize.Width, e.NewSize.Height);
                ComboBox cb = (ComboBox)FindName("WellPlateCB");
                cb.DisplayMemberPath = "FullName";
                cb.ItemsSource = WellPlates;
                // A plate type not on the list (a sub-plate) leaves nothing selected.
                cb.SelectedItem = current.PlateType;
                if (cb.SelectedItem == null)
                    cb.SelectedIndex = 0;
            }
            if (PlateGrid != null)
                PlateGrid.SizeChanged += (s, e) => (PlateGrid.Children.Count > 0 ? PlateGrid.Children[0] as LayoutPlate : null)?.SizeToThis(e.NewSize.Width, e.NewSize.Height);

            SelectPage(0);
        }

        /// <summary>
        /// Shows page number page (and its chevron); the subclass's SelectPage does the rest.
        /// </summary>
        protected void SelectPageHelper(int page)
        {
            Page = page;
            logger.Debug(WizardID + " page " + page);
            for (int i = 0; i < Chevrons.Children.Count; i++)
            {
                if (Chevrons.Children[i] is ChevronSegment cs)
                    cs.Highlighted = i == page;
            }
            for (int i = 0; i < Pages.Children.Count; i++)
                Pages.Children[i].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed;
        }

        protected void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Page > 0)
                SelectPage(Page - 1);
        }

        protected void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Page == SummaryPage)
            {
                Finish();
                return;
            }
            if (Page == PlatePage)
                ReadPlatePage();
            if (Page == TitrationPage && ShiftExtensionCheck())
                return;
            SelectPage(Page + 1);
        }

        protected void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Plate page

        protected void WellPlateCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            WellPlate wp = (sender as ComboBox)?.SelectedItem as WellPlate;
            if (wp == null)
                return;

            // The first choice is the current plate's type, with that plate's assay volume; a
            // later choice starts from the new type's default volume.
            if (PlateType != null && wp != PlateType)
                AssayVolumeTB.Text = Utils.Round(Units.FromDefaultUnits(wp.DefaultAssayVolume, Units.LargeVolumeUnit), 13).ToString();
            PlateType = wp;

            Selector = new SelectorPlate(wp);
            SelectorPlateGrid.Children.Clear();
            SelectorPlateGrid.Children.Add(Selector);
            if (SelectorPlateGrid.ActualWidth > 0)
                Selector.SizeToThis(SelectorPlateGrid.ActualWidth, SelectorPlateGrid.ActualHeight);
        }

        /// <summary>
        /// Text that does not parse keeps the value before; the DMSO limit is entered in percent.
        /// </summary>
        private void ReadPlatePage()
        {
            double vol = Utils.Parse(AssayVolumeTB.Text, Units.FromDefaultUnits(AssayVolume, Units.LargeVolumeUnit), true);
            AssayVolume = Units.ToDefaultUnits(Utils.EnforceMinimum(vol, 0.0), Units.LargeVolumeUnit);
            DMSOLimit = Utils.EnforceMinimum(Utils.Parse(DMSOLimitTB.Text, DMSOLimit * 100.0), 0.0) / 100.0;
        }

        #endregion

        #region Layout

        protected void ClearLayoutCounters()
        {
            PlateOffset = 0;
            LayoutRegion = 0;
            LastPlateOffsetUsed = -1;
        }

        /// <summary>
        /// The next area to fill, on plate PlateOffset, moving to the next plate when this one has
        /// no region left; null when the plate has none at all. GridFit takes the places where the
        /// Selector's last CheckFit fits its rows x columns grid; otherwise the wells free for a
        /// packed layout: the runs between excluded rows and columns (Selector.CalcRegions) when
        /// the layout must not cross them, or else the whole plate without them.
        /// </summary>
        protected PlateRegion NextRegion(bool GridFit = false)
        {
            List<Region> regions = new List<Region>();
            if (Selector == null)
                return null;
            if (GridFit)
            {
                foreach (Coord c in Selector.FitCoords)
                    regions.Add(new Region(c.R, c.C, Selector.FittingRows, Selector.FittingCols));
            }
            else if (DontCrossExcluded)
                regions.AddRange(Selector.Regions);
            else
                regions.Add(new Region(0, 0, Selector.AvailableRows, Selector.AvailableCols));
            if (regions.Count < 1)
                return null;

            if (LayoutRegion >= regions.Count)
            {
                PlateOffset++;
                LayoutRegion = 0;
            }
            Region r = regions[LayoutRegion++];

            PlateRegion region = new PlateRegion() { PlateOffset = PlateOffset, ClearSubRegion = false };
            region.RowList = FreeFrom(Selector.RowBlocked, r.R, r.Rows);
            region.ColList = FreeFrom(Selector.ColBlocked, r.C, r.Cols);
            region.AvailRows = region.RowList.Count;
            region.AvailCols = region.ColList.Count;
            return region;
        }

        /// <summary>
        /// The first Count indices from From on that are not blocked.
        /// </summary>
        private static List<int> FreeFrom(bool[] Blocked, int From, int Count)
        {
            List<int> free = new List<int>();
            for (int i = From; i < Blocked.Length && free.Count < Count; i++)
            {
                if (!Blocked[i])
                    free.Add(i);
            }
            return free;
        }

        /// <summary>
        /// Wraps a row or column index that ran past the region to the start of the next one
        /// (by rows: the column wraps into the next row); true, with both back at 0, when that
        /// leaves the region.
        /// </summary>
        protected bool CheckForFull(ref int row, int rows, ref int col, int cols)
        {
            return CheckForFull(ByRows, ref row, rows, ref col, cols);
        }

        private static bool CheckForFull(bool byRows, ref int row, int rows, ref int col, int cols)
        {
            if (byRows)
            {
                if (col >= cols)
                {
                    col = 0;
                    row++;
                }
                if (row < rows)
                    return false;
            }
            else
            {
                if (row >= rows)
                {
                    row = 0;
                    col++;
                }
                if (col < cols)
                    return false;
            }
            row = col = 0;
            return true;
        }

        /// <summary>
        /// Moves to the well that the next value goes in. After a Normal step (a well was filled)
        /// that is the next well of the region, or the first of the next region once this one is
        /// full; after NewRowCol, RegionFull or NewPlate the caller has already moved. A packed
        /// layout fills by rows or columns as ByRows says; a grid region (titration levels down
        /// the rows) is always filled column by column. True when there is no region to fill.
        /// </summary>
        protected bool DoLayoutPre(bool PackedLayout, ref NewRowColResult result, ref PlateRegion region, ref int rowidx, ref int colidx)
        {
            if (region == null)
                return true;
            bool byRows = PackedLayout && ByRows;
            switch (result)
            {
                case NewRowColResult.Normal:
                    if (byRows)
                        colidx++;
                    else
                        rowidx++;
                    if (CheckForFull(byRows, ref rowidx, region.AvailRows, ref colidx, region.AvailCols))
                        region = NextRegion(!PackedLayout);
                    break;
                case NewRowColResult.RegionFull:
                case NewRowColResult.NewPlate:
                    rowidx = colidx = 0;
                    break;
            }
            return region == null || region.AvailRows < 1 || region.AvailCols < 1;
        }

        #endregion

        #region Titration panels

        /// <summary>
        /// Gives To the titration settings of From (page, levels, zero, replicates, values,
        /// spacing, flow and direction); To keeps its own fluid.
        /// </summary>
        protected void CopyTitration(WizardTitration From, WizardTitration To)
        {
            To.EmbeddedPanel.SetResults(From.EmbeddedPanel.GetResults(false));
        }

        #endregion

        #region Summary

        protected void ClearNewPlates()
        {
            Layout = null;
            NewPlateCount = 0;
            ShownPlate = 0;
            if (PlateGrid != null)
                PlateGrid.Children.Clear();
            if (PlateNav != null)
                PlateNav.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the subclass layout and shows its plates; the new plates are named from
        /// PlateNameKey with the plate number (and PlateNameParam).
        /// </summary>
        protected void SummaryHelper(string PlateNameKey, string PlateNameParam = null)
        {
            this.PlateNameKey = PlateNameKey;
            this.PlateNameParam = PlateNameParam;
            ClearNewPlates();

            Layout = DoLayout();
            if (Layout == null || Layout.Count < 1)
            {
                Layout = null;
                SummaryPrompt.Text = UILocalization.GetString("Error.WizardSizeLimit.Message");
                SummaryPrompt.Visibility = Visibility.Visible;
                return;
            }
            NewPlateCount = LastPlateOffsetUsed + 1;
            logger.Debug(WizardID + ": " + Layout.Count + " wells on " + NewPlateCount + " new plate(s)");

            PlateNav.Visibility = NewPlateCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            ShowSummaryPlate();

            NextOrFinish.IsEnabled = !Globals.CurrentProtocol.CheckWellAndPlateCounts(NewPlateCount, NewPlateCount * PlateType.WellQty, ObscureGrid);
        }

        private string PlateName(int Offset)
        {
            return UILocalization.GetStringWithParameters(PlateNameKey, new object[] { Offset + 1, PlateNameParam });
        }

        private void ShowSummaryPlate()
        {
            PlateLabel.Text = PlateName(ShownPlate);
            PrevPlate.IsEnabled = ShownPlate > 0;
            NextPlate.IsEnabled = ShownPlate < NewPlateCount - 1;

            LayoutPlate lp = new LayoutPlate(PlateType);
            foreach (KeyValuePair<int, List<IDAndValue>> kvp in Layout)
            {
                Utils.SplitPRC(kvp.Key, out int plate, out int row, out int col);
                if (plate != ShownPlate || kvp.Value.Count < 1)
                    continue;
                // A well shows its first fluid, shaded by its share of that fluid's largest value.
                IDAndValue idv = kvp.Value[0];
                Fluid f = Globals.CurrentProtocol.FindFluid(idv.ID);
                if (f == null)
                    continue;
                double max = MaxValues.TryGetValue(idv.ID, out double m) ? m : idv.Value;
                lp.Wells[row, col].Fill = new SolidColorBrush(f.FadedBridelorColor(idv.Value, max));
            }
            PlateGrid.Children.Clear();
            PlateGrid.Children.Add(lp);
            if (PlateGrid.ActualWidth > 0)
                lp.SizeToThis(PlateGrid.ActualWidth, PlateGrid.ActualHeight);
        }

        protected void PrevPlate_Click(object sender, RoutedEventArgs e)
        {
            if (Layout == null || ShownPlate < 1)
                return;
            ShownPlate--;
            ShowSummaryPlate();
        }

        protected void NextPlate_Click(object sender, RoutedEventArgs e)
        {
            if (Layout == null || ShownPlate >= NewPlateCount - 1)
                return;
            ShownPlate++;
            ShowSummaryPlate();
        }

        /// <summary>
        /// Adds the summary's plates to the protocol after its last plate, with the wizard's
        /// fluids, backfill and randomization, as one undo step; then logs and closes.
        /// </summary>
        private void Finish()
        {
            if (Layout != null && NewPlateCount > 0)
            {
                // Backfill ticked: the type is chosen in the Backfill command's window (wizard
                // mode) for the control's class; cancelling there keeps the wizard open.
                BackfillGroup backfill = null;
                if (BackfillAndRandomize?.BackfillCB.IsChecked == true)
                {
                    BackfillTypes type = BackfillTypes.ToMaxVolume;
                    double param = 0;
                    int classID = (BackfillAndRandomize.BackfillClassCB.SelectedItem as FluidClass)?.ID ?? -1;
                    if (!BackfillWindow.ShowBlocking(this, (List<FluidClass>)BackfillAndRandomize.BackfillClassCB.ItemsSource, ref type, ref param, ref classID, true)
                        || type == BackfillTypes.Unknown)
                        return;
                    backfill = new BackfillGroup(Globals.CurrentProtocol, type, param, classID, false);
                }
                UndoRedo.CreatePlatesUndoPointWithDescription(WizardID, true);
                try
                {
                    Globals.CurrentProtocol.MergeWizardFluids();
                    int firstIdx = Globals.CurrentPlates.Count;
                    List<Plate> plates = new List<Plate>();
                    for (int offset = 0; offset < NewPlateCount; offset++)
                    {
                        int first = Globals.CurrentPlates.Count;
                        Plate plate = new Plate(Globals.CurrentProtocol, first, PlateType);
                        plate.Name = PlateName(offset);
                        plate.AssayVolume = AssayVolume;
                        plate.DMSOLimit = DMSOLimit;
                        Plate.AddPlateToList(ref Globals.CurrentProtocol.PlateList, plate);
                        UndoRedo.SaveNewPlateIdx(plate.Idx);
                        // A type with custom sub-plates adds them after the plate: each gets its visual plate
                        for (int i = first; i < Globals.CurrentPlates.Count; i++)
                        {
                            Globals.CurrentPlates[i].Initializing = false;
                            Globals.MultiPlate.CreateVisualPlate(Globals.CurrentPlates[i]);
                        }
                        plates.Add(plate);
                    }
                    if (backfill != null)
                    {
                        backfill.AddToBackfillGroups(Globals.CurrentProtocol);
                        UndoRedo.SaveNewBackfillID(backfill.ID);
                    }
                    List<int> wells = new List<int>();
                    foreach (KeyValuePair<int, List<IDAndValue>> kvp in Layout)
                    {
                        Utils.SplitPRC(kvp.Key, out int offset, out int row, out int col);
                        foreach (IDAndValue idv in kvp.Value)
                            plates[offset].Wells[row, col].SetValue(Globals.CurrentProtocol.FindFluid(idv.ID), idv.Value);
                        if (backfill != null)
                            plates[offset].Wells[row, col].AddBackfill(backfill);
                        wells.Add(Utils.MakePRC(plates[offset].Idx, row, col));
                    }
                    if (backfill != null)
                        Event.LogGxP("PROTOCOL", "CREATE", "NORMALIZATION", backfill.Label + " over " + wells.Count + " wells on " + plates.Count + " plate(s)");
                    if (BackfillAndRandomize?.RandomizeCB.IsChecked == true)
                    {
                        Randomize.DoRandomize(plates, wells);
                        Globals.CurrentProtocol.CountRandomizedNow(null);
                    }
                    Globals.MultiPlate.SetCurrentPlate(firstIdx);
                    DoWhileUndoActive();
                }
                finally
                {
                    UndoRedo.CloseUndo();
                }
            }
            LogGxP();
            Close();
        }

        #endregion
    }
}
