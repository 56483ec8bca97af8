/*
 * Sets up the application's ribbon bar and handles its clicks. The constructor fills the unit
 * galleries and shows or hides groups based on cassettes, feature flags, access level, templates
 * and the simulate setting. One context menu is shared by the ribbon and its tabs; its first item
 * is ticked to match the ribbon's minimized state. Other handlers change global state, such as
 * forced simulation, demo pause and shake settings, and keep the matching controls in step with
 * it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Xps;

namespace Bridelor
{
    public partial class BridelorRibbon : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// A single static logger is shared by all instances. Menu actions are recorded through it
        /// under the "User" name.
        /// </summary>
        private static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

        public BridelorRibbon ()
        {
            // This must run before any named ribbon element below is touched, because it creates
            // those elements from the XAML.
            InitializeComponent();
            MRU.Initialize(this);
            VolUnitsRGC.ItemsSource = Units.VolumeUnits; 

            MolarityConcUnitsRGC.ItemsSource = Units.MolarityConcentrationUnits;

            MassConcUnitsRGC.ItemsSource = Units.MassConcentrationUnits;

            #region Prioritize SF

            // The prioritize group is shown only when at least one cassette is in
            // Cassette.SF_Cassettes.
            if (Cassette.SF_Cassettes.Count > 0)
            {
                PrioritizeSFGroup.Visibility = Visibility.Visible;
            }
            else
            {
                PrioritizeSFGroup.Visibility = Visibility.Collapsed;
            }

            #endregion



            #region Cell

            // Both cell groups depend on the COUNTED_CELL feature. The advanced group also needs
            // Developer access or higher, so a lower access level sees only the protocol group.
            if (Globals.FeatureEnabled("COUNTED_CELL"))
            {
                Protocol_CellGroup.Visibility = Visibility.Visible;
                if (Globals.AccessLevel >= AccessLevels.Developer)
                    Advanced_CellGroup.Visibility = Visibility.Visible;
                else
                    Advanced_CellGroup.Visibility = Visibility.Collapsed;
            }
            else
            {
                Protocol_CellGroup.Visibility = Visibility.Collapsed;
                Advanced_CellGroup.Visibility = Visibility.Collapsed;
            }

            #endregion



            #region Context Menu

            SetContextMenus();

            Ribbon.ContextMenuOpening += BridelorRibbon_ContextMenuOpening;

            #endregion



            #region Template

            // This branch can only show the button, never hide it, so without templates the button
            // keeps its XAML visibility.
            if (Templates.HaveTemplates)
                OpenTemplate.Visibility = Visibility.Visible;

            #endregion
            // Called here so the run/simulate buttons match Globals.ForceSimulate as it stands at
            // startup.
            FixSimulateMenus();

            SetPlateHeightBtn.Visibility = Visibility.Visible;

            // Manual files
            D300eManual.Visibility = Visibility.Collapsed;
            D300Manual.Visibility = Visibility.Collapsed;
            D100Manual.Visibility = Visibility.Visible;
            // Each document button stays in the state set above unless its file name text is
            // blank, in which case the button is hidden.
            if (String.IsNullOrWhiteSpace("Single Cell Dispensing Software User Guide.pdf")) { Manual.Visibility = Visibility.Collapsed; }
            if (String.IsNullOrWhiteSpace("")) { MoreFeaturesManual.Visibility = Visibility.Collapsed; }
            if (String.IsNullOrWhiteSpace("D300e Digital Dispenser Operating Manual.pdf")) { D300eManual.Visibility = Visibility.Collapsed; }
            if (String.IsNullOrWhiteSpace("D300 Digital Dispenser Operating Manual.pdf")) { D300Manual.Visibility = Visibility.Collapsed; }
            if (String.IsNullOrWhiteSpace("Single Cell Dispenser Operating Manual.pdf")) { D100Manual.Visibility = Visibility.Collapsed; }
            if (String.IsNullOrWhiteSpace("Dispensing Software Revision History.pdf")) { RevisionDoc.Visibility = Visibility.Collapsed; }
            if (String.IsNullOrWhiteSpace("Garlario Digital Dispenser Service and Support.pdf")) { SupportDoc.Visibility = Visibility.Collapsed; }
        }


        /// <summary>
        /// Every tab gets the same ContextMenu instance as the ribbon. If the resource is not
        /// found, the cast yields null and the ribbon and tabs get no menu.
        /// </summary>
        private void SetContextMenus()
        {
            ContextMenu cm = this.TryFindResource("SimpleContextMenu") as ContextMenu;
            Ribbon.ContextMenu = cm;
            foreach (var item in Ribbon.Items)
            {
                if (item is RibbonTab)
                    (item as RibbonTab).ContextMenu = cm;
            }
        }

        private void BridelorRibbon_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Right-clicks on anything other than the ribbon or a tab, such as a button inside a
            // group, are marked handled. This stops the shared menu from opening there.
            bool isValid = e.Source is Ribbon || e.Source is RibbonTab;
            if (!isValid)
            {
                e.Handled = true;
                return;
            }

            FrameworkElement fe = e.Source as FrameworkElement;
            // The menu's first entry is taken to be the minimize toggle. Its tick is refreshed
            // each time the menu opens, so it matches Ribbon.IsMinimized even after other code
            // changes it.
            MenuItem mi = fe.ContextMenu.Items[0] as MenuItem;
            if (mi == null)
                return;
            mi.IsChecked = Ribbon.IsMinimized;
        }

        public void MinimizeRibbonToggle()
        {
            Ribbon.IsMinimized = !Ribbon.IsMinimized;
        }

        private void ShakePerFluid_Click(object sender, RoutedEventArgs e)
        {
        }

        private void PrioritizeSF_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ShakePerWell_Click(object sender, RoutedEventArgs e)
        {
            bool p = (sender as CheckBox).IsChecked.Value;

            // Yes applies the new setting to every current plate. No keeps the checkbox change but
            // leaves the plates as they are. Cancel, or closing the box, puts the checkbox back to
            // its old value.
            MessageBoxResult msgBoxresult = MessageBox.Show("Update all plates with the new shake setting?", "Shake During Dispense", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            switch (msgBoxresult)
            {
                case MessageBoxResult.Yes:
                    foreach (Plate plate in Globals.CurrentPlates)
                        plate.DontShake = !p;
                    break;

                case MessageBoxResult.No:
                    break;

                case MessageBoxResult.Cancel:
                default:
                    (sender as CheckBox).IsChecked = !p;
                    break;
            }
        }

        private void ForceSimulateCB_Run_Click(object sender, RoutedEventArgs e)
        {
            // Choosing this item in the Run menu switches the ribbon into forced simulation.
            // Marking the event handled keeps the click from also reaching the split button.
            Globals.ForceSimulate = true;
            FixSimulateMenus();
            e.Handled = true;
        }
        private void ForceSimulateCB_Sim_Click(object sender, RoutedEventArgs e)
        {
            Globals.ForceSimulate = false;
            FixSimulateMenus();
            e.Handled = true;
        }
        public void FixSimulateMenus()
        {
            // Both checkboxes show the same flag. The two split-button visibilities are opposites,
            // so exactly one of Run and Sim is visible.
            ForceSimulateCB_Run.IsChecked = ForceSimulateCB_Sim.IsChecked = Globals.ForceSimulate;
            RunSplitButton.Visibility = Globals.ForceSimulate ? Visibility.Collapsed : Visibility.Visible;
            SimSplitButton.Visibility = Globals.ForceSimulate ? Visibility.Visible : Visibility.Collapsed;
        }
        private void Park_Click(object sender, RoutedEventArgs e)
        {
            Device.ParkPlate(true);
        }
        #region Start Up / Close / Quit


        private void Close_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Close (menu) clicked");
            Globals.MainWindow.Close();
        }


        private void MRU_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
                return;
            // The button's Tag is passed to MRU unchanged. Then the file menu is closed.
            MRU.Clicked(btn.Tag);
            FileMenu.IsDropDownOpen = false;
        }
        private void FileMenu_KeyDown(object sender, KeyEventArgs e)
        {
            // The drop-down closes and the key is consumed only when MRU reports that it handled
            // the key.
            if (MRU.KeyDown(e))
            {
                FileMenu.IsDropDownOpen = false;
                e.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// Space works only in demo mode and flips PauseDemoMode. The flag changes before the
        /// message box appears, so the pause is already in effect while the box is open.
        /// </summary>
        public static void SpaceBarPressed(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Space) && (!Globals.PauseDemoMode) && Globals.DemoMode)
            {
                Globals.PauseDemoMode = true;
                MessageBox.Show("Demo mode is paused. Press OK to continue.", "Demo Mode Paused", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if ((e.Key == Key.Space) && (Globals.PauseDemoMode) && Globals.DemoMode)
            {
                Globals.PauseDemoMode = false;
                MessageBox.Show("Demo mode is un-paused. Press OK to continue.", "Demo Mode Un-Paused", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public void UpdateSourceBindings()
        {
            ProtocolLabelTB.UpdateSourceBinding();
            ShakeDurationTB.UpdateSourceBinding();
            ShakeThresholdTB.UpdateSourceBinding();
        }

        public static void UpdateLastRun()
        {
            // The check covers calls made before the main window has a ribbon.
            if (Globals.MainWindow.TheRibbon != null)
            {
                // This is static so that report code can call it without a ribbon reference. It
                // reaches the single ribbon through the main window instead.
                Globals.MainWindow.TheRibbon.LastRun_Click_Btn.IsEnabled = Reports.IsValid;
            }
        }

        private void LastRun_Click(object sender, RoutedEventArgs e)
        {
            // Reports.IsValid is checked again here because the enabled state of the button is
            // refreshed only when UpdateLastRun is called.
            if (Reports.IsValid)
            {
                Globals.RunEx.Visibility = Visibility.Visible;
                Globals.RunEx.PostEx.Show();
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call means raising the event with no subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
