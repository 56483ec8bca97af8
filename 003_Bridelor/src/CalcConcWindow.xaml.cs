/*
 * Dialog that converts a concentration between a molarity unit and a mass-concentration unit using
 * a molecular weight. Recalc runs on every text or combo change. It keeps the target unit list
 * limited to units of a different type, parses the known concentration and the MW, and shows the
 * result with OK enabled only when the result is positive. ShowBlocking obscures the given element
 * while the modal window is open and returns the rounded result with its unit, or 0.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
	public partial class CalcConcWindow : DraggableWindow
	{
		public CalcConcWindow(Fluid Fluid, string InitalConcEdit, Unit InitialUnit)
		{
			InitializeComponent();

			LayoutRoot.DataContext = this;
			FluidG.Fluid = Fluid;
			InitialConcEdit = InitalConcEdit;
			this.InitialUnit = InitialUnit;

			MolarityCalcUnit = Units.FindConcentrationUnitByStringID("mM");
			MassCalcUnit = Units.FindConcentrationUnitByStringID("mg_mL");
			ConcentrationUnits = Units.SelectableStockConcentrationUnits;
			ValidCalcConcUnits = new ObservableCollection<Unit>();
		}

		public ObservableCollection<Unit> ConcentrationUnits { get; set; }

		public ObservableCollection<Unit> ValidCalcConcUnits { get; set; }

		public static readonly DependencyProperty KnownConcEditProperty = DependencyProperty.Register(
			"KnownConcEdit", typeof(string), typeof(CalcConcWindow));
		public string KnownConcEdit
		{
			get { return (string)GetValue(KnownConcEditProperty); }
			set
			{
				SetValue(KnownConcEditProperty, value);
			}
		}

		public static readonly DependencyProperty MWEditProperty = DependencyProperty.Register(
			"MWEdit", typeof(string), typeof(CalcConcWindow));
		public string MWEdit
		{
			get { return (string)GetValue(MWEditProperty); }
			set
			{
				SetValue(MWEditProperty, value);
			}
		}

		/// <summary>
		/// Refers to the open dialog only while ShowBlocking runs; the finally block clears it.
		/// </summary>
		static private CalcConcWindow Singleton = null;
		string InitialConcEdit;
		Unit InitialUnit;
		double NewConc = 0;
		Unit CalcUnit;
		Unit MolarityCalcUnit;
		Unit MassCalcUnit;

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CenterRelative(this);
		}

		/// <summary>
		/// The initial text and unit are applied only after rendering. A unit change raised from
		/// the known-units combo makes Recalc rebuild the target unit list.
		/// </summary>
		private void Window_ContentRendered(object sender, System.EventArgs e)
		{
			// Just to be sure...
			Utils.CenterRelative(this);

			KnownConcEdit = InitialConcEdit;
			KnownConcUnitsCB.SelectedItem = InitialUnit;
		}

		private void TB_TextChanged(object sender, TextChangedEventArgs e)
		{ Recalc(); }

		private void CB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{ Recalc(e.Source == KnownConcUnitsCB); }

		private void Recalc(bool CheckCalcUnits = false)
		{
			NewConc = 0;
			bool Parsed;

			Unit KnownConcUnit = KnownConcUnitsCB.SelectedItem as Unit;

			if (KnownConcUnit == null) { return; }

			// The target list is rebuilt when it is empty or when it holds units of the known
			// unit's own type. Switching the known unit from a molarity unit to a mass unit
			// therefore refills the list with units of other types, and its first entry is
			// selected.
			if (CheckCalcUnits)
			{
				if (ValidCalcConcUnits.Count < 1 || ValidCalcConcUnits[0].Type == KnownConcUnit.Type)
				{
					ValidCalcConcUnits.Clear();

					foreach (Unit U in ConcentrationUnits)
					{
						if (U.Type != KnownConcUnit.Type)
						{ ValidCalcConcUnits.Add(U); }
					}

					CalcConcUnitsCB.SelectedIndex = 0;
				}
			}
			
			CalcUnit = CalcConcUnitsCB.SelectedItem as Unit;

			if (CalcUnit == null) { return; }

			// Pushes the text box contents into the bound property now, so KnownConcEdit matches
			// what was just typed even if the binding would update later.
			KnownConcEditTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();

			double NonValKnownConc;
			Utils.ParseDouble(KnownConcEdit, out NonValKnownConc, out Parsed);

			if (Parsed)
			{
				MWEditTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();

				double MW;
				Utils.ParseDouble(MWEdit, out MW, out Parsed);

				if (Parsed)
				{
					// Rescales the known value to the mg_mL unit by the ratio of multipliers,
					// divides by MW, then rescales from the mM unit to the target. With both units
					// at those references, 5 and an MW of 250 give 0.02.
					if (CalcUnit.Type == UnitType.Molarity)
					{
						NewConc = NonValKnownConc * MassCalcUnit.Multiplier / KnownConcUnit.Multiplier / MW;
						NewConc *= CalcUnit.Multiplier / MolarityCalcUnit.Multiplier;	
					}

					else if (CalcUnit.Type == UnitType.Mass)
					{
						// The reverse path multiplies by MW instead: 2 in the mM unit with an MW
						// of 250 gives 500 in the mg_mL unit.
						NewConc = NonValKnownConc * MolarityCalcUnit.Multiplier / KnownConcUnit.Multiplier * MW;
						NewConc *= CalcUnit.Multiplier / MassCalcUnit.Multiplier;
					}
				}
			}

			// Zero covers every early failure above as well as non-positive input, so each of
			// those clears the result and disables OK.
			if (NewConc > 0)
			{
				CalcConcTB.Text = Utils.ConcOrCountFormat(NewConc, FluidG.Fluid, false);

				OKBtn.IsEnabled = true;
				return;
			}

			CalcConcTB.Text = "";
			OKBtn.IsEnabled = false;
		}

		private void OKBtn_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// ConcUnit defaults to the current molarity unit and stays at that value on cancel or on
		/// an exception, which is swallowed; both of those cases return 0.
		/// </summary>
		static public double ShowBlocking(Fluid Fluid, string InitialConcEdit, Unit InitialUnit, out Unit ConcUnit, 
			Window Parent, FrameworkElement ObscureFE)
		{
			int TopObscureIndex = Obscure.Begin(null, ObscureFE);

			ConcUnit = Units.CurrentConcentrationOrCountUnit(UnitType.Molarity);

			try
			{
				Singleton = new CalcConcWindow(Fluid, InitialConcEdit, InitialUnit);

				Singleton.Owner = Parent;

				if (Singleton.ShowDialog() == true)
				{
					ConcUnit = Singleton.CalcUnit;
					return Utils.Round(Singleton.NewConc);
				}
			}
			catch
			{}
			finally
			{
				Singleton = null;

				Obscure.End(TopObscureIndex);
			}

			return 0;
		}
	}
}
