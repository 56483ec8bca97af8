using System;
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
