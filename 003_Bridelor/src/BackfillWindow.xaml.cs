/*
 * Modal dialog for choosing a backfill: per fluid class (fixed volume, percent of assay volume, or
 * maximum) or across all classes (fixed total volume or maximum). ShowBlocking seeds the window
 * from the caller's type and value, picks the starting page and class, shows it, and copies the
 * result back through its ref parameters. Page toggles and radio buttons go through FixType, which
 * derives Type from the controls on the current page. Every input change runs ParseAndErrorCheck,
 * which parses the text boxes into the numeric fields and enables OK only when the current choice
 * is valid.
 */
using log4net;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Bridelor
{
	public partial class BackfillWindow : Window
	{
		static private ILog logger = LogManager.GetLogger("Debug");

		public BackfillWindow()
		{
			this.InitializeComponent();
			Initializing = false;

			this.LayoutRoot.DataContext = this;
			VolumeEdit = "";
			PctAssayEdit = "";

			ParseAndErrorCheck();
		}

		public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
			"Page", typeof(int), typeof(BackfillWindow), new PropertyMetadata(0));
		/// <summary>
		/// Page 0 is the class page and page 1 the total page. The setter ignores a repeated value,
		/// so re-selecting the current page does not re-derive Type. A real change derives Type
		/// from that page's radio buttons and revalidates.
		/// </summary>
		public int Page
		{
			get { return (int)GetValue(PageProperty); }
			set
			{
				if (value == Page) { return; }

				SetValue(PageProperty, value);
				FixType();
				ParseAndErrorCheck();
			}
		}
		
		public const int ClassBackfillPage = 0;
		public const int TotalBackfillPage = 1;

		/// <summary>
		/// Text of the per-class volume box in the current volume unit, parsed into Volume in
		/// default units.
		/// </summary>
		public string VolumeEdit { get; set; }

		public string PctAssayEdit { get; set; }

		public string AllVolumeEdit { get; set; }

		public static readonly DependencyProperty EnabledOKProperty = DependencyProperty.Register(
			"EnabledOK", typeof(bool), typeof(BackfillWindow));
		public bool EnabledOK
		{
			get { return (bool)GetValue(EnabledOKProperty); }
			set
			{
				SetValue(EnabledOKProperty, value);
			}
		}

		


		public string VolumeUnitString
		{
			get => Units.CurrentVolumeUnit.Name;
		}

		/// <summary>
		/// Starts true so that handlers fired while InitializeComponent builds the controls return
		/// early; the constructor clears it afterwards.
		/// </summary>
		private bool Initializing = true;

		/// <summary>
		/// In wizard mode Cancel is not the dialog's cancel button, and pressing it reports a Type
		/// of Unknown with a true result.
		/// </summary>
		public bool IsWizard;

		public BackfillTypes Type;
		public double Volume;
		public double PctAssay;
		public double AllVolume;

		/// <summary>
		/// Returns false without showing anything when Classes is empty, leaving all ref arguments
		/// untouched. Value is in default volume units for the volume types and a fraction for the
		/// percent type, so 0.25 is shown as "25". On success Type and ClassID are overwritten;
		/// Value keeps its incoming value for the maximum types and for Unknown.
		/// </summary>
		static public bool ShowBlocking(Window ParentWindow, List<FluidClass> Classes, ref BackfillTypes Type, ref double Value,
			ref int ClassID, bool WizardCall = false)
		{
			BackfillWindow W = new BackfillWindow();
			W.IsWizard = WizardCall;
			W.Type = Type;

			switch (W.Type)
			{
				case BackfillTypes.ToVolume:
				if (Value > 0)
				{ W.VolumeEdit = Units.FromDefaultUnits(Value, Units.CurrentVolumeUnit).ToString(); }

				W.ToVolumeRB.IsChecked = true;
				break;

				case BackfillTypes.ToAssayVolumePct:

				if (Value > 0)
				{ W.PctAssayEdit = (Value * 100).ToString(); }

				W.ToPctAssayRB.IsChecked = true;
				break;

				case BackfillTypes.ToTotalVolume:

				if (Value > 0)
				{ W.AllVolumeEdit = Units.FromDefaultUnits(Value, Units.CurrentVolumeUnit).ToString(); }

				W.AllToVolumeRB.IsChecked = true;

				// Moving to page 1 runs FixType, which re-derives Type from the radio buttons:
				// AllToVolumeRB is checked here, so the result is ToTotalVolume.
				W.SetPage(1);
				break;

				case BackfillTypes.ToMaxTotalVolume:

				// FixType yields ToMaxTotalVolume here unless AllToVolumeRB is already checked.
				W.SetPage(1);
				break;
			}

			if (W.IsWizard)
			{
				W.CancelBtn.IsCancel = false;
			}
			else
			{
				W.Title = UILocalization.GetString("S.Backfill.SelectionTitle");
			}

			ObservableCollection<FluidClass> OC = new ObservableCollection<FluidClass>(Classes);

			if (OC.Count < 1)
			{ return false; }

			W.FluidClassesCB.ItemsSource = OC;
			W.FluidClassesCB.SelectedIndex = 0;
			
			// Falls back to the first class's ID when ClassID is not in Classes, and reuses that
			// ID to preselect the matching entry in the all-classes list.
			int OldClassID = OC[0].ID;

			foreach (FluidClass FC in OC)
			{
				if (FC.ID == ClassID)
				{
					W.FluidClassesCB.SelectedItem = FC;
					OldClassID = ClassID;
				}
			}

			// The total page lists its own set of classes, so the ID may not match, which leaves
			// the first entry selected.
			OC = new ObservableCollection<FluidClass>(FluidClass.GetAllClassesForBackfill());
			W.AllFluidClassesCB.ItemsSource = OC;
			W.AllFluidClassesCB.SelectedIndex = 0;
			W.AllFluidClassesCB.SelectedIndex = 0;

			foreach (FluidClass FC in OC)
			{
				if (FC.ID == OldClassID)
				{
					W.AllFluidClassesCB.SelectedItem = FC;
				}
			}

			W.ParseAndErrorCheck();

			if (Utils.ShowBlockingHelper(W) != true)
			{ return false; }

			// A wizard Cancel also reaches this point with Type set to Unknown, so the caller sees
			// true and has to test Type.
			Type = W.Type;

			switch (Type)
			{
				case BackfillTypes.ToVolume:
				Value = W.Volume;
				break;

				case BackfillTypes.ToAssayVolumePct:

				Value = W.PctAssay;
				break;


				case BackfillTypes.ToTotalVolume:

				Value = W.AllVolume;
				break;
			}

			// The class is read from the combo box of whichever page was showing when the dialog
			// closed.
			ClassID = W.Page == TotalBackfillPage ? ((FluidClass)W.AllFluidClassesCB.SelectedItem).ID : ((FluidClass)W.FluidClassesCB.SelectedItem).ID;

			return true;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CenterRelative(this, 40);
		}

		private void Window_ContentRendered(object sender, System.EventArgs e)
		{
			// Just to be sure...
			Utils.CenterRelative(this, 40);
		}

		private void Tab_Checked(object sender, RoutedEventArgs e)
		{
			if (this.ClassBtn.IsChecked.Value)
			{ SetPage(ClassBackfillPage); }
			else if (this.TotalBtn.IsChecked.Value)
			{ SetPage(TotalBackfillPage); }
		}

		private void TypeChanged(object sender, RoutedEventArgs e)
		{
			if (Initializing)
			{ return; }

			FixType();
			ParseAndErrorCheck();
		}

		private void GenericTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{ ParseAndErrorCheck(); }
	
		private void OKBtn_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			if (IsWizard)
			{
				/// Needed so that we know direct user cancel from a backfill
				/// failure setting the IsCancel property of the OK button
				/// on a failure

				Type = BackfillTypes.Unknown;
				DialogResult = true;
			}
			else
			{
				DialogResult = false;
			}

			Close();
		}

		/// <summary>
		/// Checks the matching toggle before assigning Page, so the toggles follow page changes
		/// made from code, such as those made in ShowBlocking.
		/// </summary>
		private void SetPage(int NewPage)
		{
			if (NewPage == TotalBackfillPage) { TotalBtn.IsChecked = true; }
			else { ClassBtn.IsChecked = true; }

			Page = NewPage;
		}

		/// <summary>
		/// Maps the checked radio button on the current page to a BackfillTypes value; when no
		/// value-based option is checked, the maximum type for that page is used.
		/// </summary>
		private void FixType()
		{
			switch (Page)
			{
				case ClassBackfillPage:

				if (ToPctAssayRB.IsChecked == true) { Type = BackfillTypes.ToAssayVolumePct; }
				
				else if (ToVolumeRB.IsChecked == true) { Type = BackfillTypes.ToVolume; }
				
				else { Type = BackfillTypes.ToMaxVolume; }
				break;

				case TotalBackfillPage:

				if (AllToVolumeRB.IsChecked == true) { Type = BackfillTypes.ToTotalVolume; }

				else { Type = BackfillTypes.ToMaxTotalVolume; }
				break;
			}

			ParseAndErrorCheck();
		}

		private void ParseAndErrorCheck()
		{
			if (Initializing)
			{ return; }

			bool Parsed;
			string ErrorString = null;

			// Cleared first, so any path that finds no valid input leaves OK disabled.
			EnabledOK = false;

			switch (Page)
			{
				case ClassBackfillPage:
				switch (Type)
				{
					case BackfillTypes.ToMaxVolume:
					EnabledOK = true;
					break;

					case BackfillTypes.ToVolume:
					EnabledOK = ParseAndCheckVolume(VolumeEdit, out Volume, out ErrorString);
					break;

					case BackfillTypes.ToAssayVolumePct:
					if (Utils.ParseDouble(PctAssayEdit, out PctAssay, out Parsed))
					{ ErrorString = UILocalization.GetString("BackfillError.InvalidPct"); }

					// Turns the typed percentage into a fraction. "25" becomes 0.25 and is
					// accepted, while "100" becomes 1 and "0" becomes 0, and the open range below
					// rejects both.
					PctAssay /= 100;

					if (Parsed)
					{
						if (PctAssay <= 0 || PctAssay >= 1)
						{ ErrorString = UILocalization.GetString("BackfillError.InvalidPct"); }
						else
						{ EnabledOK = true; }
					}
					
					break;
				}
				break;

				case TotalBackfillPage:
				switch (Type)
				{
					case BackfillTypes.ToMaxTotalVolume:
					EnabledOK = true;
					break;

					case BackfillTypes.ToTotalVolume:
					EnabledOK = ParseAndCheckVolume(AllVolumeEdit, out AllVolume, out ErrorString);
					break;
				}
				break;
			}

			// Only the last error found is shown; when there is no error the message collapses.
			if (ErrorString != null)
			{
				this.ErrorText.Text = ErrorString;
				this.ErrorText.Visibility = Visibility.Visible;
			}
			else
			{
				this.ErrorText.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Converts the parsed text from the current volume unit to default units and accepts it
		/// only when it parsed and is strictly above 1 default unit. The message shows that minimum
		/// through VolFormat.
		/// </summary>
		private bool ParseAndCheckVolume(string VolumeStringIn, out double VolumeOut, out string ErrorStringOut)
		{
			ErrorStringOut = null;

			bool Parsed;

			if (Utils.ParseDouble(VolumeStringIn, out VolumeOut, out Parsed))
			{ ErrorStringOut = UILocalization.GetString("BackfillError.InvalidVolume"); }
			
			VolumeOut = Units.ToDefaultUnits(VolumeOut, Units.CurrentVolumeUnit);

			if (Parsed && VolumeOut <= 1)
			{ ErrorStringOut = UILocalization.GetStringWithParameter("BackfillError.InvalidVolumeMin",
				Utils.VolFormat(1, true, false, true)); }

			return Parsed && ErrorStringOut == null;
		}
	}
}
