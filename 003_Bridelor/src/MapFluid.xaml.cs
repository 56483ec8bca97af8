/*
 * Shows one source fluid (index, raw fluid, name and colour) next to a destination fluid picked
 * from a collection the caller supplies. The constructor stores its arguments and remembers the
 * initial destination as the last reported one. It then makes the control its layout's data
 * context, so the XAML bindings read these properties. When the destination selection changes, the
 * handler raises a bubbling SelectionChanged routed event only if the selected fluid is a
 * different instance from the one last reported. Tooltips for both fluids are built by Utils
 * helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace Bridelor {

	public partial class MapFluid : UserControl {

		#region Properties

		/// <summary>
		/// Filled once by the constructor before it sets the data context; nothing raises change
		/// notifications, so the bindings read these values only as they stand at first binding.
		/// </summary>
		public int Index { get; set; }
		public RawFluid SrcFluid { get; set; }
		public string SrcName { get; set; }
		public BridelorColor SrcColor { get; set; }
		public ObservableCollection<Fluid> SelectionFluids { get; set; }
		public Fluid SelectedFluid { get; set; }

		#endregion Properties
		#region Private Variables

		/// <summary>
		/// The destination most recently reported. It starts equal to the constructor's selection,
		/// so a selection-changed notification that still holds that fluid raises nothing.
		/// </summary>
		Fluid LastFluid;

		#endregion Private Variables
		#region RoutedEvent

		/// <summary>
		/// Because the event bubbles, a parent holding many rows can handle it with one handler.
		/// </summary>
		public static readonly RoutedEvent SelectionChangedEvent =
				EventManager.RegisterRoutedEvent(
						"SelectionChanged",
						RoutingStrategy.Bubble,
						typeof(RoutedEventHandler),
						typeof(MapFluid));

		public event RoutedEventHandler SelectionChanged {
			add { AddHandler(SelectionChangedEvent, value); }
			remove { RemoveHandler(SelectionChangedEvent, value); }
		}

		#endregion RoutedEvent
		#region Constructor / Initialization code

		public MapFluid(int Index, RawFluid SrcFluid, string SrcName, BridelorColor SrcColor, ObservableCollection<Fluid> DestFluids, Fluid SelectedDest) {

			InitializeComponent();

			this.Index = Index;
			this.SrcFluid = SrcFluid;
			this.SrcName = SrcName;
			this.SrcColor = SrcColor;
			// The reference is assigned, not copied, so rows built with the same collection share
			// its items.
			SelectionFluids = DestFluids;
			SelectedFluid = LastFluid = SelectedDest;

			LayoutRoot.DataContext = this;
		}

		#endregion Constructor / Initialization code
		#region Combo Box Event Handlers

		private void DestFluid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			// The object casts force reference comparison and bypass any == overload on Fluid, so
			// a distinct but equal-looking instance still counts as a change.
			if((object)SelectedFluid == (object)LastFluid)
				return;
			// This is updated before raising, so a handler that changes the selection again is
			// compared against the new fluid.
			LastFluid = SelectedFluid;
			this.RaiseRoutedEvent(SelectionChangedEvent);
		}

		private void DestFluid_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e) {
			Utils.SetFluidComboToolTip(e, false);
		}

		private void SourceFluid_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e) {
			// The tooltip content comes from the stored source fluid, not from the sender.
			Utils.SetFluidToolTip(e, SrcFluid, false);
		}

		#endregion Combo Box Event Handlers
	}
}
