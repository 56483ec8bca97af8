/*
 * Lets the user choose which fluid the plate view highlights and toggle backfill and randomized
 * viewing. The fluid list starts with two pseudo-fluids, with IDs -1 and -2, followed by the
 * current protocol's fluids. Each selection change passes the chosen ID to the main window's
 * multi-plate view. The Loaded handler must run before any selection handler, because it captures
 * that view. Both dependency properties share one callback that sets visibility and indents the
 * fluid selector when the check boxes sit beside it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Bridelor
{
	/// <summary>
	/// Interaction logic for PlateViewContent.xaml
	/// </summary>
	public partial class PlateViewContent : UserControl
	{
		/// <summary>
		/// Loaded can fire again when the control is re-attached to the visual tree, so setup runs
		/// only on the first one.
		/// </summary>
		private bool AlreadyLoaded = false;
		private MainWindow mw;
		private VisualMultiPlate vmp;
		private ObservableCollection<Fluid> ViewFluidsList = new ObservableCollection<Fluid>();
		private Fluid ViewAllFluid;
		private Fluid ViewDispensed;

		private static Thickness Gap = new Thickness(0, 4, 0, 0);
		/// <summary>
		/// The 20-unit left indent is used only when both the check-box panel and the fluid
		/// selector are visible.
		/// </summary>
		private static Thickness ExtraGap = new Thickness(20, 4, 0, 0);

		public PlateViewContent()
		{
			InitializeComponent();
		}

		public bool ShowCheckBoxes
		{
			get { return (bool)GetValue(ShowCheckBoxesProperty); }
			set { SetValue(ShowCheckBoxesProperty, value); }
		}
		public static readonly DependencyProperty ShowCheckBoxesProperty =
			DependencyProperty.Register("ShowCheckBoxes", typeof(bool), typeof(PlateViewContent), new PropertyMetadata(ShowChanged));

		// static
		private static void ShowChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			PlateViewContent pvc = o as PlateViewContent;
			if (pvc == null)
			{
				return;
			}

			// The callback reads both properties instead of the changed value, so a change to
			// either one recomputes the whole layout.
			pvc.CBPanel.Visibility        = pvc.ShowCheckBoxes ? Visibility.Visible : Visibility.Collapsed;
			pvc.ViewFluid.Visibility      = pvc.ShowFluids     ? Visibility.Visible : Visibility.Collapsed;
			pvc.ViewFluid.Margin          = (pvc.ShowCheckBoxes && pvc.ShowFluids) ? ExtraGap : Gap;
		}

		public bool ShowFluids
		{
			get { return (bool)GetValue(ShowFluidsProperty); }
			set { SetValue(ShowFluidsProperty, value); }
		}
		public static readonly DependencyProperty ShowFluidsProperty =
			DependencyProperty.Register("ShowFluids", typeof(bool), typeof(PlateViewContent), new PropertyMetadata(ShowChanged));

		private void PlateViewContent_Loaded(object sender, RoutedEventArgs e)
		{
			if (AlreadyLoaded == true)
			{
				return;
			}
			AlreadyLoaded = true;

			mw = Bridelor.Globals.MainWindow;
			vmp = mw.TheVisualMultiPlate;

			// Binds the list once; later rebuilds change this same collection, so the selector
			// follows them without rebinding.
			ViewFluid.ItemsSource = ViewFluidsList;
		}

		private void ViewFluid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			vmp.ViewFluids(GetViewFluidID(), false);
		}

		private void ViewBackfillCB_Click(object sender, RoutedEventArgs e)
		{
			// Skips the assignment when the value is unchanged, so the static setter is only
			// invoked on a real toggle.
			if (ViewBackfillCB.IsChecked.Value == Backfill.ViewingBackfill)
			{
				return;
			}

			Backfill.ViewingBackfill = ViewBackfillCB.IsChecked.Value;
		}
		private void ViewRandomCB_Click(object sender, RoutedEventArgs e)
		{
			if (ViewRandomCB.IsChecked.Value == Randomize.ViewingRandomized)
			{
				return;
			}

			Randomize.ViewingRandomized = ViewRandomCB.IsChecked.Value;
		}

		public void RebuildViewFluidsList()
		{
			// -999 marks that nothing was selected before the rebuild.
			int oldviewfluidid = -999;
			if (ViewFluid.SelectedIndex >= 0)
			{
				Fluid selectedfluid = ViewFluid.SelectedItem as Fluid;
				if (selectedfluid != null)
				{
					oldviewfluidid = selectedfluid.ID;
				}
			}

			ViewFluidsList.Clear();

			// The pseudo-fluids are created once and reused, so the same instances stay across
			// rebuilds.
			if (ViewAllFluid == null)
			{
				ViewAllFluid = Fluid.CreateFakeFluid(-1, "S.Main.ViewAllFluids");
			}

			if (ViewDispensed == null)
			{
				ViewDispensed = Fluid.CreateFakeFluid(-2, "S.Main.ViewDispensed");
			}

			ViewFluidsList.Add(ViewAllFluid);
			ViewFluidsList.Add(ViewDispensed);

			if (Globals.CurrentProtocol != null)
			{
				foreach(Fluid f in Globals.CurrentProtocol.Fluids)
				{
					ViewFluidsList.Add(f);
				}
			}
			
			// Selection is restored by fluid ID rather than by position, because protocol fluids
			// may shift after a rebuild.
			ViewFluid.SelectedIndex = Fluid.FluidListIndex(oldviewfluidid, ViewFluidsList);
		}

		public int GetViewFluidID()
		{
			// With no valid selection this returns -1, the same ID as the view-all entry.
			int FluidID = -1;
			int index = ViewFluid.SelectedIndex;
			if ((index >= 0) && (index < ViewFluidsList.Count))
			{
				FluidID = ViewFluidsList[index].ID;
			}
			return FluidID;
		}

		public void SetViewFluid(int ViewFluidID)
		{
			ViewFluid.SelectedIndex = Fluid.FluidListIndex(ViewFluidID, ViewFluidsList);
		}

		/// <summary>
		/// Pushes the shared static viewing flags back into the check boxes when they were changed
		/// elsewhere.
		/// </summary>
		public void FixCheckBoxes()
		{
			ViewBackfillCB.IsChecked = Backfill.ViewingBackfill;
			ViewRandomCB.IsChecked = Randomize.ViewingRandomized;
		}
	}
}
