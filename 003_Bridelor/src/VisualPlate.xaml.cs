/*
 * Displays one plate of a multi-plate canvas as a WPF control: a grid of VisualWell controls
 * framed by row and column labels, a numbered badge, a title bar and an action bar. The
 * constructor builds the grid from the Plate, listens for the Plate's PropertyChanged event, sizes
 * the layout and draws the outline polygon. Mouse positions in parent-canvas coordinates are
 * turned into well rows and columns by WhatIsUnder and ConvertToIdx, which return negative codes
 * for the areas around the wells. Selection changes on wells are not redrawn at once; they call
 * Trigger on a Throttle whose action asks the parent to recompute and then redraws well borders
 * from each well's neighbours. The keyboard's current well is tracked apart from the selection.
 * DereferenceAndDisconnect undoes the event hookups and clears the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace Bridelor
{
    public partial class VisualPlate : VisualPlateRoot, INotifyPropertyChanged
    {
        #region Definitions

        /// <summary>
        /// Only VisualModes.Normal lets the mouse-down and double-click handlers run; the
        /// constructor and SetMode set this field.
        /// </summary>
        VisualModes Mode;
        /// <summary>
        /// Codes that stand in for a row or column index. They are negative, so they never clash
        /// with real 0-based indices.
        /// </summary>
        public const int OVER_LABEL = -1;
        public const int OVER_INFO = -2;
        public const int OVER_PADDING = -3;

        /// <summary>
        /// Comes from Utils.NextDebugID and is used only in the finalizer's log line.
        /// </summary>
        int DebugID;
        /// <summary>
        /// Shows the 1-based plate number. OnPlatePropertyChanged rewrites it when the Plate's Idx
        /// changes.
        /// </summary>
        TextBlock PlateNumberTb;

        /// <summary>
        /// Can be null: MakeCurrent and DelayedSelectionCalculate check for null. The double-click
        /// handler uses it without a check, so a plate in Normal mode needs a parent.
        /// </summary>
        public VisualMultiPlate ParentVisualMultiPlate;
        public Plate ThePlate;

        //Whether this is in view. (Only relevant to visual runs, determines when to stop drawing well to save time)
        bool _showRunResult;
        /// <summary>
        /// The setter raises PropertyChanged so that bindings on this control see the new value.
        /// </summary>
        public bool ShowRunResult
        {
            get
            {
                return _showRunResult;
            }

            set
            {
                _showRunResult = value;
                OnPropertyChanged("ShowRunResult");
            }
        }
        
        //offsets of this plate within the multiplate canvas: Visual row and column this plate is in.
        public int VisualRow;
        public int VisualCol;

        //Used when selecting wells:
        public bool[,] IsSelected;
        public bool[,] IsPreSelected;

        /// <summary>
        /// Built in the constructor at grid cell (0,0) and left hidden.
        /// </summary>
        public Border PlateIDBorder;
        public Rectangle SelectionHighlight;

        /// <summary>
        /// Writing this public field directly skips the Selected setter, so the outline stroke is
        /// not repainted.
        /// </summary>
        public bool _Selected;
        /// <summary>
        /// The setter always repaints the outline through SetSelectionHighlight, even when the
        /// value has not changed.
        /// </summary>
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                _Selected = value;
                SetSelectionHighlight();
            }
        }
        /// <summary>
        /// The stroke depends only on Selected: Globals.HPBlueBrush when selected, black otherwise.
        /// </summary>
        void SetSelectionHighlight(bool ForceNotSelected = false)
        {
            if ((Selected))
            {
                PlateBoundary.Stroke = Globals.HPBlueBrush;
            }
            else
            {
                PlateBoundary.Stroke = Brushes.Black;
            }
        }

        //Canvas LEFT position is CanvasLeft
        public double _CanvasLeft;
        /// <summary>
        /// Keeps a plain copy of Canvas.Left. WhatIsUnder subtracts it to turn canvas coordinates
        /// into plate-local ones.
        /// </summary>
        public double CanvasLeft
        {
            get
            {
                return _CanvasLeft;
            }
            set
            {
                _CanvasLeft = value;
                this.SetValue(Canvas.LeftProperty, value);
            }
        }

        //Canvas TOP position is CanvasTop
        public double _CanvasTop;
        /// <summary>
        /// Same pairing as CanvasLeft, for Canvas.Top.
        /// </summary>
        public double CanvasTop
        {
            get
            {
                return _CanvasTop;
            }
            set
            {
                _CanvasTop = value;
                this.SetValue(Canvas.TopProperty, value);
            }
        }

        //Very important!  Maintain well row and col related to keyboard.  Not the selection!!
        int _CurrentWellRow = -1;
        public int CurrentWellRow { get { return _CurrentWellRow; } }

        int _CurrentWellCol = -1;
        public int CurrentWellCol { get { return _CurrentWellCol; } }

        int _MostRecentWellRow = -1;
        public int MostRecentWellRow { get { return _MostRecentWellRow; } }

        int _MostRecentWellCol = -1;
        public int MostRecentWellCol { get { return _MostRecentWellCol; } }

        /// <summary>
        /// Created at the end of the constructor with a 250 ms span and DelayedSelectionCalculate
        /// as its action. The selection methods call Trigger on it instead of recomputing borders
        /// themselves.
        /// </summary>
        Throttle SelectionCalculateDelay;

        

        public string RunLabel { get { return ThePlate.RunLabel; } }

        /// <summary>
        /// Looks up the shadowed plate-image brush from LayoutRoot's resources. It sets
        /// TileMode.None and Stretch.Fill so the image fills the target once.
        /// </summary>
        public VisualBrush GetVisualBrush
        {
            get
            {
                bool WithShadow = false ? true : true;

                VisualBrush vb = LayoutRoot.TryFindResource(WithShadow ? "PlateImageWithShadowBrush" : "PlateImageBrush") as VisualBrush;
                vb.TileMode = TileMode.None;
                vb.Stretch = Stretch.Fill;

                return vb;
            }
        }

        //================================
        //IsCurrent property
        public static readonly DependencyProperty IsCurrentProperty = DependencyProperty.Register
          ("IsCurrent", typeof(bool), typeof(VisualPlate), new PropertyMetadata(IsCurrentChanged));
        public bool IsCurrent { get { return (bool)GetValue(IsCurrentProperty); } set { SetValue(IsCurrentProperty, value); } }
        /// <summary>
        /// Runs when IsCurrent changes. It swaps to the selected or normal background and shadow
        /// brushes, then clears the keyboard current well, so a plate that gains or loses currency
        /// starts with no focused well.
        /// </summary>
        static void IsCurrentChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            VisualPlate p = o as VisualPlate;
            if (p == null) return;

            p.SetBackgroundAndShadowBrushes();
            p.SetCurrentWell(-1, -1);
        }

        //================================
        //Backgroundbrush and ShadowBrush property
        public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register
          ("BackgroundBrush", typeof(Brush), typeof(VisualPlate), new PropertyMetadata(VisualPlateRoot.NormalBG));
        /// <summary>
        /// Defaults to VisualPlateRoot.NormalBG. SetBackgroundAndShadowBrushes switches it as
        /// IsCurrent changes.
        /// </summary>
        public Brush BackgroundBrush { get { return (Brush)GetValue(BackgroundBrushProperty); } set { SetValue(BackgroundBrushProperty, value); } }

        public static readonly DependencyProperty ShadowBrushProperty = DependencyProperty.Register
          ("ShadowBrush", typeof(Brush), typeof(VisualPlate), new PropertyMetadata(VisualPlateRoot.NormalShadow));
        public Brush ShadowBrush { get { return (Brush)GetValue(ShadowBrushProperty); } set { SetValue(ShadowBrushProperty, value); } }

        /// <summary>
        /// SetMode passes ForceNotCurrent=true outside Normal mode, so the normal brushes show even
        /// on the current plate.
        /// </summary>
        void SetBackgroundAndShadowBrushes(bool ForceNotCurrent = false)
        {
            BackgroundBrush = (IsCurrent && !ForceNotCurrent) ? SelectedBG : NormalBG;
            ShadowBrush = (IsCurrent && !ForceNotCurrent) ? SelectedShadow : NormalShadow;
        }

        //================================

        

        /*********************************************************************************************
        EVENT HANDLING
        *********************************************************************************************/

        //Updates textbox when protocol property changes
        void OnPlatePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            int RowCount = VisualWells.GetLength(0);
            int ColCount = VisualWells.GetLength(1);

            // Only Idx changes are handled here. The badge shows Idx + 1, so Idx 0 displays "1".
            if (args.PropertyName == "Idx")
            {
                PlateNumberTb.Text = (ThePlate.Idx + 1).ToString();
            }
        }

        /// <summary>
        /// Supplied through the constructor's MaxValue parameter. GetWizardMaxValue returns 0 when
        /// no handler was given.
        /// </summary>
        public delegate double  MaxValueHandler(int FluidID);
        MaxValueHandler WizardMaxValue;

        /*********************************************************************************************
        UI EVENT HANDLEING
        *********************************************************************************************/
        //Left Click of Mouse sets this as the current plate
        private void VisualPlateControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignored outside Normal mode and whenever Utils.OtherChanged reports true for the
            // event.
            if (Mode != VisualModes.Normal) return;
            if (Utils.OtherChanged(e)) return;

            // Right click attaches the "ContextMenu" resource the first time. SetMode sets
            // ContextMenu to null, so the resource is looked up again after a mode change. The
            // event is marked handled, but the method goes on to make this plate current.
            if (Utils.RightChanged(e))
            {
                if( this.ContextMenu == null)
                {
                    ContextMenu cm = TryFindResource("ContextMenu") as ContextMenu;
                    this.ContextMenu = cm;
                }

                e.Handled = true;
            }

            // Shift+left selects the plate range from this plate to the current plate's index, and
            // returns without making this plate current.
            if (Utils.LeftChanged(e) && VisualMultiPlate.ShiftWithLeftMouse)
            {
                Globals.MultiPlate.SelectPlateRange(ThePlate.Idx, VisualMultiPlate.CurrentVPlateIdx);
                e.Handled = true;
                return;
            }
            else if(Utils.LeftChanged(e) && VisualMultiPlate.CtrlWithLeftMouse && !IsCurrent)
            {
                Selected = !Selected;
                if (!Selected)
                {
                    e.Handled = true;
                    return;
                }
            }
 
            // Read before MakeCurrent so the right-click test below uses the state from before
            // this click.
            bool WasSelected = Selected;

            // Passes true so the parent leaves the selected plates alone; the block below decides
            // whether to change them.
            MakeCurrent(true);

            // Any click other than Ctrl+left clears the well selection and selects only this
            // plate. The exception is a right click on a plate that was already selected: it keeps
            // the multi-plate selection while the context menu opens.
            if (!(Utils.LeftChanged( e) && VisualMultiPlate.CtrlWithLeftMouse))
            {
                if (!(Utils.RightChanged(e) && WasSelected))
                {
                    Select.ClearSelection();
                    Globals.MultiPlate.SelectCurrentPlateOnly();
                }
                
            }
        }

        private void VisualPlateControl_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The tooltip is rebuilt on each opening, so it shows the plate's current name, type
            // and volumes.
            this.ToolTip = MakeToolTip();
        }

        //Allows Double-Click to resize multi-plate canvas, depending on whether you clicked on plate, or margin row and col.
        private void VisualPlateControl_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Mode != VisualModes.Normal) return;

            if (!Utils.LeftChanged(e)) return;

            // A double click over the DontDispense button is ignored here, so clicking that button
            // quickly does not also resize the plate or select all wells.
            if (IsMouseOverControl())
            {
                return;
            }
            
            // The position is taken in the parent canvas's coordinates, which WhatIsUnder expects
            // because it subtracts CanvasLeft and CanvasTop itself.
            Point P = e.GetPosition(ParentVisualMultiPlate.TheCanvas);
            int R, C;
            // Branches on the codes from WhatIsUnder. OVER_INFO in R opens the plate editor. A
            // label or padding code in either axis sizes and centres this plate. Any other result
            // selects every well. A position outside the plate does none of these.
            if (WhatIsUnder(P.X, P.Y, out R, out C))
            {
                if( R == OVER_INFO)
                {
                    Globals.FluidPlateEditorWindow.ShowBlocking();
                }
                else if (R == OVER_LABEL || R == OVER_PADDING || C == OVER_LABEL || C == OVER_PADDING)
                {
                    ParentVisualMultiPlate.SizeAndCenterPlate(ThePlate.Idx);
                }
                else
                {
                    SelectAll();
                }
            }
            // Runs after every double click, including one outside the plate, and the event is
            // marked handled so it goes no further.
            ParentVisualMultiPlate.CancelSelecting();

            e.Handled = true;
        }

        private void MoveToBeginning_Click(object sender, RoutedEventArgs e)
        {
            // Reorders the plate in the multi-plate, then re-evaluates this plate's move buttons
            // against its new Idx.
            Globals.MultiPlate.MoveToBeginning(ThePlate.Idx);
            UpdatePlateMoveUI();
        }

        private void MoveToEnd_Click(object sender, RoutedEventArgs e)
        {
            Globals.MultiPlate.MoveToEnd(ThePlate.Idx);
            UpdatePlateMoveUI();
        }

        private void MovePrevious_Click(object sender, RoutedEventArgs e)
        {
            Globals.MultiPlate.MovePrevious(ThePlate.Idx);
            UpdatePlateMoveUI();
        }

        private void MoveNext_Click(object sender, RoutedEventArgs e)
        {
            Globals.MultiPlate.MoveNext(ThePlate.Idx);
            UpdatePlateMoveUI();
        }

        private void EditPlate_Click(object sender, RoutedEventArgs e)
        {
            // Passes false, so the parent may also update the selected plates, before the editor
            // opens in a blocking call.
            MakeCurrent(false);
            Globals.FluidPlateEditorWindow.ShowBlocking();
        }
        private void PlateZoom_Click(object sender, RoutedEventArgs e)
        {

        }

        private void DontDispenseBtn_Click(object sender, RoutedEventArgs e)
        {
            // OldPlate refers to the same object as ThePlate, so the old state is kept by taking
            // ToDictionary before the flag is flipped. The log entry gets the new dictionary
            // followed by that earlier snapshot.
            bool WasDispense = ThePlate.DontDispense;
            Plate OldPlate = ThePlate;
            var OldPlateData = OldPlate.ToDictionary();
            ThePlate.DontDispense = !ThePlate.DontDispense;
            Event.LogGxP(
                    "PROTOCOL"

                    , "MODIFY"

                    , "PLATE"

                    ,

                    "Plate was modified:  dispense state changed from " +
                    WasDispense.ToString() + " to " + ThePlate.DontDispense.ToString()

                    ,

                    (Event.GxPTypeData("PLATE", ThePlate.ToDictionary(), ""))

                    ,

                    (Event.GxPTypeData("PLATE", OldPlateData, ""))
                );

        }

        private void DontShakeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as DontDispenseBtn_Click for the DontShake flag: take a snapshot first,
            // toggle, then log the new and old dictionaries.
            bool WasDispense = ThePlate.DontShake;
            Plate OldPlate = ThePlate;
            var OldPlateData = OldPlate.ToDictionary();
            ThePlate.DontShake = !ThePlate.DontShake;
            Event.LogGxP(
                    "PROTOCOL"

                    , "MODIFY"

                    , "PLATE"

                    ,

                    "Plate was modified:  shake state changed from " +
                    WasDispense.ToString() + " to " + ThePlate.DontShake.ToString()

                    ,

                    (Event.GxPTypeData("PLATE", ThePlate.ToDictionary(), ""))

                    ,

                    (Event.GxPTypeData("PLATE", OldPlateData, ""))
                );
        }

        /*********************************************************************************************
        SELECTION HANDLING
        *********************************************************************************************/
        void DelayedSelectionCalculate()
        {
            //recompute preselect-mode borders for any wells within this plate
            if (ParentVisualMultiPlate != null) ParentVisualMultiPlate.SelectionChanged();

            //recompute border colors for this plate
            UpdateSelectionAndPreSelection();
        }
        //For testing:  can override the delayed update so changes to UI are not delayed.
        public void ForceSelectionCalcluateNow()
        {
            // Runs the recomputation straight away instead of waiting for the throttled Trigger.
            DelayedSelectionCalculate();
        }

        /// <summary>
        /// Maps one coordinate to a well index. It first removes the leading strip (InfoSize), then
        /// the label band (LabelSize), then divides by the pitch. Worked example: InfoSize 10,
        /// LabelSize 20, UnitWidth 9, UnitCount 12, Value 65 gives 65-10=55, 55-20=35, 35/9=3.88,
        /// which truncates to 3. Value 140 gives 110/9=12, which is 12 or more, so it returns 12 in
        /// IdxMode or OVER_PADDING otherwise. IdxMode keeps results orderable for range clipping.
        /// </summary>
        static int ConvertToIdx( double Value,
            double InfoSize, double LabelSize, double OffLabelSize,
            double UnitWidth, int UnitCount,
            bool IsCol, bool IdxMode)
        {
            Value -= InfoSize;
            // In the leading strip, IdxMode gives OVER_LABEL. Otherwise columns (x) give OVER_INFO
            // and rows (y) give OVER_PADDING.
            if (Value < 0) return IdxMode ? OVER_LABEL : (IsCol ? OVER_INFO : OVER_PADDING);
            Value -= LabelSize;
            if (Value < 0) return OVER_LABEL;
            int Idx = (int)(Value / UnitWidth);
            if (Idx >= UnitCount) return IdxMode ? UnitCount : OVER_PADDING;
            return Idx;
        }

        //Given mouse X relative to this plate (before any scaling), determine VisualCol (integer)(used for checking to see if on plate)
        public bool WhatIsUnder(double XOffset, double YOffset, out int Row, out int Col)
        {
            // Point hit test. The offsets become plate-local after subtracting the canvas position
            // and PlateType's extra offset. Columns are measured past LeftPad and RowLabelWidth,
            // and rows past InfoHeight and ColumnLabelHeight, using the scaled pitches.
            int RowCount = VisualWells.GetLength( 0);
            int ColCount = VisualWells.GetLength( 1);

            XOffset -= CanvasLeft;
            YOffset -= CanvasTop;

            XOffset -= PlateType.ExtraOffsetX;
            YOffset -= PlateType.ExtraOffsetY;

            Row = Col = OVER_PADDING;

            // The bounds are half-open: an offset exactly equal to Width or Height counts as
            // outside. In that case it returns false with both outputs left at OVER_PADDING.
            if ((XOffset < 0) || (XOffset >= Width) || (YOffset < 0) || (YOffset >= Height)) return false;

            Col = ConvertToIdx(
                XOffset,
                LeftPad, RowLabelWidth, OffLabelSize,
                 ColPitch_Scaled, ColCount, true, false);
            Row = ConvertToIdx(
                YOffset,
                InfoHeight, ColumnLabelHeight, OffLabelSize,
                RowPitch_Scaled, RowCount, false, false);

            return true;
        }

        //Given a selection area based on current properties, and current VisualPlate, add contents to PRCList, 
        //And the index of this VisualPlate to plate list if anything is selected within it.
        //both ADD to lists -- must clear lists before calling if needed
        //Left, Top, Width, Height relative to containing canvas; used to check for intersection with this VisualPlate
        public bool WhatIsUnder(Select.PreSelectModes Mode, double Left, double Top, double Width, double Height,
            List<int> PRCList, List<int> PlateList)
        {
            // Rectangle hit test for rubber-band selection. It appends wells to PRCList and this
            // plate's index to PlateList, and clears neither list, so callers can collect results
            // across plates.
            int PlateIdx = ThePlate.Idx;
            int RowCount= VisualWells.GetLength(0);
            int ColCount = VisualWells.GetLength(1);

            //adjust x,y to coords within plate.
            Left -= CanvasLeft;
            Top -= CanvasTop;

            Left -= PlateType.ExtraOffsetX;
            Top -= PlateType.ExtraOffsetY;

            //Check for intersection before processing -- report selected or not only for this plate.

            //X,Y outside of plate area?
            if ((Left > this.Width) || (Left + Width < 0) || (Top > this.Height) || (Top + Height < 0)) return false;

            // IdxMode is true here. An edge before the wells maps to OVER_LABEL (-1) and an edge
            // past them maps to the count. The clipping below then pulls both into range: for a
            // 12-column plate, -1 becomes 0 and 12 becomes 11.
            int FirstCol = ConvertToIdx(
                Left,
                LeftPad, RowLabelWidth, OffLabelSize,
                 ColPitch_Scaled, ColCount, true, true);
            int LastCol = ConvertToIdx(
                Left + Width,
                LeftPad, RowLabelWidth, OffLabelSize,
                ColPitch_Scaled, ColCount, true, true);
            int FirstRow = ConvertToIdx(
                Top,
                InfoHeight, ColumnLabelHeight, OffLabelSize,
                RowPitch_Scaled, RowCount, false, true);
            int LastRow = ConvertToIdx(
               Top + Height,
               InfoHeight, ColumnLabelHeight, OffLabelSize,
                RowPitch_Scaled, RowCount, false, true);

            //clip
            FirstCol = Utils.EnforceMinimum(FirstCol, 0);
            LastCol = Utils.EnforceMaximum(LastCol, ColCount - 1);
            FirstRow = Utils.EnforceMinimum(FirstRow, 0);
            LastRow = Utils.EnforceMaximum(LastRow, RowCount - 1);

            // Row mode takes whole rows and ignores the column extent. Column mode takes whole
            // columns. Any other mode takes the rectangle. A rectangle lying wholly in the label
            // band leaves LastCol or LastRow at -1, so no wells are added, but the plate is still
            // reported.
            if (Mode == Select.PreSelectModes.SelectingRows)
            {
                for (int r = FirstRow; r <= LastRow; r++)
                {
                    for (int c = 0; c < ColCount; c++)
                    {
                        PRCAdd(PRCList, r, c);
                    }
                }
            }
            else if (Mode == Select.PreSelectModes.SelectingCols)
            {
                for (int c = FirstCol; c <= LastCol; c++)
                {
                    for (int r = 0; r < RowCount; r++)
                    {
                        PRCAdd(PRCList, r, c);
                    }
                }
            }
            else
            {
                for (int c = FirstCol; c <= LastCol; c++)
                {
                    for (int r = FirstRow; r <= LastRow; r++)
                    {
                        PRCAdd(PRCList, r, c);
                    }
                }
            }
            
            // The plate index is added once, even when every covered well was locked and nothing
            // went into PRCList.
            Utils.EnsureInList(PlateList, PlateIdx);
            return true;
        }
        void PRCAdd(List<int> PRCList, int r, int c)
        {
            // Locked wells are never added to the selection list. Others are packed with the plate
            // index through Utils.MakePRC.
            if (ThePlate.Wells[r, c].Locked) return;
            PRCList.Add(Utils.MakePRC(ThePlate.Idx, r, c));
        }

        /// <summary>
        /// Unhooks the Plate's PropertyChanged handler, disconnects each VisualWell in the grid,
        /// empties the grid and disconnects the throttle. After this the Plate holds no handler
        /// pointing back at this control.
        /// </summary>
        public void DereferenceAndDisconnect()
        {
            ThePlate.PropertyChanged -= OnPlatePropertyChanged;

            foreach (UIElement E in PlateGrid.Children)
            {
                if (E is VisualWell) (E as VisualWell).DereferenceAndDisconnect();
            }
            PlateGrid.Children.Clear();

            SelectionCalculateDelay.DereferenceAndDisconnect();
        }

        ~VisualPlate()
        {
            // Logs the debug ID and plate index when the object is finalized.
            logger.Debug("Destroying VisualPlate debugID=" + DebugID.ToString() + ", Idx=" + ThePlate.Idx.ToString());
        }

        #endregion

        //Set up this control
        public VisualPlate(VisualMultiPlate multiplate, Plate plate, VisualModes Mode = VisualModes.Normal, MaxValueHandler MaxValue = null)
        {
            // Setup order matters. InitializeComponent creates the named XAML parts, which are
            // then aliased into the base-class fields before Resize uses them. PlateType is set
            // before any layout code reads it.
            DebugID = Utils.NextDebugID();

            DateTime Start = DateTime.Now;

            InitializeComponent();

            // The base-class fields PlateGrid, Shadow, TitleBar and ActionBar are pointed at this
            // control's named XAML parts.
            PlateGrid = PlateGridVP;
            Shadow = ShadowVP;
            TitleBar = PlateTitleBar;
            ActionBar = PlateActionBar;

            // Bindings inside LayoutRoot read from this control, while the title bar binds to the
            // Plate itself.
            LayoutRoot.DataContext = this;
            
            ParentVisualMultiPlate = multiplate;

            ThePlate = plate;
            PlateType = plate.PlateType;

            TitleBar.DataContext = plate;
            
            ThePlate.PropertyChanged += OnPlatePropertyChanged;

            this.Mode = Mode;

            // The title and action bars are shown only in Normal mode; SetMode toggles them the
            // same way later.
            TitleBar.Visibility = (Mode == VisualModes.Normal) ? Visibility.Visible : Visibility.Collapsed;
            ActionBar.Visibility = (Mode == VisualModes.Normal) ? Visibility.Visible : Visibility.Collapsed;
            WizardMaxValue = MaxValue;

            // The 32x32 badge gets a corner radius of 16, which makes it a circle. The Viewbox
            // scales the number text to fit inside it.
            PlateIDBorder = new Border();
            PlateIDBorder.Name = "PlateLabelBorder";
            PlateIDBorder.Width = 32;
            PlateIDBorder.Height = 32;
            PlateIDBorder.CornerRadius = new CornerRadius(32 / 2);
            PlateIDBorder.Background = Brushes.White;
            PlateIDBorder.BorderBrush = Brushes.Black;
            PlateIDBorder.BorderThickness = new Thickness(2);

            Viewbox vb = new Viewbox();
            TextBlock t = PlateNumberTb = new TextBlock();
            t.Name = "PlateNumberTB";
            t.Text = (plate.Idx + 1).ToString();
            t.VerticalAlignment = VerticalAlignment.Center;
            t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            t.Foreground = PlateNumberBrush;

            vb.Child = t;

            PlateIDBorder.Child = vb;


            PlateIDBorder.SetValue(Grid.ColumnProperty, 0);
            PlateIDBorder.SetValue(Grid.RowProperty, 0);

            PlateIDBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            
            PlateIDBorder.Visibility = Visibility.Hidden;

            PlateGrid.Children.Add(PlateIDBorder);
           
            // Grid row 0 and column 0 hold the labels, so well (r,c) sits in grid cell (r+1, c+1).
            // A column label is left-aligned when the column pitch differs from the well width,
            // matching the wells, which are also aligned top-left in their cells.
            for (int c = 0; c < ThePlate.Cols; c++)
            {
                Label l = CreateHeaderLBL("Col_", (c + 1).ToString(), false, true);
                l.SetValue(Grid.ColumnProperty, (c + 1));
                if (ThePlate.PlateType.ColPitch != ThePlate.PlateType.WellWidth)
                {
                    l.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                }
                else
                {
                    l.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                }

                PlateGrid.Children.Add(l);
            }

            // Row labels use Utils.RowLetters. Their vertical content alignment follows the same
            // pitch-versus-height rule as the column labels, and it overrides what CreateHeaderLBL
            // set.
            for (int r = 0; r < ThePlate.Rows; r++)
            {
                Label l = CreateHeaderLBL("Row_", Utils.RowLetters(r), true);
                l.SetValue(Grid.ColumnProperty, 0);
                l.SetValue(Grid.RowProperty, (r + 1));
                if (ThePlate.PlateType.RowPitch != ThePlate.PlateType.WellHeight)
                {
                    l.VerticalContentAlignment = VerticalAlignment.Top;
                }
                else
                {
                    l.VerticalContentAlignment = VerticalAlignment.Center;
                }
                l.HorizontalContentAlignment = HorizontalAlignment.Right;
                PlateGrid.Children.Add(l);
                
            }

            // Indexed [row, col] to match ThePlate.Wells. GetLength(0) is the row count and
            // GetLength(1) the column count everywhere else in this file.
            VisualWells = new VisualWell[ThePlate.Rows, ThePlate.Cols];

            for (int r = 0; r < ThePlate.Rows; r++)
            {
                for (int c = 0; c < ThePlate.Cols; c++)
                {
                    // Each well comes from the VisualWell.GetOne factory with its plate position
                    // and this control's mode.
                    VisualWell w = VisualWells[r,c] = VisualWell.GetOne(this,
                        ThePlate.Wells[r,c], r, c, Mode);
                    w.VerticalAlignment = VerticalAlignment.Top;
                    w.HorizontalAlignment = HorizontalAlignment.Left;
                    w.SetValue(Grid.RowProperty, r + 1);
                    w.SetValue(Grid.ColumnProperty, c + 1);
                    
                    PlateGrid.Children.Add(w);
                }
            }

            // With a null background, the empty parts of the grid panel are not hit-test targets
            // in WPF.
            PlateGrid.Background = null;

            // ResizePlateBoundary reads Width, Height and PlateScale, so it runs after Resize.
            // SizeToThis uses the same order.
            Resize();

            ResizePlateBoundary();

            SelectionCalculateDelay = new Throttle( "VisualPlate", new TimeSpan(0, 0, 0, 0, 250), DelayedSelectionCalculate);

            // Both state images inside each toggle button get tooltips. The call without an
            // argument goes to the "Not" image and the call with true goes to the other image.
            Image DontDispensePic = DontDispenseBtn.FindName("DropNotPic") as Image;
            DontDispensePic.ToolTip = ThePlate.FixedDontDispenseTooltip();

            Image DispensePic = DontDispenseBtn.FindName("DropPic") as Image;
            DispensePic.ToolTip = ThePlate.FixedDontDispenseTooltip(true);

            Image DontShakePic = DontShakeBtn.FindName("ShakeNotPic") as Image;
            DontShakePic.ToolTip = ThePlate.FixedDontShakeTooltip();

            Image ShakePic = DontShakeBtn.FindName("ShakePic") as Image;
            ShakePic.ToolTip = ThePlate.FixedDontShakeTooltip(true);

            UpdatePlateMoveUI();
        }
        
        public void UpdatePlateMoveUI()
        {
            // The first plate (Idx 0) cannot move toward the start, and the last plate (Idx
            // Count-1) cannot move toward the end. With 3 plates, Idx 2 disables the right and end
            // buttons.
            PlateBeginning_Btn.IsEnabled = ThePlate.Idx > 0;
            PlateLeft_Btn.IsEnabled = ThePlate.Idx > 0;
            PlateRight_Btn.IsEnabled = ThePlate.Idx < Globals.CurrentPlates.Count - 1;
            PlateEnd_Btn.IsEnabled = ThePlate.Idx < Globals.CurrentPlates.Count - 1;
        }

        /// <summary>
        /// Builds a white label named by the prefix plus the text, for example "Col_" + "3" gives
        /// "Col_3". Row labels get a trailing space, which keeps the text off the right edge. Both
        /// kinds have zero margin and padding.
        /// </summary>
        public static Label CreateHeaderLBL(string rc, string Text, bool IsRowLabel = false, bool IsColumnLabel = false)
        {
            Label L = new Label();
            L.Name = rc + Text;

            L.Content = Text;
            L.Foreground = Brushes.White;
            

            if (IsRowLabel)
            {
                L.VerticalAlignment = VerticalAlignment.Center;
                L.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                L.VerticalContentAlignment = VerticalAlignment.Center;
                L.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
                L.Content = "" + L.Content + " ";
                L.Margin = new System.Windows.Thickness(0);
                L.Padding = new System.Windows.Thickness(0);
            }
            else if (IsColumnLabel)
            {
                L.VerticalAlignment = VerticalAlignment.Center;
                L.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                L.VerticalContentAlignment = VerticalAlignment.Bottom;
                L.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                L.Margin = new System.Windows.Thickness(0);
                L.Padding = new System.Windows.Thickness(0);
            }
            return L;
        }

        //Make this the current plate
        public void MakeCurrent(bool DontChangeSelectedPlates = false) 
        {
            // Does nothing when there is no parent; otherwise the parent decides how currency and
            // plate selection change.
            if (ParentVisualMultiPlate != null)
                ParentVisualMultiPlate.SetCurrentPlate(this, DontChangeSelectedPlates);
        }

        //Redraw every well
        //allow_cache: to be used when new cache is not desired, but old one should be used
        public void Redraw(bool allow_cache = true)
        {
            // Redraws each non-null well and passes allow_cache through. It then refreshes the
            // move buttons, because the plate's Idx may have changed.
            for (int i = 0; i < VisualWells.GetLength(0); i++)
            {
                for (int ii = 0; ii < VisualWells.GetLength(1); ii++)
                {
                    if (VisualWells[i, ii] != null)
                    {
                        VisualWells[i, ii].Redraw(allow_cache);
                    }
                }
            }

            UpdatePlateMoveUI();
            return;
        }

        //Resize to the given plate space
        public void SizeToThis(double width, double height) 
        {
            // Stores the available space for Resize, then rebuilds the outline to the new size.
            PlateSpaceWidth = width;
            PlateSpaceHeight = height;
            Resize();

            ResizePlateBoundary();
        }

        //Clear the visual selection for every well
        public void ClearSelection()
        {
            // Each well is cleared without raising its own event. The plate is deselected, and
            // then one Trigger covers the whole batch.
            foreach (var W in VisualWells)
            {
                W.ClearSelectedNoEvent();
            }
            Selected = false;
            SelectionCalculateDelay.Trigger();
        }

        //Select Every well in a specific backfill grouping.  true = some were selected
        public bool SelectBackfillGroup(int BackfillID)
        {
            bool SomeSelected = false;
            // A negative BackfillID matches nothing and returns false. Otherwise the result is
            // true if SetSelectedNoEvent returned true for any matching well. Trigger fires either
            // way.
            if (BackfillID < 0) return SomeSelected;

            foreach (var W in VisualWells)
            {
                if (W.ViewedWell.InBackfillGroup(BackfillID))
                {
                    if (W.SetSelectedNoEvent())
                        SomeSelected = true;
                }
            }

            SelectionCalculateDelay.Trigger();
            return SomeSelected;
        }

        //Select every well
        public void SelectAll()
        {
            // Every well is marked without per-well events, then one throttled recompute is
            // queued.
            foreach (var W in VisualWells)
            {
                W.SetSelectedNoEvent();
            }
            SelectionCalculateDelay.Trigger();
        }
        public int UpdateSelectionInfo(List<SelectedWell> SelectedWells, List<int> SelectedBackfillGroupIDs, List<int> SelectedFluidIDs,
            ref bool SelectedHasRandomizedWells,  ref bool SelectedHasPartialRandomizedWells,
            out bool ThisPlateSelected, bool SyncAnimations)
        {

            // Adds to the caller's lists and never clears them; the backfill and fluid ID lists
            // are kept free of duplicates. The ref flags can only be raised to true, so they build
            // up across calls for several plates. ThisPlateSelected ends true only if no well is
            // unselected. Partial randomization is flagged when a selected well and an unselected
            // well on this plate are both randomized. Returns this plate's selected well count.
            int Selected = 0;
            bool SomeRandomized = false;
            bool SomeUnrandomized = false;
            ThisPlateSelected = true;

            foreach (var W in VisualWells)
            {
                if (W.Selected)
                {
                    Selected++;
                    SelectedWells.Add(new SelectedWell(this, W));
                    foreach (int b in W.ViewedWell.GetSortedBackfillIDs())
                    {
                        if (!SelectedBackfillGroupIDs.Contains(b))
                            SelectedBackfillGroupIDs.Add(b);
                    }
                    foreach (int f in W.ViewedWell.GetFluidIDs())
                    {
                        if (!SelectedFluidIDs.Contains(f))
                            SelectedFluidIDs.Add(f);
                    }
                    if (W.ViewedWell.IsRandomized)
                        SomeRandomized = true;
                }
                else
                {
                    ThisPlateSelected = false;
                    if (W.ViewedWell.IsRandomized)
                        SomeUnrandomized = true;
                }
            }

            if (SomeRandomized)
            {
                SelectedHasRandomizedWells = true;
                if (SomeUnrandomized)
                    SelectedHasPartialRandomizedWells = true;
            }

            return Selected;
        }
        
        public bool IsFluidOrRelatedInSelection(Fluid CheckFluid)
        {
            // Returns on the first selected well whose Well reports the fluid or a related one,
            // and false if none does.
            for (int r = 0; r < VisualWells.GetLength(0); r++)
            {
                for (int c = 0; c < VisualWells.GetLength(1); c++)
                {
                    VisualWell VW = VisualWells[r, c];
                    if (VW.Selected)
                    {
                        Well W = VW.ViewedWell;
                        if (W.HasFluidOrRelated(CheckFluid)) return true;
                    }
                }
            }
            return false;
        }

        public bool AreCellsInSelection()
        {
            for (int r = 0; r < VisualWells.GetLength(0); r++)
            {
                for (int c = 0; c < VisualWells.GetLength(1); c++)
                {
                    VisualWell VW = VisualWells[r, c];
                    // A selected well counts as having cells when its CellFluidCount is above 0.
                    if (VW.Selected && VW.ViewedWell.CellFluidCount > 0) return true;
                }
            }
            return false;
        }

        //When TheCurrentPlate is true, which is the visual well that is the target of keyboard input?
        public void SetCurrentWell( int Row, int Col)
        {
            // The previous current well is always unmarked first. A row or column out of range,
            // such as (-1,-1), clears the current well but keeps MostRecent. Example:
            // SetCurrentWell(2,3) then SetCurrentWell(-1,-1) leaves Current at -1,-1 and
            // MostRecent at 2,3.
            if(CurrentWellRow >= 0 && CurrentWellCol >= 0)
                VisualWells[CurrentWellRow, CurrentWellCol].Current = false;
            if (Row < 0 || Row >= VisualWells.GetLength(0) || Col < 0 || Col >= VisualWells.GetLength(1))
            {
                _CurrentWellRow = _CurrentWellCol = -1;
            }
            else
            {
                _MostRecentWellRow = _CurrentWellRow = Row;
                _MostRecentWellCol = _CurrentWellCol = Col;
                VisualWells[CurrentWellRow, CurrentWellCol].Current = true;
            }
            
        }

        //API Call:  Get concentration or volume MAX
        public double GetWizardMaxValue(int FluidID)
        {
            if (WizardMaxValue == null) return 0;
            return WizardMaxValue(FluidID);
        }
        
        //Enqueue a request to re-calculate everything regarding preselection and selection properties
        public void SelectionChanged()
        {
            // Only queues the recomputation; the borders change when the throttle runs
            // DelayedSelectionCalculate.
            SelectionCalculateDelay.Trigger();
        }

         //Switch visual modes for all wells and wizards -- this supercedes redraw, as the draw may be cached
        public void SetMode(VisualModes NewMode)
        {
            // Outside Normal mode the plate shows the normal brushes and the bars are collapsed.
            // The context menu is dropped so the next right click in Normal mode loads it again.
            // Every well receives the new mode.
            Mode = NewMode;
            bool OnPlate = Mode == VisualModes.Normal;
        
            SetBackgroundAndShadowBrushes(!OnPlate);
            SetSelectionHighlight(true);

            ContextMenu = null;     //menu must recreate for new mode
            
            TitleBar.Visibility = OnPlate ? Visibility.Visible : Visibility.Collapsed;
            ActionBar.Visibility = OnPlate ? Visibility.Visible : Visibility.Collapsed;
            
            foreach (var W in VisualWells)
            {
                W.SetMode(Mode);
            }
        }

        //Make a tool tip showing current plate.  If IncludeTitleAndBitMap is true, show bolded "current plate:" header, and bitmap of plate above details
        public FrameworkElement MakeToolTip(bool IncludeHeadingAndBitmap = false)
        {
            // With the flag set, a bold heading and a 120-wide plate image come first. The prompt
            // reads the localized plate word plus Idx+1, with a colon only when the name is not
            // blank. The DMSO line appears only when the parent protocol's ShowDMSO is true.
            StackPanel SP = new StackPanel();
            

            if (IncludeHeadingAndBitmap)
            {
                SP.Children.Add(Utils.TtTb(UILocalization.GetString("S.CurrentPlate", false), true));
                Rectangle R = MakePlateImage(120);
                R.Margin = new Thickness(0, 4, 0, 4);
                SP.Children.Add(R);
            }

            string Prompt = UILocalization.GetString("S.Plate", false) + " " + (ThePlate.Idx + 1);
            string Name = ThePlate.Name;
            if (!string.IsNullOrWhiteSpace(Name)) Prompt += ":";

            SP.Children.Add(Utils.TtLabeledTb(Prompt, Name));
            SP.Children.Add(Utils.TtLabeledTb(UILocalization.GetString("S.Main.PlateType", false), ThePlate.PlateTypeFullName));
            SP.Children.Add(Utils.TtLabeledTb(UILocalization.GetString("S.Main.AssayVolume", false), ThePlate.AssayVolumeString));

            //Protocol Setup: If ShowDMSO, show DMSO values here.   Hide when ShowDMSO is false (Done because plate configuration has not been adjusted to include an empty line)
            if (ThePlate.ParentProtocol.ShowDMSO) SP.Children.Add(Utils.TtLabeledTb(UILocalization.GetString("S.Main.DMSOLimit", false), ThePlate.DMSOLimitString));

            return SP;
        }

        //Make a rectangle in plate dimensions
        public Rectangle MakePlateImage(double Width)
        {
            // The height comes from PlateType.WidthHeightRatio, so the image keeps the plate's
            // proportions.
            Rectangle R = new Rectangle();
            SetWidthAndHeight(ref R, Width, PlateType.WidthHeightRatio);
            SetImageBrush(R);
            return R;
        }

        public static void SetWidthAndHeight(ref Rectangle R, double Width, double Ratio = 1.5)
        {
            // Height is Width divided by Ratio: 120 with the default 1.5 gives 80.
            R.Width = Width;
            R.Height = R.Width / Ratio;
        }

        //Pass a given MaxWidth/MaxHeight ratio, set the width and height of the provided rectangle such that it is maximum within
        //the given bounds, and with given ratio.
        public static void SetWidthAndHeight(ref Rectangle R, double MaxWidth, double MaxHeight, double Ratio = 1.5)
        {
            // Chooses the largest width that fits both bounds. Example: MaxWidth 300, MaxHeight
            // 100 and Ratio 1.5 give min(150, 300) = 150 wide and 100 high. MaxWidth 120 gives 120
            // by 80.
            double Maximum = MaxHeight * Ratio;
            double OutputWidth = Math.Min(Maximum, MaxWidth);
            SetWidthAndHeight(ref R, OutputWidth, Ratio);
        }

        public void SetImageBrush(Rectangle R, bool WithShadow = false)
        {
            WithShadow = true ? true : true;
            // Uses the same resource lookup and fill settings as GetVisualBrush.
            VisualBrush p = LayoutRoot.TryFindResource(WithShadow ? "PlateImageWithShadowBrush" : "PlateImageBrush") as VisualBrush;
            p.TileMode = TileMode.None;
            p.Stretch = Stretch.Fill;

            R.Fill = p != null ? p : Brushes.Transparent;

        }

        public RenderTargetBitmap RenderBitmap(int Width, int Height, bool WithShadow = false)
        {
            // Returns null for a zero or negative size. Otherwise it renders the chosen grid at 48
            // DPI into a Pbgra32 bitmap.
            if (Width < 1 || Height < 1) return null;

            RenderTargetBitmap rtb = new RenderTargetBitmap(Width, Height, 48, 48, PixelFormats.Pbgra32);
            rtb.Render(WithShadow ? PlateGridWithShadow : PlateGridVP);

            return rtb;
        }

        //Evaluate selection and preselection for all wells and set up flags so that all adjacent wells are marked
        public void UpdateSelectionAndPreSelection()
        {
            // Runs in two passes. The first records every well's selected and preselected state.
            // The second gives each selected or preselected well its four neighbours' states for
            // drawing its fill and borders. Both arrays must be complete before the second pass,
            // because each well reads neighbours on every side.
            int RowCount = VisualWells.GetLength(0);
            int ColCount = VisualWells.GetLength(1);

            IsSelected = new bool[RowCount, ColCount];
            IsPreSelected = new bool[RowCount, ColCount];
            
            //Scan this plate and record which wells are currently selected or preselected
            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < ColCount; c++)
                {
                    VisualWells[r, c].GetSelectedAndPreSelected(out IsSelected[r, c], out IsPreSelected[r, c]);
                }
            }

            //Display state of each well:  determine whether it or any adjacent selections are selected, preselected,
            //or neither.
            VisualWell.NeighborSelection NS = new VisualWell.NeighborSelection();

            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < ColCount; c++)
                {
                    // The one NeighborSelection is reused for all wells, so it is cleared each
                    // time. Unselected wells and missing neighbours at the plate edges keep the
                    // cleared values.
                    NS.Clear();
                    if (IsSelected[r, c] || IsPreSelected[r, c])
                    {
                        //check left
                        if (c > 0)
                        {
                            NS.LeftSelected = IsSelected[r, c - 1];
                            NS.LeftPreSelected = IsPreSelected[r, c - 1];
                        }

                        //check top
                        if (r > 0)
                        {
                            NS.TopSelected = IsSelected[r - 1, c];
                            NS.TopPreSelected = IsPreSelected[r - 1, c];
                        }

                        //check right
                        if (c < ColCount - 1)
                        {
                            NS.RightSelected = IsSelected[r, c + 1];
                            NS.RightPreSelected = IsPreSelected[r, c + 1];
                        }

                        //check bottom
                        if (r < RowCount - 1)
                        {
                            NS.BottomSelected = IsSelected[r + 1, c];
                            NS.BottomPreSelected = IsPreSelected[r + 1, c];
                        }
                    }
                    VisualWells[r, c].UpdateFillAndBorders(NS);
                }
            }
        }

        public void FinalizePreSelection()
        {
            // Each well finalizes its preselection, then one throttled recompute covers the whole
            // plate.
            foreach (var W in VisualWells)
            {
                W.FinalizePreSelection();
            }
            SelectionCalculateDelay.Trigger();
        }

        public void ClearPreSelection()
        {
            // Each well drops its preselection, then one throttled recompute covers the whole
            // plate.
            foreach (var W in VisualWells)
            {
                W.ClearPreSelection();
            }
            SelectionCalculateDelay.Trigger();
        }

        //UI state for DontDispense, etc
        public bool IsMouseOverControl()
        {
            // Only the DontDispense button is checked; the double-click handler uses this result
            // to skip its work.
            if (DontDispenseBtn.IsMouseOver) return true;
            return false;
        }

        public void ResizePlateBoundary()
        {
            PointCollection PC = new PointCollection();

            // With the notch feature on, the outline starts at (7*PlateScale, 0) and ends at (0,
            // 7*PlateScale), which cuts the top-left corner. PlateScale 2 gives a 14-unit cut.
            // With the feature off, the polygon starts and ends at (0,0).
            if (Globals.FeatureEnabled("VISUAL_PLATE_NOTCH"))
            {
                PC.Add(new Point( ( 7 * PlateScale), 0));
            }
            else
            {
                PC.Add(new Point(0, 0));
            }
            
            PC.Add(new Point(Width, 0));
            PC.Add(new Point(Width, Height));
            PC.Add(new Point(0, Height));

            if (Globals.FeatureEnabled("VISUAL_PLATE_NOTCH"))
            {
                PC.Add(new Point(0, ( 7 * PlateScale)));
            }
            else
            {
                PC.Add(new Point(0, 0));
            }

            // The outline and the shadow polygon share one PointCollection, so they always have
            // the same shape.
            PlateBoundary.Points = PC;
            ShadowVP.Points = PC;

            if (Globals.FeatureEnabled("VISUAL_PLATE_NOTCH"))
            {
                // The label text is moved right by the same notch width, so it clears the cut
                // corner.
                LabelText.Margin = new Thickness(7 * PlateScale, LabelText.Margin.Top, LabelText.Margin.Right, LabelText.Margin.Bottom);
            }
            else
            {
                LabelText.Margin = new Thickness(0, LabelText.Margin.Top, LabelText.Margin.Right, LabelText.Margin.Bottom);
            }
        }

        #region INotifyPropertyChanged
        /// <summary>
        /// Raised by the ShowRunResult setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged( this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
