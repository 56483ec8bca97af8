using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using log4net;

namespace Bridelor
{
	public partial class PasteValuesWindow : Window
	{
		private static ILog logger = LogManager.GetLogger("Debug");

		public ObservableCollection<Fluid> SelectionFluids { get; set; }
		public Fluid SelectedFluid { get; set; }

		/// <summary>
		/// One fluid of the pasted data and what it becomes: TargetID is a protocol fluid's ID,
		/// -2 to take it as copied (its own match or a new fluid) or -1 not to paste it.
		/// </summary>
		public class FluidMapping
		{
			public string Name { get; set; }
			public List<ValueAndString> Targets { get; set; }
			public int TargetID { get; set; }
		}
		public List<FluidMapping> Mappings { get; set; }

		// The mapping chosen last, offered again when the same clip is pasted again
		private static Guid LastClipGUID = Guid.Empty;
		private static List<int> LastDestFluidIDs;

		/// <summary>
		/// Paste of a whole plate: with IsPasteSpecial the pasted fluids can be mapped, else they
		/// come as copied. BackfillChoice null hides the backfill option. Deriving is left as
		/// given: no choice here sets it.
		/// </summary>
		public static bool ShowBlocking(List<RawFluid> Fluids, ref List<int> DestFluidIDs, bool IsPasteSpecial,
			ref bool Replace, ref bool Deriving, ref bool? BackfillChoice)
		{
			bool? transpose = null;
			PasteValuesWindow win = new PasteValuesWindow() { Title = "Paste Plate" };
			win.SetUpMapping(Fluids, IsPasteSpecial, Guid.Empty);
			return win.ShowMapping(Fluids, ref DestFluidIDs, ref Replace, ref BackfillChoice, ref transpose, Guid.Empty);
		}

		/// <summary>
		/// Paste special into wells: map the pasted fluids; BackfillChoice (backfill) and AsRowsCols
		/// (transpose) null hide those options.
		/// </summary>
		public static bool ShowBlocking(List<RawFluid> Fluids, ref List<int> DestFluidIDs, ref bool Replace,
			ref bool? BackfillChoice, ref bool? AsRowsCols, Guid ClipGUID)
		{
			PasteValuesWindow win = new PasteValuesWindow() { Title = "Paste Special" };
			win.SetUpMapping(Fluids, true, ClipGUID);
			return win.ShowMapping(Fluids, ref DestFluidIDs, ref Replace, ref BackfillChoice, ref AsRowsCols, ClipGUID);
		}

		private void SetUpMapping(List<RawFluid> Fluids, bool ShowMapping, Guid ClipGUID)
		{
			bool remembered = ClipGUID != Guid.Empty && ClipGUID == LastClipGUID && LastDestFluidIDs != null && LastDestFluidIDs.Count == Fluids.Count;
			List<ValueAndString> targets = new List<ValueAndString>() { new ValueAndString(-2, "(as copied)"), new ValueAndString(-1, "(don't paste)") };
			foreach (Fluid f in Globals.CurrentProtocol.Fluids)
				targets.Add(new ValueAndString(f.ID, f.Name));
			Mappings = new List<FluidMapping>();
			for (int i = 0; i < Fluids.Count; i++)
				Mappings.Add(new FluidMapping() { Name = Fluids[i].Name, Targets = targets, TargetID = remembered ? LastDestFluidIDs[i] : -2 });
			FluidSP.Visibility = Visibility.Collapsed;
			if (ShowMapping)
				MappingIC.Visibility = Visibility.Visible;
		}

		private bool ShowMapping(List<RawFluid> Fluids, ref List<int> DestFluidIDs, ref bool Replace, ref bool? Backfill, ref bool? Transpose, Guid ClipGUID)
		{
			ClearRegionCB.IsChecked = Replace;
			BackfillCB.IsChecked = Backfill == true;
			if (Backfill != null)
				BackfillCB.Visibility = Visibility.Visible;
			TransposeCB.IsChecked = Transpose == true;
			if (Transpose != null)
				TransposeCB.Visibility = Visibility.Visible;

			// On cancel the ref arguments are left unchanged.
			if (Utils.ShowBlockingHelper(this) != true)
				return false;
			DestFluidIDs = new List<int>();
			foreach (FluidMapping m in Mappings)
				DestFluidIDs.Add(m.TargetID);
			if (ClipGUID != Guid.Empty)
			{
				LastClipGUID = ClipGUID;
				LastDestFluidIDs = DestFluidIDs;
			}
			Replace = ClearRegionCB.IsChecked.Value;
			if (Backfill != null)
				Backfill = BackfillCB.IsChecked.Value;
			if (Transpose != null)
				Transpose = TransposeCB.IsChecked.Value;
			return true;
		}

		public static bool ShowBlocking(ObservableCollection<Fluid> FluidList, ref int FluidID, ref bool? IncludeTranspose, ref bool ClearRegion)
		{
			PasteValuesWindow win = new PasteValuesWindow();
			win.SelectionFluids = FluidList;
			// FluidList must hold at least one fluid; the first is preselected.
			win.SelectedFluid = FluidList[0];
			win.ClearRegionCB.IsChecked = ClearRegion;
			win.TransposeCB.IsChecked = IncludeTranspose == true;
			// A null IncludeTranspose keeps the transpose option hidden.
			if (IncludeTranspose != null)
				win.TransposeCB.Visibility = Visibility.Visible;

			// On cancel the ref arguments are left unchanged.
			if (Utils.ShowBlockingHelper(win) != true)
				return false;
			FluidID = win.SelectedFluid.ID;
			ClearRegion = win.ClearRegionCB.IsChecked.Value;
			IncludeTranspose = win.TransposeCB.IsChecked.Value;
			return true;
		}

		public PasteValuesWindow()
		{
			InitializeComponent();
			LayoutRoot.DataContext = this;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CenterRelative(this, 40);
		}
		private void Window_ContentRendered(object sender, EventArgs e)
		{
			// Centers again once rendered so the final content size is used.
			Utils.CenterRelative(this, 40);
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
	}
}
