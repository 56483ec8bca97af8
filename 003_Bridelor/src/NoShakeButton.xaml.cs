/*
 * An icon button that loads a "shake on" and a "shake off" picture. Its code-behind sets neither
 * picture's visibility, and it always loads the black file variants. NoShake has no change
 * callback. A LightIcon change reloads the same files. A click only raises a bubbling Click routed
 * event for a parent to handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridelor {

	public partial class NoShakeButton : UserControl {

		#region Dependency property

		/// <summary>
		/// The metadata is null, so the default is false and a change runs no code-behind.
		/// </summary>
		public static readonly DependencyProperty NoShakeProperty =
				DependencyProperty.Register(
						"NoShake",
						typeof(bool),
						typeof(NoShakeButton),
						null);
		public static readonly DependencyProperty LightIconProperty =
				DependencyProperty.Register(
						"LightIcon",
						typeof(bool),
						typeof(NoShakeButton),
						new PropertyMetadata(NoShakeButton.LightIconChanged));

		public bool NoShake {
			get {
				return (bool) GetValue(NoShakeProperty);
			}
			set {
				SetValue(NoShakeProperty, value);
			}
		}

		public bool LightIcon {
			get {
				return (bool) GetValue(LightIconProperty);
			}
			set {
				SetValue(LightIconProperty, value);
			}
		}
		/// <summary>
		/// This reloads the same two files, because LoadImages does not read LightIcon.
		/// </summary>
		private static void LightIconChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			NoShakeButton noDispense = (NoShakeButton) o;

			noDispense?.LoadImages();
		}

		/// <summary>
		/// Both pictures are loaded every time; which one shows is not decided here.
		/// </summary>
		private void LoadImages() {
			string imageLocation = "pack://application:,,,/Resources/Bitmaps/Icons/";

			Utils.LoadImageNativeSize(ShakeNotPic, imageLocation + "shake-black-off.png");
			Utils.LoadImageNativeSize(ShakePic, imageLocation + "shake-black-on.png");
		}

		#endregion Dependency property
		#region RoutedEvent

		public static readonly RoutedEvent ClickEvent =
				EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NoShakeButton));

		public event RoutedEventHandler Click {
			add { AddHandler(ClickEvent, value); }
			remove { RemoveHandler(ClickEvent, value); }
		}

		#endregion RoutedEvent
		#region Constructor and initialization code

		public NoShakeButton() {
			InitializeComponent();
			// Makes the XAML bindings resolve against this control's own dependency properties.
			LayoutRoot.DataContext = this;
			LoadImages();
		}

		#endregion Constructor and initialization code
		#region Event handlers

		/// <summary>
		/// Unlike the dispense button, this does not reload images or change NoShake; handlers up
		/// the tree decide what a click means.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e) {
			this.RaiseRoutedEvent(ClickEvent);
		}

		#endregion Event handlers
	}
}
