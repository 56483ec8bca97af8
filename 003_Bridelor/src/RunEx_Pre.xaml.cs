/*
 * Shows the pre-dispense panel of the run view and passes the user's choices (cancel,
 * surfactant-free and D4 options, fluid shaking, settings, fluid notes, start) to the shared RunUX
 * singleton and to Globals, which hold the run state. Show binds the load list to
 * RunUX.Singleton.LoadFluids and makes this panel the only one of the three run panels that is
 * visible. After the settings dialog, the planning flags are reloaded from Globals and the current
 * protocol before the run state is refreshed.
 */
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for RunEx_Pre.xaml
    /// </summary>
    public partial class RunEx_Pre : UserControl
    {
        /// <summary>
        /// Records user actions at debug level under the "User" logger name.
        /// </summary>
        private static readonly ILog user_logger = LogManager.GetLogger("User");

        public RunEx_Pre()
        {
            InitializeComponent();
            // Hidden keeps the checkbox's layout space, unlike Collapsed.
            PrioritizeSurfactantFreeCassettesCB.Visibility = Visibility.Hidden;
        }
        private void CloseIcon_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Exit Run view (user)");
            // The cancel is written to the GxP event log before the run view is left, noting that
            // nothing was dispensed.
            Event.LogGxP("DISPENSING", "CANCEL", "RUN", "User has cancelled run without any dispensing");
            RunUX.ExitRun();
        }

        private void Prioritize_SF_CB_Click(object sender, RoutedEventArgs e)
        {
            // Copies the singleton's surfactant-free planning flag into the current protocol
            // before RunUX.SFUseChanged reacts to the change.
            Globals.CurrentProtocol.PrioritizeSurfactantFreeCassettes = RunUX.Singleton.PlanUsingSurfactantFreeCassettes;
            RunUX.SFUseChanged();
        }

        private void Use_D4_CB_Click(object sender, RoutedEventArgs e)
        {
            RunUX.D4UseChanged();
        }

        private void Shake_Fluids_CB_Click(object sender, RoutedEventArgs e)
        {
            // Strong warnings are checked again only when the run includes aqueous fluids.
            if (RunUX.Singleton.RunIncludesAqueous)
            {
                RunUX.CheckStrongWarnings();
            }
        }

        private void ShakeWellsCB_Click(object sender, RoutedEventArgs e)
        {
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Settings from Run view (user)");
            Utils.WriteToConsole("Settings from Run view");
            SettingsWindow.ShowBlocking(SettingsWindow.Sections.Reports);
            // These lines run after the settings dialog and re-read values from Globals and the
            // protocol, so changes made there reach the run plan; both high-volume flags take the
            // same bulk-cassette default.
            RunUX.Singleton.PlanUsingHighVolCassettes = Globals.DefaultUseBulkCassettes;
            RunUX.Singleton.PlanUsingHighVolCellCassettes = Globals.DefaultUseBulkCassettes;
            RunUX.Singleton.PlanUsingSurfactantFreeCassettes = Globals.CurrentProtocol.PrioritizeSurfactantFreeCassettes;
            // The backfill-order event is broadcast before RefreshRunState redraws the run.
            Globals.SendGlobalEvent(GlobalEvents.BackfillOrderChange);
            RunUX.RefreshRunState();
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Start Dispense (user)");
            RunUX.StartDispense();
        }
        

        private void FluidNotesBtn_Click(object sender, RoutedEventArgs e)
        {
            FluidNotesWindow.ShowBlocking(RunUX.Singleton.FluidsForNotes, RunUX.Singleton.FluidNotes);
            // Each load fluid's extra tooltip text is refreshed from RunUX.GetFluidNote, so notes
            // edited in the dialog appear in the list.
            foreach (var flda in RunUX.Singleton.LoadFluids)
            {
                flda.MoreToolTip = RunUX.GetFluidNote(flda.Fluid);
            }
        }

        public void Show()
        {
            LoadList.ItemsSource = RunUX.Singleton.LoadFluids;


            // Exactly one of the three run panels is left visible.
            Globals.RunEx.PreEx.Visibility = Visibility.Visible;
            Globals.RunEx.MainEx.Visibility = Visibility.Hidden;
            Globals.RunEx.PostEx.Visibility = Visibility.Hidden;
        }


    }
}
