/*
 * Lets the user give each non-derived protocol fluid a PCR role (master mix, primer, sample or
 * none) through three check lists, and on a second page lets primers take a reporter and quencher
 * and samples a biogroup. FluidsCheck keeps the three lists apart by hiding in each list the
 * fluids selected in the other two. RebuildQuantComboLists mirrors the selected primers and
 * samples into rows of PrimerSP and SamplesSP, and InitializeQuantInfo fills those rows from the
 * protocol's stored metadata. OKBtn_Click takes an undo point, writes roles and quant values back
 * to the protocol's PCR metadata, and then refreshes well warnings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using log4net;

namespace Bridelor
{
	public partial class PCRFluidsWindow : Window
	{
		private static ILog logger = LogManager.GetLogger("Debug");

		/// <summary>
		/// The setter returns early when the value is unchanged; the default of 0 means the window
		/// opens on FluidsPage.
		/// </summary>
		public int Page { get { return (int)GetValue(PageProperty); } set { if (value == Page) return; SetValue(PageProperty, value); } }
		public static readonly DependencyProperty PageProperty = DependencyProperty.Register("Page", typeof(int), typeof(PCRFluidsWindow), new PropertyMetadata(0));
		public const int FluidsPage = 0;
		public const int QuantPage = 1;

		public string VolumeEdit { get; set; }
		public string PctAssayEdit { get; set; }
		public string AllVolumeEdit { get; set; }

		public bool EnabledOK { get { return (bool)GetValue(EnabledOKProperty); } set { SetValue(EnabledOKProperty, value); } }
		public static readonly DependencyProperty EnabledOKProperty = DependencyProperty.Register("EnabledOK", typeof(bool), typeof(PCRFluidsWindow));

		private PCRFluidsInfo FluidsInfo;
		/// <summary>
		/// Set while FluidsCheck runs, so a nested call made during the update returns at once
		/// instead of recursing.
		/// </summary>
		private bool fluidscheck_busy = false;

		/// <summary>
		/// Each list starts with a (-1, "") entry for no choice, which GetReporterAndQuencher maps
		/// to Undefined.
		/// </summary>
		private ObservableCollection<ValueAndString> ReportersList = new ObservableCollection<ValueAndString>();
		private ObservableCollection<ValueAndString> QuenchersList = new ObservableCollection<ValueAndString>();

		public PCRFluidsWindow()
		{
			InitializeComponent();
			LayoutRoot.DataContext = this;

			CheckMMList.SetListBackground(Globals.AccentBrushPoint05);
			CheckPrimerList.SetListBackground(Globals.AccentBrushPoint05);
			CheckSampleList.SetListBackground(Globals.AccentBrushPoint05);

			FluidsInfo = new PCRFluidsInfo(CheckMMList, CheckPrimerList, CheckSampleList, null, null, null, null, null, null);
			FluidsInfo.InitializeForProcotolPCR();

			ReportersList.Add(new ValueAndString(-1, ""));
			foreach (ValueAndString vs in Quant.Reporters)
			{
				ReportersList.Add(vs);
			}

			QuenchersList.Add(new ValueAndString(-1, ""));
			foreach (ValueAndString vs in Quant.Quenchers)
			{
				QuenchersList.Add(vs);
			}

			// The rows have to exist before InitializeQuantInfo runs, because it only walks the
			// children of PrimerSP and SamplesSP.
			RebuildQuantComboLists();
			InitializeQuantInfo();

			if (PCR.SupportQuant == false) // don't break existing plugins that just launch Fluids
			{
				BarTabsCC.Visibility = Visibility.Collapsed;
				Page = FluidsPage;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CenterRelative(this, 0);
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Utils.CenterRelative(this, 0);
			// The minimum is reset to the current size on each change, so the window can grow but
			// can never shrink below the largest size it has reached.
			MinWidth = ActualWidth;
			MinHeight = ActualHeight;
		}

		private void Tab_Checked(object sender, RoutedEventArgs e)
		{
			if (FluidsBtn.IsChecked.Value)
				SetPage(FluidsPage);
			else if (QuantBtn.IsChecked.Value)
				SetPage(QuantPage);
		}

		private void FluidsList_SelectChanged(object sender, CheckFluidList.SelectChangedEventArgs e)
		{
			FluidsCheck();
		}

		private void FluidsCheck()
		{
			if (fluidscheck_busy)
				return;

			try
			{
				fluidscheck_busy = true;

				// update the fluids-ok conditions
				FluidsInfo.CheckAndUpdateVisuals();

				// exclude selected fluids from the other checkboxes (so can't include the same fluid in multiple check lists)
				List<Fluid> IgnoreInMMList = new List<Fluid>();
				List<Fluid> IgnoreInPrimerList = new List<Fluid>();
				List<Fluid> IgnoreInSampleList = new List<Fluid>();
				// For example, a fluid checked in the MM list goes into the ignore lists of the
				// primer and sample lists, so neither of them can select it too.
				foreach (Fluid f in CheckMMList.GetSelectedFluids())
				{
					IgnoreInPrimerList.Add(f);
					IgnoreInSampleList.Add(f);
				}
				foreach (Fluid f in CheckPrimerList.GetSelectedFluids())
				{
					IgnoreInMMList.Add(f);
					IgnoreInSampleList.Add(f);
				}
				foreach (Fluid f in CheckSampleList.GetSelectedFluids())
				{
					IgnoreInMMList.Add(f);
					IgnoreInPrimerList.Add(f);
				}
				CheckMMList.IgnoreFluids(IgnoreInMMList, true);
				CheckPrimerList.IgnoreFluids(IgnoreInPrimerList, true);
				CheckSampleList.IgnoreFluids(IgnoreInSampleList, true);

				// need to redo updating the fluids-ok conditions, because ignoring fluids in a list may change the count of fluids in that list for the condition
				FluidsInfo.CheckAndUpdateVisuals();
			}
			finally
			{
				fluidscheck_busy = false;
			}
		}

		private void OKBtn_Click(object sender, RoutedEventArgs e)
		{
			// The undo point is taken before any metadata below is changed.
			UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.PCRFluids");

			List<Fluid> MMList = CheckMMList.GetSelectedFluids();
			List<Fluid> PrimerList = CheckPrimerList.GetSelectedFluids();
			List<Fluid> SampleList = CheckSampleList.GetSelectedFluids();

			foreach (Fluid f in Globals.CurrentProtocol.Fluids)
			{
				// Derived fluids are skipped, so their metadata is left as it was.
				if (f.IsDerivedFluid == false)
				{
					MetaPCRFluid mpf = Globals.CurrentProtocol.GetPCRFluidMetaData(f);
					// The checks run in the order MM, primer, sample; a fluid in none of the lists
					// is reset to Undefined, which clears any role it had before.
					if (MMList.Contains(f))
						mpf.Actor = PCRActors.MM;
					else if (PrimerList.Contains(f))
					{
						mpf.Actor = PCRActors.Primer;
						(mpf.Reporter, mpf.Quencher) = GetReporterAndQuencher(f);
					}
					else if (SampleList.Contains(f))
					{
						mpf.Actor = PCRActors.Sample;
						mpf.Biogroup = GetBiogroup(f);
					}
					else
						mpf.Actor = PCRActors.Undefined;
				}
			}

			PCR.UpdateWellWarnings(null, null, false);

			DialogResult = true;
			Close();
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void SetPage(int NewPage)
		{
			// Rows are rebuilt on entering the Quant page, so they match the current primer and
			// sample selections.
			if (NewPage == QuantPage)
			{
				QuantBtn.IsChecked = true;
				RebuildQuantComboLists();
			}
			else
			{
				FluidsBtn.IsChecked = true;
			}
			Page = NewPage;
		}

		// if fluids or their order change, the fluids lists should rebuild (to support updating the (hidden) pane layouts appropriately)
		private void RebuildQuantComboLists()
		{
			#region Primers // sort of like Column in DF: RebuildColumns()
			List<Fluid> primerslist = CheckPrimerList.GetSelectedFluids();
			UIElementCollection primeruicoll = PrimerSP.Children;

			// This pass runs backwards so that RemoveAt does not shift indices that have not been
			// visited yet.
			for (int i = primeruicoll.Count - 1; i >= 0; i--)
			{
				FluidCombos fc = primeruicoll[i] as FluidCombos;
				if (primerslist.Contains(fc.Fluid) == false)
				{
					primeruicoll.RemoveAt(i);
				}
			}
			// A row already at index i for the same fluid is kept, and otherwise a new row is
			// inserted there. For example, rows [A,C] with selection [A,B,C]: A is kept, B is
			// inserted at 1, and C then matches at 2.
			for (int i = 0; i < primerslist.Count; i++)
			{
				if (i < primeruicoll.Count && primerslist[i] == ((FluidCombos)primeruicoll[i]).Fluid)
					continue;
				FluidCombos fc = new FluidCombos(primerslist[i], ReportersList, QuenchersList);
				if (i < primeruicoll.Count)
					primeruicoll.Insert(i, fc);
				else
					primeruicoll.Add(fc);
			}
			for (int i = 0; i < primeruicoll.Count; i++)
			{
				FluidCombos fc = primeruicoll[i] as FluidCombos;
				fc.Margin = new Thickness(0, i == 0 ? 0 : 4, 0, 0); // 4 is half the margin on primer fluids
			}
			#endregion

			#region Samples // sort of like Column in DF: RebuildColumns()
			List<Fluid> sampleslist = CheckSampleList.GetSelectedFluids();
			UIElementCollection sampleuicoll = SamplesSP.Children;

			for (int i = sampleuicoll.Count - 1; i >= 0; i--)
			{
				FluidAndTextBox fc = sampleuicoll[i] as FluidAndTextBox;
				if (sampleslist.Contains(fc.Fluid) == false)
				{
					sampleuicoll.RemoveAt(i);
				}
			}
			for (int i = 0; i < sampleslist.Count; i++)
			{
				if (i < sampleuicoll.Count && sampleslist[i] == ((FluidAndTextBox)sampleuicoll[i]).Fluid)
					continue;
				// A new sample row starts with empty text and a width argument of 120;
				// InitializeQuantInfo or the user fills it later.
				FluidAndTextBox fc = new FluidAndTextBox(sampleslist[i], "", 120);
				if (i < sampleuicoll.Count)
					sampleuicoll.Insert(i, fc);
				else
					sampleuicoll.Add(fc);
			}
			for (int i = 0; i < sampleuicoll.Count; i++)
			{
				FluidAndTextBox fc = sampleuicoll[i] as FluidAndTextBox;
				fc.Margin = new Thickness(0, i == 0 ? 0 : 4, 0, 0); // 4 is half the margin on primer fluids
			}
			#endregion
		}

		// copy from protocol to UI (no change to the protocol), after the quant-fluid rows are built
		private void InitializeQuantInfo()
		{
			// Every child is cast without a null check, so PrimerSP must hold only FluidCombos and
			// SamplesSP only FluidAndTextBox.
			UIElementCollection uics = PrimerSP.Children;
			foreach (UIElement uic in uics)
			{
				FluidCombos fc = uic as FluidCombos;

				MetaPCRFluid mpf = Globals.CurrentProtocol.GetExistingPCRFluidMetaData(fc.Fluid);

				fc.Selected1 = Quant.ReporterValueAndString(mpf.Reporter);

				fc.Selected2 = Quant.QuencherValueAndString(mpf.Quencher);
			}

			uics = SamplesSP.Children;
			foreach (UIElement uic in uics)
			{
				FluidAndTextBox fc = uic as FluidAndTextBox;
				MetaPCRFluid mpf = Globals.CurrentProtocol.GetExistingPCRFluidMetaData(fc.Fluid);
				fc.TextEdit = mpf.Biogroup;
			}
		}

		(PCRReporters, PCRQuenchers) GetReporterAndQuencher(Fluid f)
		{
			UIElementCollection uics = PrimerSP.Children;
			foreach (UIElement uic in uics)
			{
				FluidCombos fc = uic as FluidCombos;
				if (fc.Fluid == f)
				{
					int i1 = fc.ComboValue1;
					int i2 = fc.ComboValue2;
					// A negative value (the blank entry) becomes Undefined. Any other value is
					// cast straight to the enum, so combo values must equal the enum's integer
					// values.
					PCRReporters r = (PCRReporters)(i1 < 0 ? (int)PCRReporters.Undefined : i1);
					PCRQuenchers q = (PCRQuenchers)(i2 < 0 ? (int)PCRQuenchers.Undefined : i2);
					return (r, q);
				}
			}
			// A fluid with no matching row gets Undefined for both reporter and quencher.
			return (PCRReporters.Undefined, PCRQuenchers.Undefined);
		}

		string GetBiogroup(Fluid f)
        {
			UIElementCollection uics = SamplesSP.Children;
			foreach (UIElement uic in uics)
			{
				FluidAndTextBox fc = uic as FluidAndTextBox;
				if (fc.Fluid == f)
				{
					// Empty or whitespace-only text is stored as null, and other text is trimmed;
					// for example "  B1 " becomes "B1".
					return string.IsNullOrWhiteSpace(fc.TextEdit) ? null : fc.TextEdit.Trim();
				}
			}
			return null;
		}

		/// <summary>
		/// The dialog result is ignored here, because all changes are applied inside OKBtn_Click.
		/// </summary>
		public static void ShowBlocking()
		{
			PCRFluidsWindow a = new PCRFluidsWindow();
			Utils.ShowBlockingHelper(a);
		}

	}
}
