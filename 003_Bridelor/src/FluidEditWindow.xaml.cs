/*
 * Runs a modal dialog for editing the fluids of the current protocol: a list bound directly to the
 * protocol's fluid collection, plus an edit form for the one selected fluid. ShowBlocking creates
 * the window, stores it in the static Singleton and picks a startup fluid, which ContentRendered
 * then selects; on an empty protocol it creates a first fluid instead. Each selection change goes
 * through CheckForSave and then AdjustEditForSelected, whose FillForm copies the fluid into the
 * dependency properties while Filling is set, so those writes do not count as edits. The change
 * handlers set IsModified, and ValidateAndSave checks the form, converts units and writes the
 * fluid back inside an undo point before logging a GxP event.
 */
namespace Bridelor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;

    using System.Windows.Controls;
    using System.Windows.Input;
    using log4net;

    using System.Windows.Media;
    using System.ComponentModel;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Interaction logic for FluidEditWindow.xaml
    /// </summary>
    public partial class FluidEditWindow : DraggableWindow
    {
        /// <summary>
        /// Error messages go to the "Debug" logger; user actions such as creating a fluid or
        /// cancelling a save go to the "User" logger.
        /// </summary>
        static ILog logger = LogManager.GetLogger("Debug");
        static ILog user_logger = LogManager.GetLogger("User");

        /// <summary>
        /// Non-null only while ShowBlocking is running; SelectSingleFluid, NowShowing and
        /// PromptAndRemoveSelectedFluids all reach the window through it.
        /// </summary>
        private static FluidEditWindow Singleton = null;
        /// <summary>
        /// Cleared by the constructor, then set by FillForm after a successful fill and by
        /// NewFluidButton_Click to the fluid it creates.
        /// </summary>
        public  static Fluid LastAccessedFluid = null;
        /// <summary>
        /// Set once closing has been confirmed, so selection changes raised while the window closes
        /// are ignored by FluidList_SelectionChanged.
        /// </summary>
        private bool IsClosed = false;

        /// <summary>
        /// Chosen by ShowBlocking before the dialog opens and selected in Window_ContentRendered.
        /// </summary>
        private Fluid StartupFluid = null;

        #region Properties

        public int SelectedCount { get { return List.SelectedItems.Count; } }
        public bool SingleSelectionOrNone { get { return List.SelectedItems.Count < 2; } }
        public bool NotDerived { get { return !IsDerived; } }
        /// <summary>
        /// Units of type CountByVol rule out dilution; the change notification for this value is
        /// raised in AdjustForUnitType.
        /// </summary>
        public bool UnitsOKForDilute { get { return this.UnitType != UnitType.CountByVol; } }
        /// <summary>
        /// Requires the concentration to be visible, a Mass unit type and a per-class check by
        /// Device; ValidateAndSave forces SmallMoleculeEdit to false whenever this is false.
        /// </summary>
        public bool SmallMoleculeEnabled { get { return ShowConc  && (this.UnitType == UnitType.Mass) && Device.ReductionEnabledMassUnits(this.FluidClassEdit); } }
        public bool CellDispenseSupported { get { return Globals.FeatureEnabled("CELL_DISPENSE"); } }
        /// <summary>
        /// False when dispensing by volume or when the class is counted cells; it drives the rules
        /// in UpdateConcValidation and the zero check in ValidateAndSave.
        /// </summary>
        public bool ConcentrationRequired { get { return !this.ByVolEdit && !this.FluidClassEdit.IsCountedCells; } }

        public bool IsDispenser { get { return Utils.IsDispenser; } }
        /// <summary>
        /// Read once per window from the application resources; the "as" cast yields null if the
        /// resource is not a Brush.
        /// </summary>
        private Brush _ButtonBrush = Application.Current.FindResource("AccentBrushLight") as Brush;
        public Brush ButtonBrush { get { return _ButtonBrush; } }
         
        /// <summary>
        /// These dependency properties are the form's working copy of a fluid; they reach the Fluid
        /// object only through ValidateAndSave.
        /// </summary>
        public static readonly DependencyProperty FluidLabelProperty = DependencyProperty.Register("FluidLabel",typeof(string), typeof(FluidEditWindow));
        public string FluidLabel { get { return (string)GetValue(FluidLabelProperty); } set { SetValue(FluidLabelProperty, value); } }

        public static readonly DependencyProperty NameEditProperty = DependencyProperty.Register("NameEdit", typeof(string), typeof(FluidEditWindow));
        public string NameEdit { get { return (string)GetValue(NameEditProperty); } set { SetValue(NameEditProperty, value); } }

        public static readonly DependencyProperty FluidClassEditProperty = DependencyProperty.Register("FluidClassEdit", typeof(FluidClass), typeof(FluidEditWindow));
        public FluidClass FluidClassEdit { get { return (FluidClass)GetValue(FluidClassEditProperty); } set { SetValue(FluidClassEditProperty, value); } }

        public static readonly DependencyProperty ConcEditProperty = DependencyProperty.Register("ConcEdit", typeof(string), typeof(FluidEditWindow));
        public string ConcEdit { get { return (string)GetValue(ConcEditProperty); } set { SetValue(ConcEditProperty, value); } }

        public static readonly DependencyProperty ByVolEditProperty = DependencyProperty.Register("ByVolEdit", typeof(bool), typeof(FluidEditWindow));
        public bool ByVolEdit { get { return (bool)GetValue(ByVolEditProperty); } set { SetValue(ByVolEditProperty, value); } }
        
        public static readonly DependencyProperty SrcPlateEditProperty = DependencyProperty.Register("SrcPlateEdit", typeof(string), typeof(FluidEditWindow));
        public string SrcPlateEdit { get { return (string)GetValue(SrcPlateEditProperty); } set { SetValue(SrcPlateEditProperty, value); } }

        public static readonly DependencyProperty SrcWellEditProperty = DependencyProperty.Register("SrcWellEdit", typeof(string), typeof(FluidEditWindow));
        public string SrcWellEdit { get { return (string)GetValue(SrcWellEditProperty); } set { SetValue(SrcWellEditProperty, value); } }

        public static readonly DependencyProperty ColorEditProperty = DependencyProperty.Register("ColorEdit", typeof(BridelorColor), typeof(FluidEditWindow));
        public BridelorColor ColorEdit { get { return (BridelorColor)GetValue(ColorEditProperty); } set { SetValue(ColorEditProperty, value); } }

        /// <summary>
        /// The colour list and the unit, class, type and strategy collections below are shared
        /// static lists, assigned in the constructor.
        /// </summary>
        public ObservableCollection<BridelorColor> ColorList { get { return BridelorColor.BridelorColors; } }

        public static readonly DependencyProperty NoDispenseEditProperty = DependencyProperty.Register("NoDispenseEdit", typeof(bool), typeof(FluidEditWindow));
        public bool NoDispenseEdit { get { return (bool)GetValue(NoDispenseEditProperty); } set { SetValue(NoDispenseEditProperty, value); } }

        public ObservableCollection<Unit> ConcentrationUnits { get; set; }
        public ObservableCollection<Unit> CellConcentrationUnits { get; set; }

        public static readonly DependencyProperty EnableNameAndClassProperty = DependencyProperty.Register("EnableNameAndClass", typeof(bool), typeof(FluidEditWindow));
        public bool EnableNameAndClass { get { return (bool)GetValue(EnableNameAndClassProperty); } set { SetValue(EnableNameAndClassProperty, value); } }

        public static readonly DependencyProperty EnableConcProperty = DependencyProperty.Register("EnableConc", typeof(bool), typeof(FluidEditWindow));
        public bool EnableConc { get { return (bool)GetValue(EnableConcProperty); } set { SetValue(EnableConcProperty, value); } }

        public static readonly DependencyProperty ShowConcProperty = DependencyProperty.Register("ShowConc", typeof(bool), typeof(FluidEditWindow));
        public bool ShowConc { get { return (bool)GetValue(ShowConcProperty); } set { SetValue(ShowConcProperty, value); } }

        public static readonly DependencyProperty EnableDispenseByProperty = DependencyProperty.Register("EnableDispenseBy", typeof(bool), typeof(FluidEditWindow));
        public bool EnableDispenseBy { get { return (bool)GetValue(EnableDispenseByProperty); } set { SetValue(EnableDispenseByProperty, value); } }


        public ObservableCollection<FluidClass> FluidClasses { get; set; }
        public ObservableCollection<CellType> CellTypes { get; set; }
        public ObservableCollection<CellDispenseStrategy> CellDispenseStrategies { get; set; }


        public static readonly DependencyProperty UnitTypeProperty = DependencyProperty.Register("UnitType", typeof(UnitType), typeof(FluidEditWindow));
        public UnitType UnitType { get { return (UnitType)GetValue(UnitTypeProperty); } set { SetValue(UnitTypeProperty, value); } }



        public static readonly DependencyProperty IsJunkableEditProperty = DependencyProperty.Register("IsJunkableEdit", typeof(bool?), typeof(FluidEditWindow));
        public bool? IsJunkableEdit { get { return (bool?)GetValue(IsJunkableEditProperty); } set { SetValue(IsJunkableEditProperty, value); } }
        /// <summary>
        /// A null value and false both give false.
        /// </summary>
        public bool IsJunkableEditAsBool { get { var val = IsJunkableEdit; return val != null && val == true; } }

        public static readonly DependencyProperty SmallMoleculeEditProperty = DependencyProperty.Register("SmallMoleculeEdit", typeof(bool?), typeof(FluidEditWindow));
        public bool? SmallMoleculeEdit { get { return (bool?)GetValue(SmallMoleculeEditProperty); } set { SetValue(SmallMoleculeEditProperty, value); } }
        /// <summary>
        /// The nullable value comes from the form; this bool form is what ValidateAndSave compares
        /// with the fluid and saves.
        /// </summary>
        public bool SmallMoleculeEditAsBool { get { var val = SmallMoleculeEdit; return val != null && val == true; } }

        /// <summary>
        /// Registered with a change callback, because NotModified is a plain computed property and
        /// needs its own notification.
        /// </summary>
        public static readonly DependencyProperty IsModifiedProperty = DependencyProperty.Register("IsModified", typeof(bool), typeof(FluidEditWindow),
            new PropertyMetadata(new PropertyChangedCallback(IsModifiedChanged)));

        public bool IsModified        {
            get { return (bool)GetValue(IsModifiedProperty); }
            set { SetValue(IsModifiedProperty, value); }
        }
        /// <summary>
        /// Raises PropertyChanged for NotModified each time IsModified changes value.
        /// </summary>
        private static void IsModifiedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var me = o as FluidEditWindow;
            if (me != null)
                me.OnPropertyChanged("NotModified");
        }
        public bool NotModified { get { return !IsModified; } }

        #endregion Properties


        /// <summary>
        /// The window is its own DataContext, so the XAML binds to the properties above. The list's
        /// ItemsSource is the protocol's live fluid collection, so fluids added by NewFluid show up
        /// without refreshing.
        /// </summary>
        public FluidEditWindow()
        {
            this.InitializeComponent();

            this.LayoutRoot.DataContext = this;

            ConcentrationUnits = Units.SelectableStockConcentrationUnits;
            CellConcentrationUnits = Units.SelectableCountStockConcentrationUnits;
            FluidClasses = FluidClass.ClassList;
            CellTypes = CellType.TypeList;
            CellDispenseStrategies = CellDispenseStrategy.FluidStrategyList;
            Bridelor.FluidEditWindow.LastAccessedFluid = null;
            List.ItemsSource = Globals.CurrentProtocol.Fluids;
            List.SelectionMode = SelectionMode.Single;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 0);
        }

        /// <summary>
        /// An empty protocol gets a new fluid that is selected at index 0. Otherwise StartupFluid
        /// is selected, which raises SelectionChanged and so fills the form.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Utils.CenterRelative(this, 0);

            if (Globals.CurrentProtocol.Fluids.Count < 1)
            {
                user_logger.Debug("New Fluid (automatic)");
                NewFluid();
                List.SelectedIndex = 0;
            }
            else
            {
                Singleton.SelectSingleFluid(StartupFluid);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Opens the concentration calculator with the fluid in edit, the current text and unit. A
        /// result of zero or less leaves the form as it was; a positive result replaces the
        /// concentration and takes the unit chosen in the calculator.
        /// </summary>
        private void CalcConcBtn_Click(object sender, RoutedEventArgs e)
        {
            var tempFluid = EditFluid;
            Unit CalcUnits;

            var result = CalcConcWindow.ShowBlocking(
                tempFluid, 
                ConcEditTB.Text, 
                ConcentrationUnitsCB.SelectedItem as Unit, 
                out CalcUnits, this, ObscureGrid);

            if (result > 0)
            {
                ConcEdit = result.ToString();
                ConcentrationUnitsCB.SelectedItem = CalcUnits;
            }
        }

        private void CloseFluids_Click(object sender, RoutedEventArgs e)
        {
            // CheckForSave returns true when the user cancels or the save fails validation; the
            // window then stays open.
            if (CheckForSave(true)) return;
            IsClosed = true;
            Close();
        }

        /// <summary>
        /// Returns null for null input, otherwise whatever ListBoxItem ancestor TryFindParent
        /// finds.
        /// </summary>
        private ListBoxItem FindListBoxItem(DependencyObject dob)
        {
            if (dob == null) return null;
            return dob.TryFindParent<ListBoxItem>();
        }

        /// <summary>
        /// Marks the container at Idx with the tag "tagged" and clears the tag of the others. Items
        /// without a generated container return null from ContainerFromIndex and are skipped.
        /// </summary>
        private void TagItem(int Idx)
        {
            for (int idx = 0; idx < List.Items.Count; idx++)
            {
                var lbitem = List.ItemContainerGenerator.ContainerFromIndex(idx) as ListBoxItem;
                if (lbitem != null)
                {
                    lbitem.Tag = (idx == Idx) ? "tagged" : null;
                }
            }
        }

        private void AdjustCountForSelected()
        {
        }

        /// <summary>
        /// With exactly one fluid selected, the form is loaded from it; FillForm returns true on
        /// failure, which hides the editor and shows CannotEditFluid. With zero or several
        /// selected, the editor is hidden. CancelBtn_Click also uses this to reload the stored
        /// values.
        /// </summary>
        private void AdjustEditForSelected()
        {
	        // Clearing EditFluid and IsModified means a later CheckForSave finds nothing to save.
	        void NotEditing()
			{
				EditFluid = null;
				IsModified = false;
				EditRegion.Visibility = Visibility.Collapsed;
			}

			if (SelectedCount == 1)
			{
				EditFluid = List.SelectedItem as Fluid;
				if (FillForm())
				{
					NotEditing();
					logger.Error("Errors.CannotEditFluid");
					Message.ShowError(Errors.CannotEditFluid, ObscureGrid);
				}
			}
			else
			{
				NotEditing();
			}
        }

        /// <summary>
        /// The fluid whose values are in the form, or null while no form is shown.
        /// </summary>
        private Fluid EditFluid = null;

        private void FluidList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsClosed) return;

            AdjustCountForSelected();

            // Re-selecting the fluid that is already in edit keeps the user's unsaved edits in the
            // form.
            if (SelectedCount == 1 && List.SelectedItem == EditFluid)
            {
                return;
            }

            // When the user cancels or the save fails, the selection is put back on EditFluid.
            // That raises this handler again, which then stops at the check above, since the
            // selection is once more EditFluid.
            if (CheckForSave())
            {
                SelectSingleFluid(EditFluid);
                return;
            }
            else
            {
                AdjustEditForSelected();
            }
        }

        private void ButtonBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // Prevent dragging via the buttons at the top
        }


        /// <summary>
        /// The new fluid is built from the fluid in edit when there is one. It is added, selected
        /// and loaded into the form, and then logged as a GxP create event.
        /// </summary>
        private void NewFluidButton_Click(object sender, RoutedEventArgs e)
        {
            // Disallow multi-select new fluids
            if (SelectedCount > 1) return;

            user_logger.Debug("New Fluid (user)");

            var SourceFluid = EditFluid;
            LastAccessedFluid = NewFluid(SourceFluid);
            SelectSingleFluid(LastAccessedFluid);
            AdjustEditForSelected();
            // The audit text names the fluid that was in edit as the source, when there was one.
            var SourceText = SourceFluid == null ? "" : " based on fluid ID=" + SourceFluid.ID.ToString() + " (" + SourceFluid.Description + ")";
            Event.LogGxP("PROTOCOL", "CREATE", "FLUID", "User created new fluid ID=" + LastAccessedFluid.ID.ToString() + " (" + LastAccessedFluid.Description + ")" + SourceText + " via fluid edit window", Event.GxPTypeData("FLUID", LastAccessedFluid.ToDictionary(false)));
        }


        /// <summary>
        /// The undo point is recorded before the fluid is added, so undo restores the list without
        /// it. With no argument the fluid is built from Fluid(null). The list is scrolled to the
        /// end because the new fluid is appended there.
        /// </summary>
        private Fluid NewFluid(Fluid SimilarFluid = null)
        {
            UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.NewFluid");
            var NewFluid = new Fluid(SimilarFluid);
            Globals.CurrentProtocol.Fluids.Add(NewFluid);
            NewFluid.Initializing = false;
            Utils.ScrollToEnd(List);
            return NewFluid;
        }

        /// <summary>
        /// Works through Singleton, which is this window while the dialog is open. In WPF, setting
        /// SelectedItem raises SelectionChanged, so this goes through the save check. A null fluid
        /// leaves the selection as it is but still forces single-selection mode.
        /// </summary>
        private void SelectSingleFluid(Fluid SelectFluid)
        {
            if (SelectFluid != null)
            {
                Singleton.List.SelectionMode = SelectionMode.Single;
                Singleton.List.SelectedItem = SelectFluid;
            }
            Singleton.List.SelectionMode = SelectionMode.Single;
            AdjustCountForSelected();
        }

        private void FluidClassCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early whenever no class is set.
            if (FluidClassEdit == null) return;

            if (!Filling) 
                IsModified = true;

            // Switching to a cells class truncates the concentration to a whole count, for example
            // "2.7" becomes "2". Text that does not parse leaves temp at 0 and becomes "0".
            if (FluidClassEdit.IsCells)
            {
                // changing classes to Cells, which are counts; convert from float to int
                double temp;
                double.TryParse(ConcEdit, out temp);
                ConcEdit = ((int)temp).ToString();

                var OldConcUnit = CellConcentrationUnitsCB.SelectedItem as Unit;
                // The cell unit box is reset to a count unit when it holds none: the global
                // default if that is a count unit, otherwise the default cell unit.
                if (OldConcUnit == null || !OldConcUnit.IsCount)
                {
                    CellConcentrationUnitsCB.SelectedItem = Globals.DefaultStockConcentrationUnit.IsCount ? Globals.DefaultStockConcentrationUnit : Units.DefaultCellStockConcentrationUnit;
                }

                // Counted Cells don't support By Volume
                if (FluidClassEdit.IsCountedCells)
                    ByVolEdit = false;
            }
            else
            {
                var OldConcUnit = ConcentrationUnitsCB.SelectedItem as Unit;
                // For a non-cell class, a missing or count unit is replaced by the global default,
                // or by the legacy default when the global default is itself a count unit.
                if (OldConcUnit == null || OldConcUnit.IsCount)
                {
                    ConcentrationUnitsCB.SelectedItem = Globals.DefaultStockConcentrationUnit.IsCount ? Units.DefaultAndLegacyStockConcentrationUnit : Globals.DefaultStockConcentrationUnit;
                }
            }
            // The class change alters which fields are enabled and the unit type, so both are
            // recomputed here.
            AdjustForClassAndUpdateEnableFields();
            AdjustForUnitType();
        }

        private void ConcentrationUnitsCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Filling) 
                IsModified = true;

            AdjustForUnitType();
        }

        /// <summary>
        /// Dispensing by volume changes ConcentrationRequired, so the validation rules are
        /// refreshed before the edit is recorded.
        /// </summary>
        private void DispenseBy_Click(object sender, RoutedEventArgs e)
        {
            UpdateConcValidation();
            if (!Filling)
                IsModified = true;
        }

        /// <summary>
        /// This and the handlers below only mark the form modified; the Filling check keeps
        /// FillForm's own writes from counting as user edits.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Filling)
                IsModified = true;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!Filling)
                IsModified = true;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!Filling)
                IsModified = true;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Filling)
                IsModified = true;
        }

        /// <summary>
        /// Dilution needs a saved, non-derived fluid: it is refused while there are unsaved edits,
        /// so the dilution window works from the stored values.
        /// </summary>
        private void Dilution_Click(object sender, RoutedEventArgs e)
        {
            var temp = EditFluid;
            if (temp == null || IsModified || IsDerived)
                return;

            temp = EditFluid;
            DilutionWindow.ShowBlocking(temp);
        }

        /// <summary>
        /// The result is ignored here; any error has already been shown by ValidateAndSave.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            ValidateAndSave();
        }

        /// <summary>
        /// Reloads the form from the selected fluid, which drops the edits.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            AdjustEditForSelected();
        }

        #endregion Event Handlers

        /// <summary>
        /// Both are copied from the fluid in FillForm. IsRoot forbids saving a zero concentration;
        /// IsDerived locks fields and blocks Dilution.
        /// </summary>
        private bool IsRoot = false;
        private bool IsDerived = false;


        #region Functions

        // Populate the form with the selected fluid--filling indicates it's data, and not a user edit
        private bool Filling = false;

        /// <summary>
        /// Returns true on failure, when there is no EditFluid or its class ID is unknown, and
        /// false on success. The finally block clears Filling on every path, including the early
        /// returns.
        /// </summary>
        private bool FillForm()
        {
            IsModified = false;
            try
            {
                if (EditFluid == null) 
                    return true;

                Filling = true;

                NameEdit = Utils.NotNullTrimmed(EditFluid.Name);

                var Class = FluidClass.GetClass(EditFluid.ClassID);
                FluidClassCB.SelectedIndex = -1;

                if (Class == null) return true;

                FluidClassEdit = Class;
                // The stored concentration is in default units; it is converted to the fluid's own
                // unit and rounded to 13 digits for display.
                ConcEdit = Utils.Round(Units.FromDefaultUnits(EditFluid.StockConcentration, EditFluid.StockConcentrationUnit), 13).ToString();
                // Both unit boxes always get a value: the box that does not match the fluid's
                // class gets a default. This way a later class switch starts from a valid unit.
                ConcentrationUnitsCB.SelectedItem = EditFluid.IsCellClass ? Units.DefaultAndLegacyStockConcentrationUnit : EditFluid.StockConcentrationUnit;
                CellConcentrationUnitsCB.SelectedItem = EditFluid.IsCellClass ? EditFluid.StockConcentrationUnit : Units.DefaultCellStockConcentrationUnit;
                SmallMoleculeEdit = EditFluid.SmallMolecule;
                ByVolEdit = EditFluid.GetByVol();
                SrcPlateEdit = Utils.NotNullTrimmed(EditFluid.SourcePlate);
                SrcWellEdit = Utils.NotNullTrimmed(EditFluid.SourceWell);
                ColorEdit = EditFluid.Color;
                NoDispenseEdit = EditFluid.NoDispense;

                // A zero concentration is shown as an empty field rather than "0".
                if (EditFluid.StockConcentration == 0)
                    ConcEdit = "";

                IsRoot = EditFluid.IsRootFluid;
                IsDerived = EditFluid.IsDerivedFluid;
                AdjustForClassAndUpdateEnableFields();
                AdjustForUnitType();
                // NotDerived is computed from the field IsDerived, so its notification is raised
                // by hand.
                base.OnPropertyChanged("NotDerived");

                EditRegion.Visibility = Visibility.Visible;

                LastAccessedFluid = EditFluid;

                return false;
            }
            finally
            {
                Filling = false;
            }
        }

        /// <summary>
        /// Starts with every field enabled, then turns fields off: dispense-by for counted cells,
        /// all concentration input for by-volume-only classes (which also clears the value and
        /// forces by volume), and name, class and concentration for derived fluids. It ends by
        /// refreshing validation, since ByVolEdit and the class affect ConcentrationRequired.
        /// </summary>
        private void AdjustForClassAndUpdateEnableFields()
        {
            ShowConc = true;
            EnableDispenseBy = EnableNameAndClass = EnableConc = true;

            if (FluidClassEdit.IsCountedCells)
            {
                EnableDispenseBy = false;
            }


            if (FluidClassEdit.ByVolOnly)
            {
                ConcEdit = "";
                ByVolEdit = true;
                EnableConc = EnableDispenseBy = false;
                ShowConc = false;
            }

            if (IsDerived)
            {
                EnableNameAndClass = EnableConc = EnableDispenseBy = false;
            }

            UpdateConcValidation();
        }

        /// <summary>
        /// Cell classes always get CountByVol. Other classes take the type of the unit in the
        /// concentration box, and keep the old UnitType when that box is empty. The two computed
        /// properties that depend on this are then notified.
        /// </summary>
        private void AdjustForUnitType()
        {
            if (FluidClassEdit.IsCells)
            {
                UnitType = UnitType.CountByVol;
            }
            else
            {
                var TempUnit = ConcentrationUnitsCB.SelectedItem as Unit;
                if (TempUnit != null)
                {
                    UnitType = TempUnit.Type;
                }
            }
            OnPropertyChanged("UnitsOKForDilute");
            OnPropertyChanged("SmallMoleculeEnabled");
        }

        /// <summary>
        /// Both concentration rules get the same settings. When a concentration is required, an
        /// empty value is rejected and zero is excluded; otherwise an empty value is allowed.
        /// UpdateSource pushes the current text through the bindings so the rules run again at
        /// once.
        /// </summary>
        private void UpdateConcValidation()
        {
            ConcEditRule.EmptyOK
                = CellConcEditRule.EmptyOK
                = !ConcentrationRequired;

            ConcEditRule.ExclusiveMin
                = CellConcEditRule.ExclusiveMin
                = ConcentrationRequired;

            ConcEditTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            CellConcEditTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// Returns true when an error stopped the save, and false when the fluid was saved or
        /// nothing had changed.
        /// </summary>
        private bool ValidateAndSave()
        {
            var changeHappened = false;
            var TriggerWarning = false;
            FluidClass Class = FluidClassEdit;
            int ClassID = Class == null ? -1 : Class.ID;
            int FluidID = EditFluid.ID;
            // The fluid's own ID is passed so its current name does not count as a duplicate.
            Errors error = Fluid.CheckName(NameEdit, FluidID);

            if (error != Errors.NO_ERROR)
            {
                logger.Error(error.ToString());
                Message.ShowErrorWithParameter(error, NameEdit, ObscureGrid);
                return true;
            }


            // An empty concentration leaves this at 0, which the checks below accept only when no
            // concentration is required and the fluid is not a root.
            var DispenseAmount = 0.0;

            if (!string.IsNullOrWhiteSpace(ConcEdit))
            {
                ConcEditTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();

                // A binding validation error or a true result from ParseDouble sets -1, which the
                // next check rejects.
                if (Validation.GetHasError(ConcEditTB) || Utils.ParseDouble(ConcEdit, out DispenseAmount, out bool Empty, true, true, false))
                {
                    DispenseAmount = -1;
                }
            }

            if (DispenseAmount < 0 || (ConcentrationRequired && DispenseAmount == 0))
            {
                logger.Error("`Errors.InvalidConc");
                Message.ShowError(Errors.InvalidConc, ObscureGrid);
                return true;
            }

            if (DispenseAmount == 0 && IsRoot)
            {
                logger.Error("Errors.NoConcRoot");
                Message.ShowError(Errors.NoConcRoot, ObscureGrid);
                return true;
            }

            Unit Units;
            // Cell classes take the unit from the cell box, other classes from the concentration
            // box, each with its global default when nothing is selected.
            if (Class.IsCells)
            {
                Units = CellConcentrationUnitsCB.SelectedItem as Unit;
                if (Units == null) Units = Globals.DefaultCountConcentrationUnit;
            }
            else
            {
                Units = ConcentrationUnitsCB.SelectedItem as Unit;
                if (Units == null) Units = Globals.DefaultMolarityConcentrationUnit;
            }

            // Converting to default units makes the value comparable with the stored
            // StockConcentration; 0 stays 0.
            DispenseAmount = Bridelor.Units.ToDefaultUnits(DispenseAmount, Units);

            // A small-molecule flag that cannot apply to this class or unit is not kept.
            if (!SmallMoleculeEnabled)
            {
                SmallMoleculeEdit = false;
            }

            // Trimming before the comparison below means whitespace-only differences do not count
            // as changes.
            NameEdit = NameEdit.Trim();
            SrcPlateEdit = SrcPlateEdit.Trim();
            SrcWellEdit = SrcWellEdit.Trim();

            Fluid TempEditFluid;
            Fluid TempEditFluidCopy;

            try
            {
                // No changes at all--return without doing anything (so the fluids won't be rearranged)
                TempEditFluid = EditFluid;
                // The copy holds the state before the change; it is used for the by-volume
                // comparison, the diff and the GxP log.
                TempEditFluidCopy = EditFluid.GetCopy();
                TempEditFluid = EditFluid;
                if (TempEditFluid.Name == NameEdit 
                    && TempEditFluid.StockConcentration == DispenseAmount 
                    && TempEditFluid.StockConcentrationUnit.ID == Units.ID)
                {
                    // When no class is set, ClassID is -1 and the class is left out of the
                    // comparison.
                    if (ClassID < 0 || TempEditFluid.ClassID == ClassID)
                    {
                        if (TempEditFluid.SmallMolecule == SmallMoleculeEditAsBool 
                            && TempEditFluid.GetByVol() == ByVolEdit
                            && Utils.NotNullTrimmed(TempEditFluid.SourcePlate) == SrcPlateEdit
                            && Utils.NotNullTrimmed(TempEditFluid.SourceWell) == SrcWellEdit
                            && TempEditFluid.Color == ColorEdit
                            && TempEditFluid.NoDispense == NoDispenseEdit
                           )
                        {
                            return false;
                        }
                    }
                }

                // The high-concentration check runs before the write, but its warning is only
                // shown after the save and does not block it.
                TriggerWarning = Fluid.HighConcentration(DispenseAmount, Units, ClassID, SmallMoleculeEditAsBool);

                // The undo point covers fluids and wells, and the finally block closes the
                // protocol undo even if a setter throws.
                UndoRedo.CreateFluidsAndWellsUndoPoint("S.Undo.FluidChange");
                changeHappened = true;

                // A derived fluid keeps its name, class, concentration, dispense mode and
                // small-molecule flag; only the plate, well, colour and no-dispense fields are
                // written.
                if (! TempEditFluid.IsDerivedFluid)
                {
                    TempEditFluid.Name = NameEdit;
                    TempEditFluid.SetClassID(ClassID);
                    TempEditFluid.SetConcentrationAndUnitAndByVol(DispenseAmount, Units, ByVolEdit, ObscureGrid);
                    TempEditFluid.SmallMolecule = SmallMoleculeEditAsBool;
                    TempEditFluid.Validate();
                }

                TempEditFluid.SourcePlate = SrcPlateEdit;
                TempEditFluid.SourceWell = SrcWellEdit;
                TempEditFluid.Color = ColorEdit;
                TempEditFluid.NoDispense = NoDispenseEdit;

                // Plates are told about a change of dispense mode, with the copy giving them the
                // old state.
                if (TempEditFluidCopy.GetByVol() != TempEditFluid.GetByVol())
                    Globals.CurrentProtocol.InformPlatesOfFluidByVolChange(TempEditFluidCopy, TempEditFluid);
            }
            finally
            {
                UndoRedo.CloseProtocolUndo();
            }

            IsModified = false;

            if (TriggerWarning)
            {
                logger.Error("Errors.SourceConc");
                Message.ShowErrorWithParameter(Errors.SourceConc, Fluid.HighConcentrationLimit(Units), ObscureGrid);
            }

            // The list change is broadcast, and the GxP record carries the diff together with the
            // new and old fluid data.
            if (changeHappened)
            {
                Globals.SendGlobalEvent(GlobalEvents.FluidListChange);
                Event.LogGxP("PROTOCOL", "MODIFY", "FLUID", "Fluid was modified: " + TempEditFluid.Diff(TempEditFluidCopy), Event.GxPTypeData("FLUID", TempEditFluid.ToDictionary(false)), Event.GxPTypeData("FLUID", TempEditFluidCopy.ToDictionary(false)));
            }

            return false;
        }

        /// <summary>
        /// Returns true to stop the caller: when the user cancels, or chooses Save and the save
        /// fails. Don't Save returns false, and the caller's reload discards the edits. With no
        /// fluid in edit or nothing modified, it returns false without asking.
        /// </summary>
        private bool CheckForSave(bool IsClosing = false)
        {
            if (EditFluid == null || !IsModified) return false;

            var result = Results.Cancel;

            result = Message.Show("S.FluidEdit.SaveTitle",
                IsClosing ? "S.FluidEdit.SaveExitMessage" : "S.FluidEdit.SaveMessage",
                new List<string>() { "S.Save", "S.DontSave", "S.Cancel" },
                new List<Results>() { Results.Yes, Results.No, Results.Cancel },
                new List<ButtonStyle>() { ButtonStyle.Primary, ButtonStyle.Secondary, ButtonStyle.Secondary },
                new List<DefaultCancel>() { DefaultCancel.Neither, DefaultCancel.Neither, DefaultCancel.Both },
                ObscureGrid);

            if (result == Results.Cancel)
            {
                user_logger.Debug("Cancelled (save dirty fluid).");
                return true;
            }

            // A successful save returns false, so the caller goes on.
            if (result == Results.Yes && ValidateAndSave()) return true;

            return false;
        }

        /// <summary>
        /// StartupFluid is read from the protocol's fluid list before the window opens: index 0
        /// when none is given, or none when the list is empty. Any exception is swallowed, and
        /// the finally block always clears Singleton and ends the obscure overlay.
        /// </summary>
        public static void ShowBlocking(int ShowFluidIdx = -1)
        {
            // The overlay ID is ended in the finally block on every path.
            var ObsID = Obscure.Begin();
            try
            {
                Singleton = new FluidEditWindow();
                Singleton.Owner = Globals.MainWindow;

                // The command bindings last only while the dialog is shown and are removed after
                // ShowDialog returns.
                Commands.CreateFluidEditCommandBindings(Singleton);

                if (ShowFluidIdx >= 0)
                {
                    Singleton.StartupFluid = Globals.CurrentProtocol.Fluids[ShowFluidIdx];
                }
                else if (Globals.CurrentProtocol.Fluids.Count > 0)
                    Singleton.StartupFluid = Globals.CurrentProtocol.Fluids[0];

                Singleton.ShowDialog();

                Commands.RemoveCommandBindings(Singleton);
            }
            catch { }
            finally
            {
                Singleton = null;
                Obscure.End(ObsID);
            }
        }

        /// <summary>
        /// Opens the editor on the fluid found for the given element; if none is found, nothing is
        /// opened.
        /// </summary>
        public static void ShowBlocking(DependencyObject dob)
        {
            Fluid fluid = Fluid.FindFluid(dob);
            if (fluid == null)
                return;

            ShowBlocking(fluid.Idx);
        }

        /// <summary>
        /// True only between the window's creation and the end of ShowBlocking.
        /// </summary>
        public static bool NowShowing { get { return Singleton != null; } }

        /// <summary>
        /// Does nothing when the dialog is not open. Otherwise it passes the list's selected items,
        /// the fluids-and-wells undo-point creator and the overlay grid to
        /// Fluid.PromptAndRemoveSelectedFluids.
        /// </summary>
        public static void PromptAndRemoveSelectedFluids()
        {
            if (Singleton == null) return;
            Fluid.PromptAndRemoveSelectedFluids(
                Singleton.List.SelectedItems, 
                UndoRedo.CreateFluidsAndWellsUndoPoint,
                Singleton.ObscureGrid);
        }
        #endregion Functions
    }
}
