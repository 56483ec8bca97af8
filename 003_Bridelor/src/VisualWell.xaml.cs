using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary>
    /// One well of a VisualPlate. It draws the fluids of the well it shows (the randomized well
    /// standing at this location when randomization is viewed), its selection and pre-selection
    /// outline, the keyboard (current) mark, junk and lock marks and, in a run, what was
    /// dispensed. Wells are pooled: DereferenceAndDisconnect puts a well in the cache, GetOne
    /// takes it out again.
    /// </summary>
    public partial class VisualWell : UserControl
    {
        /// <summary>
        /// Selection state of the four neighbours. The outline is drawn only on the sides where
        /// the neighbour is not in the same state, so a block of wells gets one outline.
        /// </summary>
        public class NeighborSelection
        {
            public bool LeftSelected, TopSelected, RightSelected, BottomSelected;
            public bool LeftPreSelected, TopPreSelected, RightPreSelected, BottomPreSelected;

            public void Clear()
            {
                LeftSelected = TopSelected = RightSelected = BottomSelected = false;
                LeftPreSelected = TopPreSelected = RightPreSelected = BottomPreSelected = false;
            }
        }

        static Stack<VisualWell> Cache = new Stack<VisualWell>();

        public static Brush SelectedBorderBrush { get { return Globals.HPBlueBrush; } }

        VisualPlate ParentPlate;
        Well TheWell;                       // the well at this location of the plate
        VisualModes Mode = VisualModes.Cache;

        public int VisualRow { get; private set; }
        public int VisualCol { get; private set; }

        /// <summary>
        /// A cached well waits in the pool and shows no well.
        /// </summary>
        public bool IsCached { get { return Mode == VisualModes.Cache; } }

        /// <summary>
        /// The well shown here: while randomization is viewed, the randomized well placed at this
        /// location (Well.EventWell sends its events here).
        /// </summary>
        public Well ViewedWell
        {
            get
            {
                if (TheWell != null && Randomize.ViewingRandomized && TheWell.RandomizedWellAtThisLocation != null)
                    return TheWell.RandomizedWellAtThisLocation;
                return TheWell;
            }
        }

        bool _Selected;
        bool PreSelected;
        bool PreSelectSubtracts;
        bool _Current;

        // Sides drawn by the last UpdateFillAndBorders, kept so a resize can lay them out again
        bool LeftSame, TopSame, RightSame, BottomSame;

        double GapRight, GapBottom, Outline;
        Thickness OutlineMargin;

        // Fluid IDs and backfill class IDs dispensed into this well during the run
        HashSet<int> DispensedFluidIDs = new HashSet<int>();
        HashSet<int> DispensedBackfillClassIDs = new HashSet<int>();

        // What the last draw showed, so Redraw(true) can keep it when nothing changed
        (int, VisualModes, bool, Well, int, int) DrawnKey;
        bool WellChanged = true;

        VisualWell()
        {
            InitializeComponent();
        }

        public static VisualWell GetOne(VisualPlate ParentPlate, Well TheWell, int Row, int Col, VisualModes Mode)
        {
            VisualWell W = (Cache.Count > 0) ? Cache.Pop() : new VisualWell();
            W.ParentPlate = ParentPlate;
            W.TheWell = TheWell;
            W.VisualRow = Row;
            W.VisualCol = Col;
            W.Mode = Mode;
            W._Selected = W.PreSelected = false;
            W.Current = false;
            W.DispensedFluidIDs.Clear();
            W.DispensedBackfillClassIDs.Clear();
            W.SelectionBorder.Visibility = Visibility.Collapsed;
            TheWell.PropertyChanged += W.OnWellPropertyChanged;
            W.WellChanged = true;
            W.Redraw(false);
            return W;
        }

        public void DereferenceAndDisconnect()
        {
            if (IsCached) return;
            TheWell.PropertyChanged -= OnWellPropertyChanged;
            TheWell = null;
            ParentPlate = null;
            Mode = VisualModes.Cache;
            Cache.Push(this);
        }

        void OnWellPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            WellChanged = true;
            Redraw(true);
        }

        public void SetMode(VisualModes NewMode)
        {
            // A new run starts with nothing dispensed
            if (NewMode == VisualModes.Run && Mode != VisualModes.Run)
            {
                DispensedFluidIDs.Clear();
                DispensedBackfillClassIDs.Clear();
            }
            Mode = NewMode;
        }

        #region Selection

        public bool Selected
        {
            get { return _Selected; }
            set
            {
                if (value)
                    SetSelectedNoEvent();
                else
                    ClearSelectedNoEvent();
                ParentPlate.SelectionChanged();
            }
        }

        /// <summary>
        /// Selects the well without telling the plate. A locked well cannot be selected: then the
        /// well stays unselected and this returns true.
        /// </summary>
        public bool SetSelectedNoEvent()
        {
            if (ViewedWell.Locked) return true;
            _Selected = true;
            return false;
        }

        public void ClearSelectedNoEvent()
        {
            _Selected = false;
        }

        /// <summary>
        /// Marks the well as under the selection rectangle; Subtract marks it for removal from the
        /// selection. Locked wells are never added.
        /// </summary>
        public void SetPreSelected(bool Subtract)
        {
            if (!Subtract && ViewedWell.Locked) return;
            PreSelected = true;
            PreSelectSubtracts = Subtract;
        }

        public void ClearPreSelection()
        {
            PreSelected = false;
        }

        public void FinalizePreSelection()
        {
            if (!PreSelected) return;
            if (PreSelectSubtracts)
                ClearSelectedNoEvent();
            else
                SetSelectedNoEvent();
            PreSelected = false;
        }

        /// <summary>
        /// A well marked for subtraction counts as pre-selected, not as selected.
        /// </summary>
        public void GetSelectedAndPreSelected(out bool IsSelected, out bool IsPreSelected)
        {
            IsPreSelected = PreSelected;
            IsSelected = _Selected && !(PreSelected && PreSelectSubtracts);
        }

        /// <summary>
        /// The keyboard well of the current plate
        /// </summary>
        public bool Current
        {
            get { return _Current; }
            set
            {
                _Current = value;
                CurrentMark.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        static bool SameState(bool PreSelected, bool NeighborSelected, bool NeighborPreSelected)
        {
            return PreSelected ? NeighborPreSelected : (NeighborSelected && !NeighborPreSelected);
        }

        /// <summary>
        /// Outline and tint of a selected or pre-selected well: a side is drawn only where the
        /// neighbour differs, and toward a same-state neighbour on the right or below the outline
        /// reaches across the gap between the wells.
        /// </summary>
        public void UpdateFillAndBorders(NeighborSelection NS)
        {
            GetSelectedAndPreSelected(out bool Sel, out bool Pre);
            if (!Sel && !Pre)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }
            LeftSame = SameState(Pre, NS.LeftSelected, NS.LeftPreSelected);
            TopSame = SameState(Pre, NS.TopSelected, NS.TopPreSelected);
            RightSame = SameState(Pre, NS.RightSelected, NS.RightPreSelected);
            BottomSame = SameState(Pre, NS.BottomSelected, NS.BottomPreSelected);

            SelectionBorder.BorderBrush = Pre ? Globals.AccentBrushLight : SelectedBorderBrush;
            SelectionBorder.Background = Pre ? Globals.AccentBrushPoint1 : Globals.AccentBrushPoint2;
            LayoutSelectionBorder();
            SelectionBorder.Visibility = Visibility.Visible;
        }

        void LayoutSelectionBorder()
        {
            SelectionBorder.BorderThickness = new Thickness(LeftSame ? 0 : Outline, TopSame ? 0 : Outline,
                RightSame ? 0 : Outline, BottomSame ? 0 : Outline);
            SelectionBorder.Margin = new Thickness(OutlineMargin.Left, OutlineMargin.Top,
                OutlineMargin.Right - (RightSame ? GapRight : 0), OutlineMargin.Bottom - (BottomSame ? GapBottom : 0));
        }

        #endregion

        public void UpdateDimensions(double WellWidth, double WellHeight, double ColPitch, double RowPitch,
            Thickness WellMargin, double OutlineThickness, Thickness OutlineMargin)
        {
            Width = WellWidth;
            Height = WellHeight;
            Margin = WellMargin;
            GapRight = ColPitch - WellWidth;
            GapBottom = RowPitch - WellHeight;
            Outline = OutlineThickness;
            this.OutlineMargin = OutlineMargin;
            LockMark.Width = WellWidth / 3;
            LockMark.Height = WellHeight / 3;
            LayoutSelectionBorder();
        }

        #region Run

        public void SetFluidDispensed(int FluidID)
        {
            DispensedFluidIDs.Add(FluidID);
            Redraw(true);
        }

        public void SetBackfillDispensed(int ClassID)
        {
            DispensedBackfillClassIDs.Add(ClassID);
            Redraw(true);
        }

        /// <summary>
        /// True if the fluid with this dispense index went into the well. Backfill fluids of the
        /// run are not protocol fluids: for them any backfill dispensed here counts.
        /// </summary>
        public bool IsDispensed(int DispenseIdx)
        {
            Fluid F = Globals.CurrentProtocol.FindFluidByDispenseIdx(DispenseIdx);
            if (F == null) return DispensedBackfillClassIDs.Count > 0;
            return DispensedFluidIDs.Contains(F.ID);
        }

        bool BackfillDispensed(Well W)
        {
            foreach (int BackfillID in W.GetSortedBackfillIDs())
            {
                BackfillGroup Group = Globals.CurrentProtocol.GetGroup(BackfillID);
                if (Group != null && !DispensedBackfillClassIDs.Contains(Group.ClassID)) return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Draws the viewed fluids of the well: one fluid fills the well, faded by its value
        /// against the largest well value; several fluids share it in stripes. The multiplate's
        /// view fluid is -1 for all fluids, -2 for the dispensed ones, else one fluid ID. In a run,
        /// fluids still to dispense are pale. allow_cache keeps the last draw when neither the
        /// well nor the view changed.
        /// </summary>
        public void Redraw(bool allow_cache = true)
        {
            if (IsCached) return;

            Well W = ViewedWell;
            bool Run = (Mode == VisualModes.Run);
            int ViewFluidID = (ParentPlate.ParentVisualMultiPlate != null) ? ParentPlate.ParentVisualMultiPlate.ViewFluidID : -1;
            bool ShowBackfill = Run ? Backfill.ViewingBackfillDuringRun : Backfill.ViewingBackfill;

            var Key = (ViewFluidID, Mode, ShowBackfill, W, DispensedFluidIDs.Count, DispensedBackfillClassIDs.Count);
            if (allow_cache && !WellChanged && Key.Equals(DrawnKey)) return;
            DrawnKey = Key;
            WellChanged = false;

            List<Color> Colors = new List<Color>();
            foreach (int FluidID in W.GetFluidIDs())
            {
                if (ViewFluidID >= 0 && FluidID != ViewFluidID) continue;
                Fluid F = Globals.CurrentProtocol.FindFluid(FluidID);
                if (F == null) continue;
                if ((Run || ViewFluidID == -2) && F.NoDispense) continue;

                if (Run)
                    Colors.Add(DispensedFluidIDs.Contains(FluidID) ? F.Color.Color : F.Color.LightColor);
                else
                {
                    double Max = (Mode == VisualModes.Wizard) ? ParentPlate.GetWizardMaxValue(FluidID) : F.MaxWellValue;
                    Colors.Add(F.FadedBridelorColor(W.GetValueForMode(F), Max));
                }
            }
            if (ShowBackfill && W.HasBackfill())
                Colors.Add((!Run || BackfillDispensed(W)) ? Globals.BackfillColor.Color : Globals.BackfillColor.LightColor);

            if (Colors.Count == 0)
                WellShape.Fill = Brushes.White;
            else if (Colors.Count == 1)
                WellShape.Fill = new SolidColorBrush(Colors[0]);
            else
            {
                // Side by side stripes: each color holds between two stops at the same offset
                GradientStopCollection Stops = new GradientStopCollection();
                for (int i = 0; i < Colors.Count; i++)
                {
                    Stops.Add(new GradientStop(Colors[i], (double)i / Colors.Count));
                    Stops.Add(new GradientStop(Colors[i], (double)(i + 1) / Colors.Count));
                }
                WellShape.Fill = new LinearGradientBrush(Stops, 0.0);
            }

            JunkMark.Visibility = W.JunkWell ? Visibility.Visible : Visibility.Collapsed;
            LockMark.Visibility = W.Locked ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
