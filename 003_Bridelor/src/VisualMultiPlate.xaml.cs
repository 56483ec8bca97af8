using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using log4net;

namespace Bridelor
{
    /// <summary>
    /// The main window's plate canvas: one VisualPlate per plate of the current protocol, laid out
    /// in a grid that fits the scroll viewer's viewport at zoom 1 and grows with the zoom. It keeps
    /// the current plate, plate selection and the rubber band well selection, and adds, removes,
    /// moves and clears plates.
    /// </summary>
    public partial class VisualMultiPlate : UserControl
    {
        private static ILog logger = LogManager.GetLogger("Debug");

        /// <summary>
        /// In plate order: VisualPlates[i] shows Globals.CurrentPlates[i].
        /// </summary>
        public static List<VisualPlate> VisualPlates = new List<VisualPlate>();

        public static VisualPlate CurrentVPlate { get; private set; }

        public static int CurrentVPlateIdx { get { return (CurrentVPlate == null) ? -1 : CurrentVPlate.ThePlate.Idx; } }

        /// <summary>
        /// The keyboard well of the current plate, null when there is none.
        /// </summary>
        public static VisualWell CurrentVWell
        {
            get
            {
                if (CurrentVPlate == null || CurrentVPlate.CurrentWellRow < 0 || CurrentVPlate.CurrentWellCol < 0) return null;
                return CurrentVPlate.VisualWells[CurrentVPlate.CurrentWellRow, CurrentVPlate.CurrentWellCol];
            }
        }

        public static bool ShiftWithLeftMouse
        {
            get { return (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && Mouse.LeftButton == MouseButtonState.Pressed; }
        }

        public static bool CtrlWithLeftMouse
        {
            get { return (Keyboard.Modifiers & ModifierKeys.Control) != 0 && Mouse.LeftButton == MouseButtonState.Pressed; }
        }

        /// <summary>
        /// Fluid the wells show: -1 all fluids, -2 the dispensed ones, else a fluid ID.
        /// </summary>
        public int ViewFluidID { get; private set; } = -1;

        // Space around each plate within its slot
        const double PlateMargin = 6;

        double ViewWidth, ViewHeight;
        int PlateCols = 1, PlateRows = 1;

        // Rubber band selection
        Select.PreSelectModes SelectMode = Select.PreSelectModes.Not;
        Point SelectStart;
        VisualPlate RowColPlate;
        Rectangle RubberBand;
        List<VisualPlate> PreSelectedPlates = new List<VisualPlate>();

        // Counts rebuilds, so a rebuild still running for an older protocol stops
        int RebuildID = 0;

        public VisualMultiPlate()
        {
            InitializeComponent();
        }

        #region Building

        VisualPlate AddVisualPlate(Plate P)
        {
            VisualPlate vp = new VisualPlate(this, P);
            VisualPlates.Insert(Math.Min(P.Idx, VisualPlates.Count), vp);
            TheCanvas.Children.Add(vp);
            return vp;
        }

        /// <summary>
        /// Makes the plate's visual plate at the plate's index (the plate is already in the list).
        /// </summary>
        public void CreateVisualPlate(Plate P)
        {
            AddVisualPlate(P);
            RenumberPlates();
            SizeAndPlacePlates();
        }

        /// <summary>
        /// A new visual plate for the plate at Idx, after its wells were rebuilt.
        /// </summary>
        public void ReplaceVisualPlate(int Idx)
        {
            CancelSelecting();
            Select.ClearSelection();
            VisualPlate Old = VisualPlates[Idx];
            bool WasCurrent = (Old == CurrentVPlate);
            Old.DereferenceAndDisconnect();
            TheCanvas.Children.Remove(Old);
            VisualPlates.RemoveAt(Idx);
            AddVisualPlate(Globals.CurrentPlates[Idx]);
            SizeAndPlacePlates();
            if (WasCurrent)
            {
                CurrentVPlate = null;
                SetCurrentPlate(Idx);
            }
        }

        public void RemoveVPlates()
        {
            CancelSelecting();
            RebuildID++;
            foreach (VisualPlate vp in VisualPlates)
            {
                vp.DereferenceAndDisconnect();
            }
            VisualPlates.Clear();
            TheCanvas.Children.Clear();
            CurrentVPlate = null;
        }

        /// <summary>
        /// Makes the visual plates of the current protocol. Inline, all are made at once and this
        /// returns true. Otherwise one plate is made per dispatcher pass, Callback gets each plate
        /// index as it is made and -1 once all are made, and this returns false.
        /// </summary>
        public bool BeginRebuildVisualPlates(Action<int> Callback, bool DoInline)
        {
            RemoveVPlates();
            if (DoInline)
            {
                foreach (Plate P in Globals.CurrentPlates)
                {
                    AddVisualPlate(P);
                }
                SizeAndPlacePlates();
                return true;
            }
            RebuildNext(RebuildID, 0, Callback);
            return false;
        }

        void RebuildNext(int ID, int Idx, Action<int> Callback)
        {
            if (ID != RebuildID) return;
            if (Idx < Globals.CurrentPlates.Count)
            {
                AddVisualPlate(Globals.CurrentPlates[Idx]);
                Callback(Idx);
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => RebuildNext(ID, Idx + 1, Callback)));
                return;
            }
            SizeAndPlacePlates();
            Callback(-1);
        }

