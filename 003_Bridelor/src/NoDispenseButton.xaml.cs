/*
 * An icon button that shows a "dispensing" drop or a "not dispensing" picture, depending on
 * NoDispense. It uses white or black files according to LightIcon. When IsSupported is false, it
 * shows an alert picture with a different tooltip in place of the "off" drop. A change to any of
 * the three dependency properties leads to Redraw, which simply reruns LoadImages. LoadImages
 * reloads both pictures and sets which one is visible. The constructor sets the data context and
 * draws once. A click raises a bubbling Click routed event and then redraws.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridelor {

	public partial class NoDispenseButton : UserControl {

		#region Dependency property

		public static readonly DependencyProperty NoDispenseProperty =
				DependencyProperty.Register(
						"NoDispense",
						typeof(bool),
						typeof(NoDispenseButton),
						new PropertyMetadata(NoDispenseButton.DispensePropertyChanged));
		/// <summary>
		/// IsSupported shares the NoDispense callback, so changing either one reloads both
		/// pictures.
		/// </summary>
		public static readonly DependencyProperty IsSupportedProperty =
				DependencyProperty.Register(
						"IsSupported",
						typeof(bool),
						typeof(NoDispenseButton),
						new PropertyMetadata(NoDispenseButton.DispensePropertyChanged));
		public static readonly DependencyProperty LightIconProperty =
				DependencyProperty.Register(
						"LightIcon",
						typeof(bool),
						typeof(NoDispenseButton),
						new PropertyMetadata(NoDispenseButton.LightIconChanged));

		public bool NoDispense {
			get {
				return (bool) GetValue(NoDispenseProperty);
			}
			set {
				SetValue(NoDispenseProperty, value);
			}
		}
		/// <summary>
		/// WPF calls this on every value change, including changes made through bindings or styles
		/// that never go through the CLR setter.
		/// </summary>
		private static void DispensePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			NoDispenseButton noDispense = (NoDispenseButton) o;

			noDispense?.Redraw();
		}

		public bool IsSupported {
			get {
				var value = (bool)GetValue(IsSupportedProperty);
				return value;
			}
			set {
				SetValue(IsSupportedProperty, value);
				// This Redraw runs even when the value is unchanged, which is the case where the
				// change callback does not fire.
				Redraw();
			}
		}

		public bool LightIcon {
			get {
				return (bool)GetValue(LightIconProperty);
			}
			set {
				SetValue(LightIconProperty, value);
				Redraw();
			}
		}

		private static void LightIconChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			NoDispenseButton noDispense = (NoDispenseButton)o;

			noDispense?.Redraw();
		}

		/// <summary>
		/// Example: LightIcon true, IsSupported false and NoDispense true load alert-white.png with
		/// the unsupported tooltip and make it visible. drop-white-on.png is loaded but collapsed.
		/// </summary>
		private void LoadImages() {
			// A pack URI that resolves to resources compiled into the application assembly.
			string imageLocation = "pack://application:,,,/Resources/Bitmaps/Icons/";

			if(LightIcon) {
			if(IsSupported) {
				Utils.LoadImageNativeSize(DropNotPic, imageLocation + "drop-white-off.png");
				DropNotPic.ToolTip = UILocalization.GetString("S.Fluids.TipNoDispense", false);
			} else {
				Utils.LoadImageNativeSize(DropNotPic, imageLocation + "alert-white.png");
				DropNotPic.ToolTip = UILocalization.GetString("S.Fluids.TipNoDispenseUnsupported", false);
			}
				Utils.LoadImageNativeSize(DropPic, imageLocation + "drop-white-on.png");
			} else {
			if(IsSupported) {
				Utils.LoadImageNativeSize(DropNotPic, imageLocation + "drop-black-off.png");
				DropNotPic.ToolTip = UILocalization.GetString("S.Fluids.TipNoDispense", false);
			} else {
				Utils.LoadImageNativeSize(DropNotPic, imageLocation + "alert-black.png");
				DropNotPic.ToolTip = UILocalization.GetString("S.Fluids.TipNoDispenseUnsupported", false);
			}
				Utils.LoadImageNativeSize(DropPic, imageLocation + "drop-black-on.png");
			}
			// Exactly one picture is visible: DropPic while dispensing is allowed, DropNotPic
			// while NoDispense is true.
			DropPic.Visibility = (NoDispense ? Visibility.Collapsed : Visibility.Visible);
			DropNotPic.Visibility = (NoDispense ? Visibility.Visible : Visibility.Collapsed);
		}

		#endregion Dependency property
		#region RoutedEvent

		public static readonly RoutedEvent ClickEvent =
				EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NoDispenseButton));

		public event RoutedEventHandler Click {
			add { AddHandler(ClickEvent, value); }
			remove { RemoveHandler(ClickEvent, value); }
		}

		#endregion RoutedEvent
		#region Constructor and initialization code

		public NoDispenseButton() {
			InitializeComponent();
			// Makes the XAML bindings resolve against this control's own dependency properties.
			LayoutRoot.DataContext = this;
			LoadImages();
		}

		#endregion Constructor and initialization code
		#region Internal and public methods

		public void Redraw() {
			LoadImages();
		}

		#endregion Internal and public methods
		#region Event handlers

		/// <summary>
		/// Images are reloaded after the Click handlers run, so the icons match any property those
		/// handlers changed.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e) {
			this.RaiseRoutedEvent(ClickEvent);
			LoadImages();
		}

		#endregion Event handlers
	}
}
