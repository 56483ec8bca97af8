/*
 * Combines a main button with a combo box that acts as a flyout menu. When Command is set, it is
 * copied onto MainButton, which runs it; otherwise a main-button click raises the bubbling Click
 * routed event. Picking a flyout entry raises FlyoutClick with the picked index and then clears
 * the selection. The constructor makes this control the DataContext of LayoutRoot, so bindings
 * inside it resolve against FlyoutList, FlyoutToolTip and the other properties here.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;


namespace Bridelor {
	/// <summary>
	/// Interaction logic for FlyoutButton.xaml
	/// </summary>
	public partial class FlyoutButton : UserControl {

		public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FlyoutButton));
		public static readonly RoutedEvent FlyoutClickEvent = EventManager.RegisterRoutedEvent("FlyoutClick", RoutingStrategy.Bubble, typeof(FlyoutClickEventHandler), typeof(FlyoutButton));

		public static readonly DependencyProperty FlyoutListProperty = DependencyProperty.Register("FlyoutList", typeof(ObservableCollection<FrameworkElement>), typeof(FlyoutButton), null);
		public static readonly DependencyProperty FlyoutToolTipProperty = DependencyProperty.Register("FlyoutToolTip", typeof(object), typeof(FlyoutButton), null);
		/// <summary>
		/// Each change of Command is copied to MainButton, so the inner button executes the command
		/// itself.
		/// </summary>
		public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(FlyoutButton), new PropertyMetadata(CommandPropertyChanged));

		public event RoutedEventHandler Click {
			add { AddHandler(ClickEvent, value); }
			remove { RemoveHandler(ClickEvent, value); }
		}

		public event FlyoutClickEventHandler FlyoutClick {
			add { AddHandler(FlyoutClickEvent, value); }
			remove { RemoveHandler(FlyoutClickEvent, value); }
		}

		/// <summary>
		/// Index is the combo box's SelectedIndex, which is at least 0 because the selection
		/// handler skips -1.
		/// </summary>
		private void RaiseFlyoutClickEvent(int Index) {
			FlyoutClickEventArgs args = new FlyoutClickEventArgs();
			args.RoutedEvent = FlyoutClickEvent;
			args.Source = this;
			args.Index = Index;
			RaiseEvent(args);
		}

		public class FlyoutClickEventArgs : RoutedEventArgs {
			public int Index { get; set; }
		}
		public delegate void FlyoutClickEventHandler(object sender, FlyoutClickEventArgs e);

		/// <summary>
		/// Reports the combo box's Width property, which is NaN when no explicit width was set.
		/// </summary>
		public double FlyoutButtonWidth => FlyoutCB.Width;

		public ObservableCollection<FrameworkElement> FlyoutList {
			get => (ObservableCollection<FrameworkElement>)GetValue(FlyoutListProperty);
			set => SetValue(FlyoutListProperty, value);
		}

		public object FlyoutToolTip {
			get => GetValue(FlyoutToolTipProperty);
			set => SetValue(FlyoutToolTipProperty, value);
		}

		public ICommand Command {
			get => (ICommand)GetValue(CommandProperty);
			set => SetValue(CommandProperty, value);
		}

		private static void CommandPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			FlyoutButton c = ((FlyoutButton)o);
			if (c == null)
				return;

			c.MainButton.Command = c.Command;
		}

		public FlyoutButton() {
			InitializeComponent();
			LayoutRoot.DataContext = this;
		}

		private void Button_Click(object sender, RoutedEventArgs e) {
			// With a Command bound, MainButton already runs it, so Click is not raised as well.
			if (Command != null)
				return;
			this.RaiseRoutedEvent(ClickEvent);
		}

		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Resetting SelectedIndex to -1 below fires this handler again, and this guard stops
			// that second call from raising an event.
			if (FlyoutCB.SelectedIndex < 0)
				return;

			RaiseFlyoutClickEvent(FlyoutCB.SelectedIndex);
			// Clearing the selection lets the same entry be chosen again, since picking the
			// already selected item would raise no SelectionChanged.
			FlyoutCB.SelectedIndex = -1;
		}
	}
}