        /// <summary>
        /// Plate indices follow the list order again; the move buttons follow the plate count.
        /// </summary>
        void RenumberPlates()
        {
            for (int i = 0; i < Globals.CurrentPlates.Count; i++)
            {
                Globals.CurrentPlates[i].Idx = i;
                Globals.CurrentPlates[i].RefreshPlateOfPlatesString();
            }
            foreach (VisualPlate vp in VisualPlates)
            {
                vp.UpdatePlateMoveUI();
            }
        }

        #endregion

        #region Sizing and zoom

        double Zoom { get { return Globals.MainWindow.Zoomer.Value; } }

        /// <summary>
        /// Called on every layout pass with the viewport size.
        /// </summary>
        public void SizeToThis(double Width, double Height)
        {
            if (Width == ViewWidth && Height == ViewHeight) return;
            ViewWidth = Width;
            ViewHeight = Height;
            Resize(false);
        }

        /// <summary>
        /// Lays the plates out for the present zoom; KeepCenter keeps the same spot in the middle
        /// of the view.
        /// </summary>
        public void Resize(bool KeepCenter)
        {
            ScrollViewer SV = Globals.MainWindow.PlateScroller;
            double OldWidth = TheCanvas.Width;
            double OldHeight = TheCanvas.Height;
            double CenterX = SV.HorizontalOffset + ViewWidth / 2;
            double CenterY = SV.VerticalOffset + ViewHeight / 2;

            SizeAndPlacePlates();

            if (KeepCenter && OldWidth > 0 && OldHeight > 0)
            {
                CenterOn(CenterX * TheCanvas.Width / OldWidth, CenterY * TheCanvas.Height / OldHeight);
            }
        }

        /// <summary>
        /// Picks the number of plate columns that gives the largest plates in the viewport, then
        /// gives each plate a slot of viewport / columns (rows) times the zoom.
        /// </summary>
        public void SizeAndPlacePlates()
        {
            if (ViewWidth < 1 || ViewHeight < 1) return;

            int N = Math.Max(1, VisualPlates.Count);
            double Best = -1;
            for (int c = 1; c <= N; c++)
            {
                int r = (N + c - 1) / c;
                double PlateWidth = Math.Min(ViewWidth / c, ViewHeight / r * VisualPlateRoot.WidthHeightRatio);
                if (PlateWidth > Best)
                {
                    Best = PlateWidth;
                    PlateCols = c;
                    PlateRows = r;
                }
            }

            // Whole pixels, so at zoom 1 the canvas never outgrows the viewport and calls for
            // scroll bars
            double SlotWidth = Math.Floor(ViewWidth / PlateCols * Zoom);
            double SlotHeight = Math.Floor(ViewHeight / PlateRows * Zoom);
            TheCanvas.Width = SlotWidth * PlateCols;
            TheCanvas.Height = SlotHeight * PlateRows;

            for (int i = 0; i < VisualPlates.Count; i++)
            {
                VisualPlate vp = VisualPlates[i];
                vp.VisualRow = i / PlateCols;
                vp.VisualCol = i % PlateCols;
                vp.SizeToThis(SlotWidth - 2 * PlateMargin, SlotHeight - 2 * PlateMargin - vp.InfoHeight);
                vp.CanvasLeft = vp.VisualCol * SlotWidth + (SlotWidth - vp.Width) / 2;
                vp.CanvasTop = vp.VisualRow * SlotHeight + (SlotHeight - vp.Height) / 2;
            }
        }

