/*
 * Wraps a slider that works in log10 space and exposes zoom as a plain factor: Minimum, Value and
 * Maximum read 10^x from the slider and write Log10 back to it. Changes to the slider are
 * re-raised as this control's bubbling ValueChanged event. The zoom buttons move the slider by a
 * thirtieth of its range, and Ctrl+wheel moves it by a fraction of that step. ZoomToDefault
 * returns to factor 1, and ZoomToWells picks a factor that fits the plate grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace Bridelor
{
	/// <summary>
	/// Interaction logic for ZoomCluster.xaml
	/// </summary>
	public partial class ZoomCluster : UserControl
	{
		public bool pause_zoom
		{
			get;
			set;
		}
		public double Maximum
		{
			get
			{
				return Math.Pow(10, Zoomer.Maximum);
			}
			set
			{
				Zoomer.Maximum = Math.Log10(value);
			}
		}

		/// <summary>
		/// A Value of 10 maps to slider 1, and slider 0.5 reads back as about 3.16. Assigned values
		/// must be positive: Log10 of 0 is negative infinity, and Log10 of a negative number is
		/// NaN.
		/// </summary>
		public double Value
		{
			get
			{
				return Math.Pow(10, Zoomer.Value);
			}
			set
			{
				Zoomer.Value = Math.Log10(value);
			}
		}
		public double Minimum
		{
			get
			{
				return Math.Pow(10, Zoomer.Minimum);
			}
			set
			{
				Zoomer.Minimum = Math.Log10(value);

			}
		}
		public event RoutedEventHandler ValueChanged
		{
			add { this.AddHandler(ValueChangedEvent, value); }
			remove { this.RemoveHandler(ValueChangedEvent, value); }
		}
		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZoomCluster));

		public bool ShowZoomAll
		{
			get { return (bool)GetValue(ShowZoomAllProperty); }
			set { SetValue(ShowZoomAllProperty, value); }
		}
		public static readonly DependencyProperty ShowZoomAllProperty =
			DependencyProperty.Register("ShowZoomAll", typeof(bool), typeof(ZoomCluster), null);


		public const double ZOOM_INCREMENT = 30.0;
		const int ticsperzoom = 4;
		public ZoomCluster()
		{
			InitializeComponent();
			LayoutBase.DataContext = this;
			// A slider minimum of 0 makes the smallest zoom factor 10^0 = 1, the same level
			// ZoomToDefault returns to.
			Zoomer.Minimum = 0.0;
		}



		private void Zoomer_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			this.RaiseRoutedEvent(ValueChangedEvent);
		}

		private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
		{
			// With Maximum 100 the slider spans 0 to 2, so one click moves 2/30 ≈ 0.067 in log
			// space, which changes the factor by about 1.17×.
			Zoomer.Value -= (Zoomer.Maximum - Zoomer.Minimum) / ZOOM_INCREMENT;
		}

		private void ZoomInButton_Click(object sender, RoutedEventArgs e)
		{
			ScrollViewer sv = Globals.MainWindow.PlateScroller;
			Zoomer.Value += (Zoomer.Maximum - Zoomer.Minimum) / ZOOM_INCREMENT;
		}

		private void ZoomAllButton_Click(object sender, RoutedEventArgs e)
		{
			ZoomToDefault();
		}

		public void ZoomToDefault()
		{
			Zoomer.Value = 0.0;
		}

		public void ZoomToWells(VisualPlate vp)
		{
			if (vp == null)
				return;

			int rows = vp.VisualWells.GetLength(0);
			int cols = vp.VisualWells.GetLength(1);
			double width_in_unscaled_units = vp.ColPitch_Scaled * cols;
			double height_in_unscaled_pixels = vp.ColPitch_Scaled * rows;
			// Example: a 1200×800 grid with 12 columns, 8 rows and a pitch of 50 gives 2.0 for
			// both width and height, which becomes 1.86 after the 0.93 margin.
			double zoom_for_width = vp.PlateGrid.ActualWidth / width_in_unscaled_units;
			double zoom_for_height = vp.PlateGrid.ActualHeight / height_in_unscaled_pixels;

			double zoomvalue = Math.Min(zoom_for_width, zoom_for_height) * 0.93; // the 0.93 is a scooch to make sure y axis labels are still completely visible
			// The fitted zoom never goes below factor 1, so fitting never zooms out past the
			// default level.
			if (zoomvalue < 1.0)
				zoomvalue = 1.0;

			Zoomer.Value = Math.Log10(zoomvalue);

		}
		public void HandleMouseWheel(MouseWheelEventArgs e)
		{
			if (Utils.CtrlDown == false || e.Delta == 0) // e.Delta will be +/-120 per tick from a standard pc roller wheel.  
				return; // = e.Propagate

			double maxdelta = int.MaxValue;
			double delta = Math.Abs(e.Delta);
			Utils.EnforceMaximumRef(ref maxdelta, delta);
			// The wheel delta is divided by maxdelta after Utils.EnforceMaximumRef adjusts it, and
			// each unit of that ratio moves a quarter of one button step.
			delta = delta / maxdelta;
			double incr = delta * ((Zoomer.Maximum - Zoomer.Minimum) / ZOOM_INCREMENT) / ticsperzoom;
			Zoomer.Value += (incr * (e.Delta > 0 ? 1 : -1));

			// Marking the event handled keeps ordinary handlers further up the route from also
			// acting on this wheel turn.
			e.Handled = true;
		}
	}
}
