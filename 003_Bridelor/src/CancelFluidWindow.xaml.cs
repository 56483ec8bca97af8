/*
 * Modal dialog that lists chosen head entries, each with its number, a checkbox for its fluid and
 * a "dispensed" note when that split has been dispensed from, and returns which ones the user
 * ticked.
 */
using log4net;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace Bridelor
{
	public partial class CancelFluidWindow : Window
	{
		static private ILog logger = LogManager.GetLogger("Debug");

		public CancelFluidWindow()
		{
			this.InitializeComponent();

			this.LayoutRoot.DataContext = this;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CenterRelative(this);
		}

		private void Window_ContentRendered(object sender, System.EventArgs e)
		{
			// Just to be sure...
			Utils.CenterRelative(this);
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
		/// Each entry of idx_list must be a valid index into headinfo_list, and rows follow
		/// idx_list order. Returns the ticked indices in that order, or an empty list when the
		/// dialog is not confirmed.
		/// </summary>
		static public List<int> ShowBlocking(List<RunUX.CassetteHeadInfo> headinfo_list, List<int> idx_list)
		{
			List<int> checked_list = new List<int>();

			int count = idx_list.Count;

			CancelFluidWindow F = new CancelFluidWindow();
			F.FluidList.Rows = count;

			// Kept in row order so that checked states can be mapped back to idx_list after the
			// dialog closes.
			CheckFluid[] ch_fluid_arr = new CheckFluid[count];

			for (int i = 0; i < count; i++)
			{
				int idx = idx_list[i];
				// Entries are shown numbered from 1, so index 0 appears as 1.
				CircledNumber n = new CircledNumber(idx + 1, 18);
				n.Margin = new Thickness(0, 0, 20, 0);
				Grid.SetRow(n, i);
				F.FluidList.Children.Add(n);

				var sp = headinfo_list[idx].Split;

				CheckFluid ch = new CheckFluid(sp.Fluid, sp.DispenseTo());
				ch_fluid_arr[i] = ch;

				Grid.SetRow(ch, i);
				Grid.SetColumn(ch, 1);
				F.FluidList.Children.Add(ch);

				if (sp.HasBeenDispensedFrom)
				{
					var dispensed = new TextBlock();
					dispensed.Text = UILocalization.GetString("S.CancelFluid.Dispensed");
					dispensed.Foreground = Brushes.DarkOrange;
					dispensed.VerticalAlignment = VerticalAlignment.Center;
					dispensed.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetRow(dispensed, i);
					Grid.SetColumn(dispensed, 2);
					F.FluidList.Children.Add(dispensed);
				}
			}

			bool res = Utils.ShowBlockingHelper(F) == true;

			if (!res)
			{
				return checked_list;
			}


			for (int i = 0; i < count; i++)
			{
				if (ch_fluid_arr[i].IsChecked)
				{
					checked_list.Add(idx_list[i]);
				}
			}

			return checked_list;
		}
	}
}