        void CenterOn(double X, double Y)
        {
            ScrollViewer SV = Globals.MainWindow.PlateScroller;
            SV.ScrollToHorizontalOffset(X - ViewWidth / 2);
            SV.ScrollToVerticalOffset(Y - ViewHeight / 2);
        }

        /// <summary>
        /// Zooms so that one plate (Idx -1: the current one) fills the view, and centers it.
        /// </summary>
        public void SizeAndCenterPlate(int Idx)
        {
            if (Idx < 0) Idx = CurrentVPlateIdx;
            if (Idx < 0 || Idx >= VisualPlates.Count || ViewWidth < 1 || ViewHeight < 1) return;

            SizeAndPlacePlates();
            double Full = Math.Min(ViewWidth, ViewHeight * VisualPlateRoot.WidthHeightRatio);
            double InGrid = Math.Min(ViewWidth / PlateCols, ViewHeight / PlateRows * VisualPlateRoot.WidthHeightRatio);
            Globals.MainWindow.Zoomer.Value = Full / InGrid;
            SizeAndPlacePlates();

            VisualPlate vp = VisualPlates[Idx];
            CenterOn(vp.CanvasLeft + vp.Width / 2, vp.CanvasTop + vp.Height / 2);
        }

        public void SizeAndCenterAllPlates()
        {
            Globals.MainWindow.Zoomer.ZoomToDefault();
            SizeAndPlacePlates();
            Globals.MainWindow.PlateScroller.ScrollToHome();
        }

        /// <summary>
        /// Zooms so that the wells of one plate (Idx -1: the current one) fill the view, and
        /// centers them.
        /// </summary>
        public void SizeAndCenterWells(int Idx)
        {
            if (Idx < 0) Idx = CurrentVPlateIdx;
            if (Idx < 0 || Idx >= VisualPlates.Count || ViewWidth < 1 || ViewHeight < 1) return;

            VisualPlate vp = VisualPlates[Idx];
            int Rows = vp.VisualWells.GetLength(0);
            int Cols = vp.VisualWells.GetLength(1);
            double WellsWidth = vp.ColPitch_Scaled * Cols;
            double WellsHeight = vp.RowPitch_Scaled * Rows;
            Globals.MainWindow.Zoomer.Value = Zoom * Math.Min(ViewWidth / WellsWidth, ViewHeight / WellsHeight);
            SizeAndPlacePlates();

            CenterOn(vp.CanvasLeft + vp.PlateType.ExtraOffsetX + vp.RowLabelWidth + vp.ColPitch_Scaled * Cols / 2,
                vp.CanvasTop + vp.PlateType.ExtraOffsetY + vp.InfoHeight + vp.ColumnLabelHeight + vp.RowPitch_Scaled * Rows / 2);
        }

        #endregion

        #region Drawing

        public void Redraw()
        {
            foreach (VisualPlate vp in VisualPlates)
            {
                vp.Redraw(false);
            }
        }

        /// <summary>
        /// Shows the given fluid (-1 all, -2 the dispensed ones); the wells are redrawn when it
        /// changes, or always with ForceRedraw.
        /// </summary>
        public void ViewFluids(int FluidID, bool ForceRedraw)
        {
            bool Changed = (FluidID != ViewFluidID);
            ViewFluidID = FluidID;
            if (Changed || ForceRedraw)
            {
                Redraw();
            }
            if (Changed)
            {
                Globals.SendGlobalEvent(GlobalEvents.ViewFluidChange);
            }
        }

        public object MakePrevPlateToolTip()
        {
            return MakeNeighborToolTip(-1, "S.Main.PrevPlate");
        }

        public object MakeNextPlateToolTip()
        {
            return MakeNeighborToolTip(1, "S.Main.NextPlate");
        }

        object MakeNeighborToolTip(int Offset, string HeadingKey)
        {
            StackPanel SP = new StackPanel();
            SP.Children.Add(Utils.TtTb(UILocalization.GetString(HeadingKey, false), true));
            int Idx = CurrentVPlateIdx + Offset;
            if (CurrentVPlate != null && Idx >= 0 && Idx < VisualPlates.Count)
            {
                SP.Children.Add(VisualPlates[Idx].MakeToolTip());
            }
            return SP;
        }

        #endregion

        #region Current plate and plate selection

