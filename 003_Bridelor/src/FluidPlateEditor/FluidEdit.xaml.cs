/*
 * Implements a WPF user control that edits one Fluid by copying its fields into
 * dependency-property edit buffers, letting the user change them, and writing them back on Apply.
 * The group list is a static collection built at construction from the class catalogue and feature
 * flags. Choosing a group refills the static class list, and choosing a class re-derives
 * concentration defaults, unit type, enabled fields and validation limits. IsModified compares
 * every buffer with the fluid, IsValid checks the name and concentration, and SaveFluid writes the
 * changes inside an undo point, notifies the protocol and plates, and logs a before/after
 * difference.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Bridelor.FluidPlateEditor
{
	public partial class FluidEdit : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Upper bound for the cell concentration text box when the selected count unit is anything
		/// other than count per mL (see UpdateConcValidation).
		/// </summary>
		private const int MAX_CELL_CONCENTRATION_UL = 400;

		/// <summary>
		/// Upper bound used by UpdateConcValidation when the selected cell unit is count per mL.
		/// </summary>
		private const int MAX_CELL_CONCENTRATION_ML = 400000;

		/// <summary>
		/// Static, so every FluidEdit instance shares this one list; each constructor clears and
		/// refills it.
		/// </summary>
		public static ObservableCollection<FluidGroup> FilteredFluidGroupList = new ObservableCollection<FluidGroup>();

		/// <summary>
		/// Shared static list that FluidGroupCB_SelectionChanged refills with the classes of the
		/// chosen group.
		/// </summary>
		public static ObservableCollection<FluidClass> FilteredClassList = new ObservableCollection<FluidClass>();

		/// <summary>
		/// Copied from the edited fluid in InitializeForm; IsValid rejects a zero concentration
		/// when this is set.
		/// </summary>
		private bool IsRoot;

		/// <summary>
		/// Copied from the edited fluid in InitializeForm; when set, name, class, concentration and
		/// dispense-by are locked, and SaveFluid leaves the name, concentration, volume and
		/// small-molecule values unchanged.
		/// </summary>
		private bool IsDerived;

		/// <summary>
		/// Snapshot of the fluid, taken in SaveFluid only while this is null, then compared with
		/// the saved fluid to decide notifications and to build the log diff.
		/// </summary>
		public Fluid fluid_before;

		/// <summary>
		/// Class that was selected before a group change, used as the previous class when the class
		/// combo reports no removed item; it is cleared on the next class selection.
		/// </summary>
		private FluidClass PreviousFluidClassOnGroupChange;

		/// <summary>
		/// Registered without a change callback, so only assignments through the EditItem property
		/// setter reload the form; a binding writes through SetValue and would not.
		/// </summary>
		public static readonly DependencyProperty EditItemProperty = DependencyProperty.Register("EditItem", typeof(Fluid), typeof(FluidEdit), new PropertyMetadata(null));

		public static readonly DependencyProperty FluidLabelProperty = DependencyProperty.Register("FluidLabel", typeof(string), typeof(FluidEdit));

		public static readonly DependencyProperty NameEditProperty = DependencyProperty.Register("NameEdit", typeof(string), typeof(FluidEdit));

		public static readonly DependencyProperty FluidGroupEditProperty = DependencyProperty.Register("FluidGroupEdit", typeof(FluidGroup), typeof(FluidEdit));

		public static readonly DependencyProperty FluidClassEditProperty = DependencyProperty.Register("FluidClassEdit", typeof(FluidClass), typeof(FluidEdit));

		public static readonly DependencyProperty ConcEditProperty = DependencyProperty.Register("ConcEdit", typeof(string), typeof(FluidEdit));

		public static readonly DependencyProperty MaxVolumeEditProperty = DependencyProperty.Register("MaxDidspenseVolumeEdit", typeof(string), typeof(FluidEdit));

		public static readonly DependencyProperty ByVolEditProperty = DependencyProperty.Register("ByVolEdit", typeof(bool), typeof(FluidEdit));

		public static readonly DependencyProperty SrcPlateEditProperty = DependencyProperty.Register("SrcPlateEdit", typeof(string), typeof(FluidEdit));

		public static readonly DependencyProperty SrcWellEditProperty = DependencyProperty.Register("SrcWellEdit", typeof(string), typeof(FluidEdit));

		public static readonly DependencyProperty ColorEditProperty = DependencyProperty.Register("ColorEdit", typeof(BridelorColor), typeof(FluidEdit));

		public static readonly DependencyProperty NoDispenseEditProperty = DependencyProperty.Register("NoDispenseEdit", typeof(bool), typeof(FluidEdit));

		public static readonly DependencyProperty EnableNameAndClassProperty = DependencyProperty.Register("EnableNameAndClass", typeof(bool), typeof(FluidEdit));

		public static readonly DependencyProperty EnableConcProperty = DependencyProperty.Register("EnableConc", typeof(bool), typeof(FluidEdit));

		public static readonly DependencyProperty ShowConcProperty = DependencyProperty.Register("ShowConc", typeof(bool), typeof(FluidEdit));

		public static readonly DependencyProperty EnableDispenseByProperty = DependencyProperty.Register("EnableDispenseBy", typeof(bool), typeof(FluidEdit));

		public static readonly DependencyProperty UnitTypeProperty = DependencyProperty.Register("UnitType", typeof(UnitType), typeof(FluidEdit));

		public static readonly DependencyProperty SmallMoleculeEditProperty = DependencyProperty.Register("SmallMoleculeEdit", typeof(bool?), typeof(FluidEdit));

		public static readonly DependencyProperty IsJunkableEditProperty = DependencyProperty.Register("IsJunkableEdit", typeof(bool?), typeof(FluidEdit));

		/// <summary>
		/// Looked up once per instance from application resources; the as-cast yields null if the
		/// resource is not a Brush.
		/// </summary>
		private Brush _ButtonBrush = Application.Current.FindResource("AccentBrushLight") as Brush;

		public bool NotDerived => !IsDerived;

		/// <summary>
		/// Dilution is offered for every unit type except count-by-volume, which AdjustForUnitType
		/// sets for all cell classes.
		/// </summary>
		public bool UnitsOKForDilute => UnitType != UnitType.CountByVol;

		/// <summary>
		/// True only when the concentration is shown, the unit type is mass, and the device reports
		/// reduction support for the current class.
		/// </summary>
		public bool SmallMoleculeEnabled
		{
			get
			{
				if (ShowConc && UnitType == UnitType.Mass)
				{
					return Device.ReductionEnabledMassUnits(FluidClassEdit);
				}
				return false;
			}
		}

		public bool CellDispenseSupported => Globals.FeatureEnabled("CELL_DISPENSE");

		public bool MultiCountedCellSupported => Globals.FeatureEnabled("MULTI_COUNTED_CELL");

		/// <summary>
		/// A concentration must be entered only when dispensing by concentration and the class is
		/// not counted cells; this drives the validation rules and IsValid. FluidClassEdit must be
		/// set whenever ByVolEdit is false.
		/// </summary>
		public bool ConcentrationRequired
		{
			get
			{
				if (!ByVolEdit)
				{
					return !FluidClassEdit.IsCountedCells;
				}
				return false;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Passing null, the default, tells WPF bindings that every property changed;
		/// CancelBtn_Click relies on this to refresh all computed properties.
		/// </summary>
		protected void OnPropertyChanged(string name = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Builds the group list from the static class catalogue, removes groups whose feature flag
		/// is off, and makes the control its own DataContext so the XAML binds to these properties.
		/// </summary>
		public FluidEdit()
		{
			InitializeComponent();
			ConcentrationUnits = Units.SelectableStockConcentrationUnits;
			CellConcentrationUnits = Units.SelectableCountStockConcentrationUnits;
			VolumeUnits = Units.VolumeUnits;
			FilteredFluidGroupList.Clear();
			// A group is listed only if at least one supported class belongs to it.
			foreach (FluidGroup fg in FluidClass.FluidGroupList)
			{
				if (FluidClass.ClassList.Where((FluidClass fluid_class) => fluid_class.IsSupported && fluid_class.Fluid_Group == fg).Count() > 0)
				{
					FilteredFluidGroupList.Add(fg);
				}
			}
			// Without the counted-cell feature, the standard cells, sticky cells and acetonitrile
			// groups are all hidden; removing a null group returned by FirstOrDefault just returns
			// false.
			if (!Globals.FeatureEnabled("COUNTED_CELL"))
			{
				FluidGroup fluidGroup = FluidClass.FluidGroupList.Where((FluidGroup fg) => fg.GroupType == FluidGroupType.StandardCells).FirstOrDefault();
				FilteredFluidGroupList.Remove(fluidGroup);
				fluidGroup = FluidClass.FluidGroupList.Where((FluidGroup fg) => fg.GroupType == FluidGroupType.StickyCells).FirstOrDefault();
				FilteredFluidGroupList.Remove(fluidGroup);
				fluidGroup = FluidClass.FluidGroupList.Where((FluidGroup fg) => fg.GroupType == FluidGroupType.Acetonitrile).FirstOrDefault();
				FilteredFluidGroupList.Remove(fluidGroup);
			}
			if (!Globals.FeatureEnabled("BEAD_CELL"))
			{
				FluidGroup fluidGroup = FluidClass.FluidGroupList.Where((FluidGroup fg) => fg.GroupType == FluidGroupType.Beads).FirstOrDefault();
				FilteredFluidGroupList.Remove(fluidGroup);
			}
			if (!Globals.FeatureEnabled("BULK_CELL"))
			{
				FluidGroup fluidGroup = FluidClass.FluidGroupList.Where((FluidGroup fg) => fg.GroupType == FluidGroupType.BulkCells).FirstOrDefault();
				FilteredFluidGroupList.Remove(fluidGroup);
			}
			if (!Globals.FeatureEnabled("PROTEOMICS_FLUIDS"))
			{
				FluidGroup fluidGroup = FluidClass.FluidGroupList.Where((FluidGroup fg) => fg.GroupType == FluidGroupType.Proteomics).FirstOrDefault();
				FilteredFluidGroupList.Remove(fluidGroup);
			}
			FluidGroups = FilteredFluidGroupList;
			FluidClasses = FilteredClassList;
			CellDispenseStrategies = CellDispenseStrategy.FluidStrategyList;
			base.DataContext = this;
		}

		public Fluid EditItem
		{
			get
			{
				return (Fluid)GetValue(EditItemProperty);
			}
			set
			{
				SetValue(EditItemProperty, value);
				// Assigning null stores it but leaves the form showing the previous values.
				if (EditItem != null)
				{
					InitializeForm();
				}
			}
		}

		public bool IsDispenser => Utils.IsDispenser;

		public Brush ButtonBrush => _ButtonBrush;

		public string FluidLabel
		{
			get
			{
				return (string)GetValue(FluidLabelProperty);
			}
			set
			{
				SetValue(FluidLabelProperty, value);
				OnPropertyChanged("FluidLabel");
			}
		}

		/// <summary>
		/// Each edit-buffer setter raises IsModified as well as its own name, so anything bound to
		/// IsModified re-runs the comparison with the fluid.
		/// </summary>
		public string NameEdit
		{
			get
			{
				return (string)GetValue(NameEditProperty);
			}
			set
			{
				SetValue(NameEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("NameEdit");
			}
		}

		public FluidGroup FluidGroupEdit
		{
			get
			{
				return (FluidGroup)GetValue(FluidGroupEditProperty);
			}
			set
			{
				SetValue(FluidGroupEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("FluidGroupEdit");
			}
		}

		public FluidClass FluidClassEdit
		{
			get
			{
				return (FluidClass)GetValue(FluidClassEditProperty);
			}
			set
			{
				SetValue(FluidClassEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("FluidClassEdit");
			}
		}

		public string ConcEdit
		{
			get
			{
				return (string)GetValue(ConcEditProperty);
			}
			set
			{
				SetValue(ConcEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("ConcEdit");
			}
		}

		public string MaxVolumeEdit
		{
			get
			{
				return (string)GetValue(MaxVolumeEditProperty);
			}
			set
			{
				SetValue(MaxVolumeEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("MaxVolumeEdit");
			}
		}

		public bool ByVolEdit
		{
			get
			{
				return (bool)GetValue(ByVolEditProperty);
			}
			set
			{
				SetValue(ByVolEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("ByVolEdit");
			}
		}

		public string SrcPlateEdit
		{
			get
			{
				return (string)GetValue(SrcPlateEditProperty);
			}
			set
			{
				SetValue(SrcPlateEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("SrcPlateEdit");
			}
		}

		public string SrcWellEdit
		{
			get
			{
				return (string)GetValue(SrcWellEditProperty);
			}
			set
			{
				SetValue(SrcWellEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("SrcWellEdit");
			}
		}

		public BridelorColor ColorEdit
		{
			get
			{
				return (BridelorColor)GetValue(ColorEditProperty);
			}
			set
			{
				SetValue(ColorEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("ColorEdit");
			}
		}

		public ObservableCollection<BridelorColor> ColorList => BridelorColor.BridelorColors;

		public bool NoDispenseEdit
		{
			get
			{
				return (bool)GetValue(NoDispenseEditProperty);
			}
			set
			{
				SetValue(NoDispenseEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("NoDispenseEdit");
			}
		}

		public ObservableCollection<Unit> ConcentrationUnits
		{
			get;
			set;
		}

		public ObservableCollection<Unit> CellConcentrationUnits
		{
			get;
			set;
		}

		public ObservableCollection<Unit> VolumeUnits
		{
			get;
			set;
		}

		public bool EnableNameAndClass
		{
			get
			{
				return (bool)GetValue(EnableNameAndClassProperty);
			}
			set
			{
				SetValue(EnableNameAndClassProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("EnableNameAndClass");
			}
		}

		public bool EnableConc
		{
			get
			{
				return (bool)GetValue(EnableConcProperty);
			}
			set
			{
				SetValue(EnableConcProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("EnableConc");
			}
		}

		public bool ShowConc
		{
			get
			{
				return (bool)GetValue(ShowConcProperty);
			}
			set
			{
				SetValue(ShowConcProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("ShowConc");
			}
		}

		public bool EnableDispenseBy
		{
			get
			{
				return (bool)GetValue(EnableDispenseByProperty);
			}
			set
			{
				SetValue(EnableDispenseByProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("EnableDispenseBy");
			}
		}

		public ObservableCollection<FluidClass> FluidClasses
		{
			get;
			set;
		}

		public ObservableCollection<FluidGroup> FluidGroups
		{
			get;
			set;
		}

		public ObservableCollection<CellDispenseStrategy> CellDispenseStrategies
		{
			get;
			set;
		}

		public UnitType UnitType
		{
			get
			{
				return (UnitType)GetValue(UnitTypeProperty);
			}
			set
			{
				SetValue(UnitTypeProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("UnitType");
			}
		}

		public bool? SmallMoleculeEdit
		{
			get
			{
				return (bool?)GetValue(SmallMoleculeEditProperty);
			}
			set
			{
				SetValue(SmallMoleculeEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("SmallMoleculeEdit");
			}
		}

		/// <summary>
		/// Collapses null to false for saving and for the high-concentration check.
		/// </summary>
		public bool SmallMoleculeEditAsBool
		{
			get
			{
				bool? smallMoleculeEdit = SmallMoleculeEdit;
				if (smallMoleculeEdit.HasValue)
				{
					return smallMoleculeEdit == true;
				}
				return false;
			}
		}

		public bool? IsJunkableEdit
		{
			get
			{
				return (bool?)GetValue(IsJunkableEditProperty);
			}
			set
			{
				SetValue(IsJunkableEditProperty, value);
				OnPropertyChanged("IsModified");
				OnPropertyChanged("IsJunkableEdit");
			}
		}

		public bool IsJunkableEditAsBool
		{
			get
			{
				bool? isJunkableEdit = IsJunkableEdit;
				if (isJunkableEdit.HasValue)
				{
					return isJunkableEdit == true;
				}
				return false;
			}
		}

		/// <summary>
		/// Takes the first added item without a count check, so it expects the combo to report a
		/// selection. It remembers the current class so that FluidClassCB_SelectionChanged can
		/// still compare against it when its event carries no removed item.
		/// </summary>
		private void FluidGroupCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			FluidGroup fluidGroup = (FluidGroup)e.AddedItems[0];
			PreviousFluidClassOnGroupChange = (FluidClass)FluidClassCB.SelectedValue;
			FilteredClassList.Clear();
			foreach (FluidClass @class in FluidClass.ClassList)
			{
				if (@class.Fluid_Group.GroupType == fluidGroup.GroupType)
				{
					FilteredClassList.Add(@class);
				}
			}
			FluidClasses = FilteredClassList;
			// The current class is kept when it already belongs to the new group; otherwise the
			// group's first class is chosen. Listed groups always own at least one class, so First
			// finds an item.
			if (FluidClassEdit == null || fluidGroup.GroupType != FluidClassEdit.Fluid_Group.GroupType)
			{
				FluidClassEdit = FilteredClassList.First();
			}
		}

		/// <summary>
		/// Carries the concentration across a change between cell and non-cell classes. The value
		/// is converted to the default stock unit; if it is zero or equals the other kind's
		/// default, it is replaced by this kind's default, then written back as an integer in the
		/// legacy unit. It also forces a unit of the right kind into the matching unit combo.
		/// </summary>
		private void FluidClassCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count == 0)
			{
				return;
			}
			FluidClass fluidClass = ((e.AddedItems.Count == 0) ? null : ((FluidClass)e.AddedItems[0]));
			// When the event has no removed item, the class remembered by
			// FluidGroupCB_SelectionChanged stands in as the previous class.
			FluidClass prev = ((e.RemovedItems.Count == 0) ? PreviousFluidClassOnGroupChange : ((FluidClass)e.RemovedItems[0]));
			PreviousFluidClassOnGroupChange = null;
			if (fluidClass.IsCells)
			{
				// Moving into cells from no class or from a non-cell class: for example, 0 or
				// exactly the default stock concentration becomes the default cell concentration,
				// and any other value is kept but truncated to an integer.
				if (prev == null || prev.IsNotCells)
				{
					double result;
					// A failed parse leaves result at 0, so it is treated like an empty field.
					double.TryParse(ConcEdit, out result);
					double concentration = Units.ToDefaultUnits(result, Units.DefaultAndLegacyStockConcentrationUnit);
					if (concentration == 0.0 || concentration == Globals.DefaultStockConcentration)
					{
						concentration = Globals.DefaultCellConcentration;
					}
					ConcEdit = ((int)(concentration * Units.DefaultAndLegacyStockConcentrationUnit.Multiplier)).ToString();
				}
				// Ensures a count unit is selected: the global default if it is a count unit,
				// otherwise the default cell unit.
				if (!(CellConcentrationUnitsCB.SelectedItem is Unit unit) || !unit.IsCount)
				{
					CellConcentrationUnitsCB.SelectedItem = (Globals.DefaultStockConcentrationUnit.IsCount ? Globals.DefaultStockConcentrationUnit : Units.DefaultCellStockConcentrationUnit);
				}
				// Counted cells are always dispensed by concentration, and the cell dispense
				// strategy controls are hidden.
				if (fluidClass.IsCountedCells)
				{
					ByVolEdit = false;
					CellDispenseStrategyTB.Visibility = Visibility.Hidden;
					FluidCellDispenseModeCB.Visibility = Visibility.Hidden;
				}
				else
				{
					// Other cell classes replace only an empty or zero concentration with the
					// default cell concentration.
					double result;
					double.TryParse(ConcEdit, out result);
					if (result == 0.0)
					{
						ConcEdit = ((int)(Globals.DefaultCellConcentration * Units.DefaultAndLegacyStockConcentrationUnit.Multiplier)).ToString();
					}
				}
			}
			else
			{
				// With no previous class, the concentration text is left as it is.
				if (prev != null)
				{
					if (prev.IsCells)
					{
						double result;
						double.TryParse(ConcEdit, out result);
						double concentration = Units.ToDefaultUnits(result, Units.DefaultAndLegacyStockConcentrationUnit);
						if (concentration == 0.0 || concentration == Globals.DefaultCellConcentration)
						{
							concentration = Globals.DefaultStockConcentration;
						}
						ConcEdit = ((int)(concentration * Units.DefaultAndLegacyStockConcentrationUnit.Multiplier)).ToString();
					}
					else
					{
						double result;
						double.TryParse(ConcEdit, out result);
						if (result == 0.0)
						{
							ConcEdit = ((int)(Globals.DefaultStockConcentration * Units.DefaultAndLegacyStockConcentrationUnit.Multiplier)).ToString();
						}
					}
				}
				// Non-cell classes need a non-count unit: the global default unless it is a count
				// unit, in which case the legacy stock unit.
				if (!(ConcentrationUnitsCB.SelectedItem is Unit unit) || unit.IsCount)
				{
					ConcentrationUnitsCB.SelectedItem = (Globals.DefaultStockConcentrationUnit.IsCount ? Units.DefaultAndLegacyStockConcentrationUnit : Globals.DefaultStockConcentrationUnit);
				}
				CellDispenseStrategyTB.Visibility = Visibility.Hidden;
				FluidCellDispenseModeCB.Visibility = Visibility.Hidden;
			}
			// Enable flags and validation limits are refreshed first, then UnitType, which
			// SmallMoleculeEnabled and UnitsOKForDilute depend on.
			AdjustForClassAndUpdateEnableFields();
			AdjustForUnitType();
		}

		private void FluidCellDispenseModeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A strategy with ID 1 marks the fluid junkable and any other clears it; a null
			// selection would throw here.
			IsJunkableEdit = (FluidCellDispenseModeCB.SelectedItem as CellDispenseStrategy).ID == 1;
		}

		/// <summary>
		/// A unit change can switch between molar, mass and other unit types, so the derived
		/// UnitType is recomputed.
		/// </summary>
		private void ConcentrationUnitsCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			AdjustForUnitType();
		}

		private void MaxVolumeUnitsCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			AdjustForUnitType();
		}

		private void CalcConcBtn_Click(object sender, RoutedEventArgs e)
		{
			Fluid editItem = EditItem;
			// Opens a modal concentration calculator seeded with the current text and unit; a
			// positive result replaces both, while zero or a negative result leaves the form
			// untouched.
			double result = CalcConcWindow.ShowBlocking(editItem, ConcEditTB.Text, ConcentrationUnitsCB.SelectedItem as Unit, out var unitOut, Globals.FluidPlateEditorWindow, ObscureGrid);
			if (result > 0.0)
			{
				ConcEdit = result.ToString();
				ConcentrationUnitsCB.SelectedItem = unitOut;
			}
		}

		private void DispenseBy_Click(object sender, RoutedEventArgs e)
		{
			// Toggling dispense-by changes whether a concentration is required, so the validation
			// rules are recomputed.
			UpdateConcValidation();
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			// Cancel reloads every buffer from the unchanged fluid, then raises a change for all
			// properties.
			InitializeForm();
			OnPropertyChanged();
		}

		private void ApplyBtn_Click(object sender, RoutedEventArgs e)
		{
			SaveFluid();
		}

		private void SetModified()
		{
		}

		private void ToggleButton_Click(object sender, RoutedEventArgs e)
		{
			SetModified();
		}

		private void CheckBox_Click(object sender, RoutedEventArgs e)
		{
			SetModified();
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			SetModified();
		}

		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SetModified();
		}

		private void ClearModified()
		{
		}

		/// <summary>
		/// Compares each edit buffer with the fluid and returns at the first difference. Text
		/// fields are compared with the trimmed fluid values, and a null nullable flag always
		/// counts as modified.
		/// </summary>
		public bool IsModified
		{
			get
			{
				if (EditItem == null)
				{
					return false;
				}
				if (NameEdit != Utils.NotNullTrimmed(EditItem.Name))
				{
					return true;
				}
				if (FluidClassEdit != FluidClass.GetClass(EditItem.ClassID))
				{
					return true;
				}
				bool? isJunkableEdit = IsJunkableEdit;
				bool isJunkable = EditItem.IsJunkable;
				if (!(isJunkableEdit.GetValueOrDefault() == isJunkable) || !isJunkableEdit.HasValue)
				{
					return true;
				}
				// Only compared while the concentration is shown, because
				// AdjustForClassAndUpdateEnableFields blanks it for by-volume-only classes. The
				// fluid value is converted back to its own unit and rounded to 13 digits, the same
				// string InitializeForm writes.
				if (ShowConc && ConcEdit != Utils.Round(Units.FromDefaultUnits(EditItem.StockConcentration, EditItem.StockConcentrationUnit), 13).ToString())
				{
					return true;
				}
				// The non-cell combo holds the fluid's unit for non-cell fluids and the legacy
				// stock unit for cell fluids, as InitializeForm sets it; the cell combo is the
				// reverse.
				if (ConcentrationUnitsCB.SelectedItem != ((!EditItem.IsCellClass) ? EditItem.StockConcentrationUnit : Units.DefaultAndLegacyStockConcentrationUnit))
				{
					return true;
				}
				if (CellConcentrationUnitsCB.SelectedItem != (EditItem.IsCellClass ? EditItem.StockConcentrationUnit : Units.DefaultCellStockConcentrationUnit))
				{
					return true;
				}
				bool? smallMoleculeEdit = SmallMoleculeEdit;
				bool smallMolecule = EditItem.SmallMolecule;
				if (!(smallMoleculeEdit.GetValueOrDefault() == smallMolecule) || !smallMoleculeEdit.HasValue)
				{
					return true;
				}
				if (ByVolEdit != EditItem.GetByVol())
				{
					return true;
				}
				if (SrcPlateEdit != Utils.NotNullTrimmed(EditItem.SourcePlate))
				{
					return true;
				}
				if (SrcWellEdit != Utils.NotNullTrimmed(EditItem.SourceWell))
				{
					return true;
				}
				if (ColorEdit != EditItem.Color)
				{
					return true;
				}
				if (NoDispenseEdit != EditItem.NoDispense)
				{
					return true;
				}
				return false;
			}
		}

		public bool NotModified => !IsModified;

		/// <summary>
		/// Checks the name, then the concentration, showing the first error over ObscureGrid and
		/// returning false. A concentration above the class limit only shows a message and still
		/// returns true. Reading this property pushes the text box value into ConcEdit and can show
		/// dialogs.
		/// </summary>
		public bool IsValid
		{
			get
			{
				FluidClass fluidClassEdit = FluidClassEdit;
				int classId = ((fluidClassEdit == null) ? (-1) : fluidClassEdit.ID);
				int fluidId = EditItem.ID;
				Errors errors = Fluid.CheckName(NameEdit, fluidId);
				if (errors != Errors.NO_ERROR)
				{
					Message.ShowErrorWithParameter(errors, NameEdit, ObscureGrid);
					return false;
				}
				double result = 0.0;
				if (!string.IsNullOrWhiteSpace(ConcEdit))
				{
					// Pushes the text box into ConcEdit so the validation rules run and the checks
					// below see the latest typed value.
					BindingExpression bindingExpression = ConcEditTB.GetBindingExpression(TextBox.TextProperty);
					bindingExpression.UpdateSource();
					if (Validation.GetHasError(ConcEditTB) || Utils.ParseDouble(ConcEdit, out result, out _, true, true, false))
					{
						result = -1.0;
					}
				}
				// Negative values fail; zero fails only when a concentration is required, or, in
				// the next check, when the fluid is a root fluid.
				if (result < 0.0 || (ConcentrationRequired && result == 0.0))
				{
					Message.ShowError(Errors.InvalidConc, ObscureGrid);
					return false;
				}
				if (result == 0.0 && IsRoot)
				{
					Message.ShowError(Errors.NoConcRoot, ObscureGrid);
					return false;
				}
				// The unit comes from the cell or non-cell combo according to the class, falling
				// back to the default count or molarity unit.
				Unit unit = (fluidClassEdit.IsCells ? (CellConcentrationUnitsCB.SelectedItem as Unit) : (ConcentrationUnitsCB.SelectedItem as Unit));
				if (unit == null)
				{
					unit = (fluidClassEdit.IsCells ? Globals.DefaultCountConcentrationUnit : Globals.DefaultMolarityConcentrationUnit);
				}
				result = Units.ToDefaultUnits(result, unit);
				if (Fluid.HighConcentration(result, unit, classId, SmallMoleculeEditAsBool))
				{
					Message.ShowErrorWithParameter(Errors.SourceConc, Fluid.HighConcentrationLimit(unit), ObscureGrid);
				}
				return true;
			}
		}

		/// <summary>
		/// Writes the buffers back only when IsModified and IsValid both pass. The concentration is
		/// converted to default units from the chosen unit and the text fields are trimmed. The
		/// change is made between an undo point and CloseProtocolUndo, and CloseUndo runs in the
		/// outer finally even when a step throws.
		/// </summary>
		private bool SaveFluid()
		{
			double result = 0.0;
			Unit unit = Globals.DefaultVolumeUnit;
			// Maximum volume stored in the default volume unit; counted-cell classes store zero
			// instead.
			double maxVolume = 1000.0;
			if (!IsModified)
			{
				return false;
			}
			if (!IsValid)
			{
				return false;
			}
			FluidClass fluidClassEdit = FluidClassEdit;
			int classId = fluidClassEdit?.ID ?? (-1);
			bool isJunkable = IsJunkableEditAsBool;
			Unit concUnit;
			if (fluidClassEdit.IsCells)
			{
				concUnit = CellConcentrationUnitsCB.SelectedItem as Unit;
				if (concUnit == null)
				{
					concUnit = Globals.DefaultCountConcentrationUnit;
				}
				if (fluidClassEdit.IsCountedCells)
				{
					maxVolume = 0.0;
				}
			}
			else
			{
				concUnit = ConcentrationUnitsCB.SelectedItem as Unit;
				if (concUnit == null)
				{
					concUnit = Globals.DefaultMolarityConcentrationUnit;
				}
			}
			BindingExpression bindingExpression = ConcEditTB.GetBindingExpression(TextBox.TextProperty);
			bindingExpression.UpdateSource();
			Utils.ParseDouble(ConcEdit, out result, out _, true, true, false);
			result = Units.ToDefaultUnits(result, concUnit);
			try
			{
				NameEdit = NameEdit.Trim();
				SrcPlateEdit = SrcPlateEdit.Trim();
				SrcWellEdit = SrcWellEdit.Trim();
				Fluid fluid = null;
				if (fluid_before == null)
				{
					fluid_before = EditItem.GetCopy();
				}
				Console.WriteLine(fluid_before);
				try
				{
					fluid = null;
					if (fluid_before == null)
					{
						fluid_before = EditItem.GetCopy();
					}
					fluid = EditItem;
					// A second, field-level comparison with the live fluid after trimming and
					// conversion; if nothing differs, no undo point is created.
					if (fluid.Name == NameEdit && fluid.ClassID == classId && fluid.StockConcentration == result && fluid.StockConcentrationUnit.ID == concUnit.ID && (classId < 0 || fluid.ClassID == classId) && fluid.SmallMolecule == SmallMoleculeEditAsBool && fluid.GetByVol() == ByVolEdit && Utils.NotNullTrimmed(fluid.SourcePlate) == SrcPlateEdit && Utils.NotNullTrimmed(fluid.SourceWell) == SrcWellEdit && fluid.Color == ColorEdit && fluid.NoDispense == NoDispenseEdit && fluid.IsJunkable == isJunkable)
					{
						return false;
					}
					// The undo point is taken before the first mutation below.
					UndoRedo.CreateFluidsAndWellsUndoPoint("S.Undo.FluidChange");
					fluid.SetClassID(classId);
					bool prevIsCountedCellClass = false;
					// When the snapshot has a positive MaxWellValue and the same fluid changed
					// between counted-cell and other classes, the user is warned and the fluid is
					// removed from every plate; the bulk change is ended in finally even if a
					// removal throws.
					if (fluid_before.MaxWellValue > 0.0 && fluid_before.IsCountedCellClass != fluid.IsCountedCellClass && fluid.ID == fluid_before.ID)
					{
						prevIsCountedCellClass = true;
						Message.Show("S.FluidEdit.FluidChangingCountedCell", Message.ButtonSet.Close, null, null, "Icon_Alert", null);
						try
						{
							Globals.CurrentProtocol.BeginFluidsBulkChange();
							foreach (Plate plate in Globals.CurrentProtocol.PlateList)
							{
								plate.RemoveFluid(fluid);
							}
						}
						finally
						{
							Globals.CurrentProtocol.EndFluidsBulkChange();
						}
					}
					// For derived fluids only the class, source plate and well, colour and
					// no-dispense flag are written.
					if (!fluid.IsDerivedFluid)
					{
						fluid.Name = NameEdit;
						fluid.IsJunkable = IsJunkableEditAsBool;
						fluid.SetConcentrationAndUnitAndByVol(result, concUnit, ByVolEdit, ObscureGrid, prevIsCountedCellClass);
						fluid.SetMaxVolumeAndUnit(maxVolume, unit);
						fluid.SmallMolecule = SmallMoleculeEditAsBool;
						fluid.Validate();
					}
					fluid.SourcePlate = SrcPlateEdit;
					fluid.SourceWell = SrcWellEdit;
					fluid.Color = ColorEdit;
					fluid.NoDispense = NoDispenseEdit;
					// Plates are told about a dispense-by switch, and wells are recalculated
					// whenever either version is a cell class or the class changed.
					if (fluid_before.GetByVol() != fluid.GetByVol())
					{
						Globals.CurrentProtocol.InformPlatesOfFluidByVolChange(fluid_before, fluid);
					}
					if (fluid.IsCellClass || fluid_before.IsCellClass || fluid.ClassID != fluid_before.ClassID)
					{
						Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges();
					}
				}
				finally
				{
					UndoRedo.CloseProtocolUndo();
				}
				// Runs after the protocol undo is closed; the log entry records the difference
				// from the snapshot together with both serialized fluids.
				Globals.SendGlobalEvent(GlobalEvents.FluidListChange, null);
				Event.LogGxP("PROTOCOL", "MODIFY", "FLUID", "Fluid was modified: " + fluid.Diff(fluid_before), Event.GxPTypeData("FLUID", fluid.ToDictionary()), Event.GxPTypeData("FLUID", fluid_before.ToDictionary()));
			}
			finally
			{
				// Raising IsModified lets bindings see that the fluid now matches the buffers.
				bool isModified = IsModified;
				OnPropertyChanged("IsModified");
				_ = IsModified;
				UndoRedo.CloseUndo();
			}
			return false;
		}

		/// <summary>
		/// Starts with everything enabled and shown, then narrows it. Counted and bulk cells cannot
		/// choose dispense-by and get a concentration tooltip. By-volume-only classes clear the
		/// concentration, force by-volume and hide the concentration. Derived fluids lock name,
		/// class, concentration and dispense-by. Validation is refreshed last because ByVolEdit may
		/// have changed.
		/// </summary>
		private void AdjustForClassAndUpdateEnableFields()
		{
			ShowConc = true;
			EnableNameAndClass = (EnableDispenseBy = (EnableConc = true));
			if (FluidClassEdit.IsCountedCells || FluidClassEdit.IsBulkCells)
			{
				EnableDispenseBy = false;
				ConcentrationTB.ToolTip = UILocalization.GetString("S.CellDispenseConcentration.Desc");
			}
			else
			{
				ConcentrationTB.ToolTip = null;
			}
			if (FluidClassEdit.ByVolOnly)
			{
				ConcEdit = "";
				ByVolEdit = true;
				EnableDispenseBy = (EnableConc = false);
				ShowConc = false;
			}
			if (IsDerived)
			{
				EnableNameAndClass = (EnableDispenseBy = (EnableConc = false));
			}
			UpdateConcValidation();
		}

		/// <summary>
		/// Cell classes always use count-by-volume; otherwise UnitType follows the selected
		/// concentration unit and stays unchanged when nothing is selected. The two computed
		/// properties are raised because they depend on UnitType and are not dependency properties.
		/// </summary>
		private void AdjustForUnitType()
		{
			if (FluidClassEdit.IsCells)
			{
				UnitType = UnitType.CountByVol;
				UpdateConcValidation();
			}
			else
			{
				Unit unit = ConcentrationUnitsCB.SelectedItem as Unit;
				if (unit != null)
				{
					UnitType = unit.Type;
				}
			}
			OnPropertyChanged("UnitsOKForDilute");
			OnPropertyChanged("SmallMoleculeEnabled");
		}

		/// <summary>
		/// Configures the rules on both concentration text boxes: when a concentration is required,
		/// empty text is rejected and the minimum is exclusive. For cells the maximum depends on
		/// the class and unit, and a larger integer is clamped; for example, 500000 with count per
		/// mL becomes 400000.
		/// </summary>
		private void UpdateConcValidation()
		{
			ConcEditRule.EmptyOK = (CellConcEditRule.EmptyOK = !ConcentrationRequired);
			ConcEditRule.ExclusiveMin = (CellConcEditRule.ExclusiveMin = ConcentrationRequired);
			BindingExpression bindingExpression = ConcEditTB.GetBindingExpression(TextBox.TextProperty);
			bindingExpression.UpdateSource();
			// The cell minimum is 100, except for bulk cells, which allow 0 up to 1000000.
			CellConcEditRule.Min = 100;
			if (FluidClassEdit.IsCells)
			{
				if (FluidClassEdit.IsBulkCells)
				{
					CellConcEditRule.Max = 1000000;
					CellConcEditRule.Min = 0;
				}
				else
				{
					// With no unit selected, the first selectable cell unit decides the limit;
					// count per µL and every unit other than count per mL get the per-µL maximum.
					Unit unit = ((CellConcentrationUnitsCB.SelectedItem == null) ? CellConcentrationUnits.First() : (CellConcentrationUnitsCB.SelectedItem as Unit));
					UnitID unitId = unit.ID;
					if (unitId != UnitID.count_µL)
					{
						if (unitId == UnitID.count_mL)
						{
							CellConcEditRule.Max = MAX_CELL_CONCENTRATION_ML;
						}
						else
						{
							CellConcEditRule.Max = MAX_CELL_CONCENTRATION_UL;
						}
					}
					else
					{
						CellConcEditRule.Max = MAX_CELL_CONCENTRATION_UL;
					}
				}
				// Text that is not a whole number is not clamped; the cell text box binding is
				// refreshed so its rule re-checks the value.
				if (int.TryParse(ConcEdit, out var result))
				{
					if (result > CellConcEditRule.Max)
					{
						result = CellConcEditRule.Max;
						ConcEdit = result.ToString();
					}
					BindingExpression bindingExpression2 = CellConcEditTB.GetBindingExpression(TextBox.TextProperty);
					bindingExpression2.UpdateSource();
				}
			}
		}

		/// <summary>
		/// Loads the edit buffers from EditItem and sets up the combos and visibility. The class
		/// combo selection is reset first, so selecting the class afterwards is reported as a
		/// change. If the fluid's class is unknown, the form stops after the name. In every case
		/// the finally block enables or disables all controls according to whether the fluid is
		/// supported.
		/// </summary>
		public void InitializeForm()
		{
			try
			{
				FluidNotSupportedTB.Visibility = Visibility.Hidden;
				if (EditItem == null)
				{
					return;
				}
				NameEdit = Utils.NotNullTrimmed(EditItem.Name);
				FluidClass @class = FluidClass.GetClass(EditItem.ClassID);
				FluidClassCB.SelectedIndex = -1;
				if (@class == null)
				{
					return;
				}
				FluidClassEdit = @class;
				FluidNotSupportedTB.Visibility = ((!@class.IsSupported) ? Visibility.Visible : Visibility.Collapsed);
				FluidGroupEdit = @class.Fluid_Group;
				CellDispenseStrategyTB.Visibility = Visibility.Hidden;
				FluidCellDispenseModeCB.Visibility = Visibility.Hidden;
				FluidCellDispenseModeCB.ItemsSource = CellDispenseStrategy.FluidStrategyList;
				FluidCellDispenseModeCB.Items.Refresh();
				CellDispenseStrategyTB.ToolTip = UILocalization.GetString("S.TipDesc.CellDispenseStrategy.Fluid.Edit");
				// Junkable fluids select the first strategy in the list, and all others the
				// second.
				FluidCellDispenseModeCB.SelectedIndex = (EditItem.IsJunkable ? 0 : 1);
				FluidCellDispenseModeCB.IsEnabled = true;
				// The concentration is shown in the fluid's own unit, rounded to 13 digits so that
				// IsModified compares the same string.
				ConcEdit = Utils.Round(Units.FromDefaultUnits(EditItem.StockConcentration, EditItem.StockConcentrationUnit), 13).ToString();
				ConcentrationUnitsCB.SelectedItem = (EditItem.IsCellClass ? Units.DefaultAndLegacyStockConcentrationUnit : EditItem.StockConcentrationUnit);
				CellConcentrationUnitsCB.SelectedItem = (EditItem.IsCellClass ? EditItem.StockConcentrationUnit : Units.DefaultCellStockConcentrationUnit);
				SmallMoleculeEdit = EditItem.SmallMolecule;
				ByVolEdit = EditItem.GetByVol();
				SrcPlateEdit = Utils.NotNullTrimmed(EditItem.SourcePlate);
				SrcWellEdit = Utils.NotNullTrimmed(EditItem.SourceWell);
				ColorEdit = EditItem.Color;
				NoDispenseEdit = EditItem.NoDispense;
				// A zero stock concentration is shown as an empty field.
				if (EditItem.StockConcentration == 0.0)
				{
					ConcEdit = "";
				}
				IsRoot = EditItem.IsRootFluid;
				IsDerived = EditItem.IsDerivedFluid;
				// IsRoot and IsDerived must be set before this call, because it reads IsDerived to
				// lock fields.
				AdjustForClassAndUpdateEnableFields();
				AdjustForUnitType();
				OnPropertyChanged("NotDerived");
				EditGrid.Visibility = Visibility.Visible;
			}
			finally
			{
				ClearModified();
				if (EditItem != null)
				{
					Utils.EnableDisableAllComponents(this, EditItem.IsSupported);
				}
			}
		}
	}
}
