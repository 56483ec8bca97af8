/*
 * Code behind the left column that shows the current protocol's fluids. It adds fluids, opens the
 * fluid editor, toggles a fluid's or the protocol backfill's no-dispense state, and opens hover
 * popups for the backfill and plate-view icons. The fluid handlers take an undo point before
 * changing anything, then log a GxP event with the fluid's data. A change also logs a copy of the
 * data from before it. The More Fluid Info menu item reads its check from a global property when
 * the menu opens and writes it back on click.
 */
using log4net;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Debug = System.Diagnostics.Debug;

namespace Bridelor
{
    public partial class MainLeftColumn : UserControl
    {
        public MainLeftColumn()
        {
            InitializeComponent();
            DataContext = this;
            // BackfillIcon is given this control as its DataContext explicitly, as well as
            // inheriting it.
            BackfillIcon.DataContext = this;
        }

        public bool RunOnly
        {
            // Always false in this control.
            get { return false; }
        }

        private void FluidListItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            FrameworkElement sfe = sender as FrameworkElement;
            if (sfe == null || sfe.ContextMenu == null) return;

            // Only the item named MoreFluidInfoMI is synced. The loop stops at the first match and
            // leaves other items alone.
            foreach (object c in sfe.ContextMenu.Items)
            {
                MenuItem mi = c as MenuItem;
                if (mi != null && mi.Name == "MoreFluidInfoMI")
                {
                    mi.IsChecked = Globals.Properties.MoreFluidInfo;
                    break;
                }
            }
        }
        ////////////////////////////////////////////////////////////////////////
        // Events

        private void NewFluidButton_Click(object sender, RoutedEventArgs e)
        {
            // The undo point is taken before Fluids is changed.
            UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.NewFluid");
            Fluid newFluid = new Fluid(null);
            Globals.CurrentProtocol.Fluids.Add(newFluid);
            // Initializing is cleared only after the fluid has joined the protocol's list.
            newFluid.Initializing = false;
            // Scrolls to the end, where Add placed the new fluid.
            Utils.ScrollToEnd(FluidList);
            Event.LogGxP("PROTOCOL", "CREATE", "FLUID", "User added new fluid "+newFluid.Description+" with ID="+newFluid.ID+" via main UI",
                         Event.GxPTypeData("FLUID", newFluid.ToDictionary()), null, null, true);
        }

        private void FluidListBox_DoubleClick(object sender, RoutedEventArgs e)
        {
            // Passes the element that was actually double-clicked. The Edit button passes null
            // instead.
            Globals.FluidPlateEditorWindow.ShowBlocking("Fluid", e.OriginalSource as DependencyObject);
        }

        private void EditFluidsButton_Click(object sender, RoutedEventArgs e)
        {
            Globals.FluidPlateEditorWindow.ShowBlocking("Fluid", null);
        }

        ////////////////////////////////////////////////////////////////////////
        private void ListItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Utils.SetFluidListboxToolTip(e, true);
        }

        ////////////////////////////////////////////////////////////////////////

        private void ButtonBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Required so that fluid selection doesn't get cleared when any of the buttons along the bottom
            //   are clicked.
            e.Handled = true;
        }

        private void NoDispenseBtn_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject scr = e.OriginalSource as DependencyObject;
            if (scr == null) return;
            // Climbs from the clicked element to its list row, whose Content is the fluid the row
            // shows.
            ListBoxItem lbi = scr.TryFindParent<ListBoxItem>();
            Fluid fluid = lbi.Content as Fluid;
            if (fluid == null) return;
            // Unsupported fluids are ignored without an undo point or a log entry.
            if (!fluid.IsSupported) return;
            UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.FluidChange");
            // The copy is taken before the toggle so the GxP log gets both the new and the old
            // state.
            Fluid oldFluidCopy = fluid.GetCopy();
            fluid.NoDispense = !fluid.NoDispense;
            Event.LogGxP("PROTOCOL", "MODIFY", "FLUID", "User has "+(fluid.NoDispense ? "disabled" : "enabled")+" dispensing of "+fluid.Name,
                         Event.GxPTypeData("FLUID", fluid.ToDictionary()), Event.GxPTypeData("FLUID", oldFluidCopy.ToDictionary()), null, true);
        }

        static ILog user_logger = LogManager.GetLogger("User");
        private void BackfillNoDispenseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Logs the value it is about to set, before the null check. With no protocol, the
            // lifted negation gives null, which concatenates as an empty string.
            user_logger.Debug("BackfillNoDispense toggling to " + (!Globals.CurrentProtocol?.BackfillNoDispense));
            if (Globals.CurrentProtocol == null) return; // EARLY ESCAPE
            Globals.CurrentProtocol.BackfillNoDispense = !Globals.CurrentProtocol.BackfillNoDispense;
        }

        private void Backfill_MouseEnter(object sender, MouseEventArgs e)
        {
            // Opens the backfill popup next to the icon on hover, not on click.
            Globals.MainWindow.BackfillContainer.OpenRelative(BackfillIcon);
        }

        private void PlateView_MouseEnter(object sender, MouseEventArgs e)
        {
            Globals.MainWindow.PlateViewContainer.OpenRelative(PlateViewIcon);
        }

        private void MoreFluidInfoMI_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null) return;
            // Copies the item's check state into the global setting that the context menu reads on
            // its next opening.
            Globals.Properties.MoreFluidInfo = mi.IsChecked;
        }
    }
}