        public void SetCurrentPlate(int Idx)
        {
            if (VisualPlates.Count == 0)
            {
                CurrentVPlate = null;
                return;
            }
            SetCurrentPlate(VisualPlates[Math.Max(0, Math.Min(Idx, VisualPlates.Count - 1))], false);
        }

        public void SetCurrentPlate(VisualPlate vp, bool DontChangeSelectedPlates)
        {
            if (CurrentVPlate != null && CurrentVPlate != vp)
            {
                CurrentVPlate.IsCurrent = false;
            }
            CurrentVPlate = vp;
            vp.IsCurrent = true;
            if (!DontChangeSelectedPlates)
            {
                SelectCurrentPlateOnly();
            }
            Globals.SendGlobalEvent(GlobalEvents.CurrentPlateAttributeChange);
        }

        public void PrevPlate()
        {
            GoToPlate(CurrentVPlateIdx - 1);
        }

        public void NextPlate()
        {
            GoToPlate(CurrentVPlateIdx + 1);
        }

        void GoToPlate(int Idx)
        {
            if (Idx < 0 || Idx >= VisualPlates.Count) return;
            SetCurrentPlate(Idx);
            CurrentVPlate.BringIntoView();
        }

        public void SelectCurrentPlateOnly()
        {
            foreach (VisualPlate vp in VisualPlates)
            {
                vp.Selected = (vp == CurrentVPlate);
            }
        }

        /// <summary>
        /// Selects the plates from one index to the other, both included, and no others.
        /// </summary>
        public void SelectPlateRange(int FromIdx, int ToIdx)
        {
            int First = Math.Min(FromIdx, ToIdx);
            int Last = Math.Max(FromIdx, ToIdx);
            foreach (VisualPlate vp in VisualPlates)
            {
                vp.Selected = (vp.ThePlate.Idx >= First && vp.ThePlate.Idx <= Last);
            }
        }

        public List<VisualPlate> GetSelectedPlates()
        {
            return VisualPlates.Where(vp => vp.Selected).ToList();
        }

        #endregion

        #region Well selection

        /// <summary>
        /// A plate recalculated its selection: the selection lists follow.
        /// </summary>
        public void SelectionChanged()
        {
            Select.UpdateSelectionInfo();
        }

        public void ForceSelectionCalcluateNow()
        {
            foreach (VisualPlate vp in VisualPlates)
            {
                vp.ForceSelectionCalcluateNow();
            }
        }

        private void VisualMultiPlateControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Left) return;

            Point P = e.GetPosition(TheCanvas);
            if (CurrentVPlate != null && CurrentVPlate.WhatIsUnder(P.X, P.Y, out int Row, out int Col) && Row >= 0 && Col >= 0)
            {
                CurrentVPlate.SetCurrentWell(Row, Col);
            }

            RowColPlate = null;
            SelectMode = Select.DetermineSelectModeFromMouseDown(P, CtrlWithLeftMouse, ref RowColPlate);
            if (SelectMode == Select.PreSelectModes.Not) return;

            // Without Ctrl a new selection replaces the old one
            if (!CtrlWithLeftMouse)
            {
                Select.ClearSelection();
            }
            SelectStart = P;
            CaptureMouse();
            PreSelect(P);
            e.Handled = true;
        }

        private void VisualMultiPlateControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (SelectMode == Select.PreSelectModes.Not || !IsMouseCaptured) return;
            PreSelect(e.GetPosition(TheCanvas));
        }

        private void VisualMultiPlateControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (SelectMode == Select.PreSelectModes.Not || e.ChangedButton != MouseButton.Left) return;

            SelectMode = Select.PreSelectModes.Not;
            foreach (VisualPlate vp in PreSelectedPlates)
            {
                vp.FinalizePreSelection();
            }
            PreSelectedPlates.Clear();
            EndSelecting();
            e.Handled = true;
        }

        private void VisualMultiPlateControl_LostMouseCapture(object sender, MouseEventArgs e)
        {
            CancelSelecting();
        }

        /// <summary>
        /// Drops a rubber band selection in progress, leaving the selection as it was.
        /// </summary>
        public void CancelSelecting()
        {
            if (SelectMode == Select.PreSelectModes.Not) return;

            SelectMode = Select.PreSelectModes.Not;
            foreach (VisualPlate vp in PreSelectedPlates)
            {
                vp.ClearPreSelection();
            }
            PreSelectedPlates.Clear();
            EndSelecting();
        }

        void EndSelecting()
        {
            if (RubberBand != null) RubberBand.Visibility = Visibility.Collapsed;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        /// <summary>
        /// Pre-selects the wells under the rectangle from the mouse down point to P; in row or
        /// column mode the rows or columns of the plate whose label was clicked.
        /// </summary>
        void PreSelect(Point P)
        {
            double Left = Math.Min(SelectStart.X, P.X);
            double Top = Math.Min(SelectStart.Y, P.Y);
            double Width = Math.Abs(P.X - SelectStart.X);
            double Height = Math.Abs(P.Y - SelectStart.Y);
            ShowRubberBand(Left, Top, Width, Height);

            List<int> PRCList = new List<int>();
            List<int> PlateList = new List<int>();
            if (RowColPlate != null && (SelectMode == Select.PreSelectModes.SelectingRows || SelectMode == Select.PreSelectModes.SelectingCols))
            {
                RowColPlate.WhatIsUnder(SelectMode, Left, Top, Width, Height, PRCList, PlateList);
            }
            else
            {
                foreach (VisualPlate vp in VisualPlates)
                {
                    vp.WhatIsUnder(SelectMode, Left, Top, Width, Height, PRCList, PlateList);
                }
            }

            List<VisualPlate> Touched = new List<VisualPlate>(PreSelectedPlates);
            foreach (VisualPlate vp in PreSelectedPlates)
            {
                foreach (VisualWell W in vp.VisualWells)
                {
                    W.ClearPreSelection();
                }
            }
            PreSelectedPlates.Clear();

            bool Subtract = (SelectMode == Select.PreSelectModes.Subtracting);
            foreach (int PRC in PRCList)
            {
                Utils.SplitPRC(PRC, out int PlateIdx, out int Row, out int Col);
                VisualPlate vp = VisualPlates[PlateIdx];
                vp.VisualWells[Row, Col].SetPreSelected(Subtract);
                if (!PreSelectedPlates.Contains(vp)) PreSelectedPlates.Add(vp);
                if (!Touched.Contains(vp)) Touched.Add(vp);
            }
            foreach (VisualPlate vp in Touched)
            {
                vp.UpdateSelectionAndPreSelection();
            }
        }

        void ShowRubberBand(double Left, double Top, double Width, double Height)
        {
            if (RubberBand == null)
            {
                RubberBand = new Rectangle();
                RubberBand.Stroke = VisualWell.SelectedBorderBrush;
                RubberBand.StrokeThickness = 1;
                RubberBand.StrokeDashArray = new DoubleCollection { 3, 2 };
                RubberBand.Fill = Globals.AccentBrushPoint1;
                RubberBand.IsHitTestVisible = false;
            }
            // A protocol change clears the canvas, rubber band included
            if (!TheCanvas.Children.Contains(RubberBand))
            {
                TheCanvas.Children.Add(RubberBand);
                Panel.SetZIndex(RubberBand, int.MaxValue);
            }
            Canvas.SetLeft(RubberBand, Left);
            Canvas.SetTop(RubberBand, Top);
            RubberBand.Width = Width;
            RubberBand.Height = Height;
            RubberBand.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs a change of wells within one undo point.
        /// </summary>
        void ChangeWells(string UndoKey, Action Change)
        {
            UndoRedo.CreateWellsUndoPoint(UndoKey);
            try
            {
                Change();
            }
            finally
            {
                UndoRedo.CloseUndo();
            }
        }

        /// <summary>
        /// Locks the selected wells. Randomized wells cannot be locked. Locked wells leave the
        /// selection.
        /// </summary>
        public void LockSelected()
        {
            if (Select.SelectionIsRandomized)
            {
                logger.Error("Errors.RandLock");
                Message.ShowError(Errors.RandLock);
                return;
            }
            ChangeWells("S.Undo.Lock", () =>
            {
                foreach (SelectedWell SW in Select.SelectedWells)
                {
                    SW.TheVisualWell.ViewedWell.Locked = true;
                }
            });
            Event.LogGxP("PROTOCOL", "MODIFY", "WELL", "User has locked " + Select.SelectedWells.Count.ToString() + " wells");
            Select.ClearSelection();
        }

        public void JunkWellSelected()
        {
            ChangeWells("S.Undo.JunkWell", () =>
            {
                foreach (SelectedWell SW in Select.SelectedWells)
                {
                    SW.TheVisualWell.ViewedWell.JunkWell = true;
                }
            });
            Event.LogGxP("PROTOCOL", "MODIFY", "WELL", "User has made " + Select.SelectedWells.Count.ToString() + " wells junk wells");
        }

        #endregion

        #region Plate commands

        /// <summary>
        /// Appends a plate like the source one (with the sub-plates of its type), with its visual
        /// plate and an undo point. Null when the plate cannot be added.
        /// </summary>
        Plate AddPlateLike(VisualPlate Source, string UndoKey)
        {
            bool IsSubPlate = Source.IsSubPlate();
            if (IsSubPlate)
            {
                logger.Error("Errors.CannotAddCustomPlate");
                Message.ShowError(Errors.CannotAddCustomPlate);
            }
            if (IsSubPlate || Globals.CurrentProtocol.CheckWellAndPlateCounts(1, Source.ThePlate.WellQty))
            {
                // An undo point the caller opened for the new plate goes with it
                if (UndoRedo.UndoIsOpen()) UndoRedo.CancelUndo();
                return null;
            }

            CancelSelecting();
            Select.ClearSelection();
            int First = Globals.CurrentPlates.Count;
            Plate NewPlate = Source.ThePlate.CreateSimilarPlate();
            for (int i = First; i < Globals.CurrentPlates.Count; i++)
            {
                Globals.CurrentPlates[i].Initializing = false;
                AddVisualPlate(Globals.CurrentPlates[i]);
            }
            RenumberPlates();
            SizeAndPlacePlates();

            // A caller may have opened the undo point already
            if (UndoRedo.UndoIsOpen())
            {
                UndoRedo.SaveNewPlateIdx(NewPlate.Idx);
                UndoRedo.CloseUndo();
            }
            else
            {
                UndoRedo.CreateNewPlateUndoPointAndClose(UndoKey, NewPlate.Idx);
            }
            return NewPlate;
        }

        void ShowNewPlate(Plate NewPlate, string What)
        {
            SetCurrentPlate(NewPlate.Idx);
            CurrentVPlate.BringIntoView();
            Globals.CurrentProtocol.MarkDirty();
            Event.LogGxP("PROTOCOL", "CREATE", "PLATE", What + " " + (NewPlate.Idx + 1).ToString(),
                Event.GxPTypeData("PLATE", NewPlate.ToDictionary()));
        }

        public void NewPlate()
        {
            Plate NewPlate = AddPlateLike(CurrentVPlate, "S.Undo.NewPlate");
            if (NewPlate == null) return;
            ShowNewPlate(NewPlate, "User has added new plate");
        }

        /// <summary>
        /// Appends a copy of the current plate: name, fluids, backfill, locks and randomization.
        /// </summary>
        public void ReplicatePlate()
        {
            Plate Source = CurrentVPlate.ThePlate;
            Plate NewPlate = AddPlateLike(CurrentVPlate, "S.Undo.ReplicatePlate");
            if (NewPlate == null) return;

            NewPlate.Initializing = true;
            NewPlate.Name = Source.Name;
            NewPlate.Initializing = false;
            for (int r = 0; r < Source.Rows; r++)
            {
                for (int c = 0; c < Source.Cols; c++)
                {
                    NewPlate.Wells[r, c].ReplaceFluidsAndBackfill(Source.Wells[r, c], true);
                }
            }
            if (Source.IsRandomized)
            {
                Randomize.CopyRandomize(Source.Idx, NewPlate.Idx, true);
            }
            Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges(NewPlate.Idx);
            ShowNewPlate(NewPlate, "User has replicated plate " + (Source.Idx + 1).ToString() + " as plate");
        }

        public void AskForRemovePlate()
        {
            if (Globals.CurrentPlates.Count <= 1)
            {
                logger.Error("Errors.CannotRemoveAllPlates");
                Message.ShowError(Errors.CannotRemoveAllPlates);
                return;
            }
            if (Message.Show("S.RemovePlate", Message.ButtonSet.YesNo) != Results.Yes) return;

            int Idx = CurrentVPlateIdx;
            Event.LogGxP("PROTOCOL", "DELETE", "PLATE", "User has removed plate " + (Idx + 1).ToString(),
                Event.GxPTypeData("PLATE", CurrentVPlate.ThePlate.ToDictionary()));
            RemovePlateInternal(Idx, true);
        }

        /// <summary>
        /// Removes the plate and its visual plate; SaveUndo keeps the plate in an undo point.
        /// </summary>
        public void RemovePlateInternal(int Idx, bool SaveUndo)
        {
            Plate P = Globals.CurrentPlates[Idx];
            if (SaveUndo)
            {
                UndoRedo.CreateSavePlateUndoPointAndClose("S.Undo.RemovePlate", P);
            }
            CancelSelecting();
            Select.ClearSelection();

            VisualPlate vp = VisualPlates[Idx];
            if (vp == CurrentVPlate) CurrentVPlate = null;
            vp.DereferenceAndDisconnect();
            TheCanvas.Children.Remove(vp);
            VisualPlates.RemoveAt(Idx);
            Globals.CurrentPlates.RemoveAt(Idx);
            P.DereferenceAndDisconnect();

            RenumberPlates();
            SizeAndPlacePlates();
            if (CurrentVPlate == null)
            {
                SetCurrentPlate(Idx);
            }
            Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges();
            Globals.CurrentProtocol.MarkDirty();
        }

        /// <summary>
        /// Removes all fluids and backfill from the wells of the current plate.
        /// </summary>
        public void AskForClearPlate()
        {
            if (Message.Show("S.ClearPlate", Message.ButtonSet.YesNo) != Results.Yes) return;

            Plate P = CurrentVPlate.ThePlate;
            ChangeWells("S.Undo.ClearPlate", () =>
            {
                P.RemoveAllFluids();
                foreach (Well W in P.Wells)
                {
                    W.RemoveAllBackfill();
                }
            });
            Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges(P.Idx);
            Event.LogGxP("PROTOCOL", "DELETE", "WELL", "User has cleared plate " + (P.Idx + 1).ToString());
        }

        public void AskForUnlockPlate()
        {
            if (Message.Show("S.UnlockPlate", Message.ButtonSet.YesNo) != Results.Yes) return;

            Plate P = CurrentVPlate.ThePlate;
            ChangeWells("S.Undo.Unlock", P.RemoveAllWellLocks);
            Event.LogGxP("PROTOCOL", "MODIFY", "WELL", "User has unlocked the wells of plate " + (P.Idx + 1).ToString());
        }

        /// <summary>
        /// Moves a plate to another place in the plate order; IsUndo when an undo moves it back
        /// (no new undo point, no log).
        /// </summary>
        public void MovePlate(int FromIdx, int ToIdx, bool IsUndo)
        {
            if (FromIdx == ToIdx || FromIdx < 0 || ToIdx < 0 || FromIdx >= VisualPlates.Count || ToIdx >= VisualPlates.Count) return;

            if (!IsUndo)
            {
                UndoRedo.CreatePlateMoveUndoPointAndClose("S.Undo.MovePlate", FromIdx, ToIdx);
                Event.LogGxP("PROTOCOL", "MODIFY", "PLATE", "User has moved plate " + (FromIdx + 1).ToString() + " to " + (ToIdx + 1).ToString());
            }
            CancelSelecting();
            Select.ClearSelection();

            Plate P = Globals.CurrentPlates[FromIdx];
            Globals.CurrentPlates.RemoveAt(FromIdx);
            Globals.CurrentPlates.Insert(ToIdx, P);
            VisualPlate vp = VisualPlates[FromIdx];
            VisualPlates.RemoveAt(FromIdx);
            VisualPlates.Insert(ToIdx, vp);

            RenumberPlates();
            SizeAndPlacePlates();
            SetCurrentPlate(ToIdx);
            Globals.CurrentProtocol.MarkDirty();
        }

        // Idx -1 in the moves below is the current plate
        public void MoveToBeginning(int Idx)
        {
            if (Idx < 0) Idx = CurrentVPlateIdx;
            MovePlate(Idx, 0, false);
        }

        public void MoveToEnd(int Idx)
        {
            if (Idx < 0) Idx = CurrentVPlateIdx;
            MovePlate(Idx, VisualPlates.Count - 1, false);
        }

        public void MovePrevious(int Idx)
        {
            if (Idx < 0) Idx = CurrentVPlateIdx;
            MovePlate(Idx, Idx - 1, false);
        }

        public void MoveNext(int Idx)
        {
            if (Idx < 0) Idx = CurrentVPlateIdx;
            MovePlate(Idx, Idx + 1, false);
        }

        #endregion
    }
}
