/*
 * Pause dialog for a dispensing run, shown modally by the static ShowBlocking, which reports
 * Continue or Cancel through the static Result. On load the window reads run state from RunUX to
 * decide which extra controls apply. The user may move the plate to the load position, cancel
 * filled heads, resume or abort. Resuming after the plate moved re-initialises the plate through
 * Device and finishes in the ResumeBtn_continue callback. Heads cancelled while dispensing set
 * CancelCurrentDispense, and the current dispense is aborted only on a path that continues the
 * run.
 */
using log4net;
using System.Collections.Generic;
using System.Windows;

namespace Bridelor
{
    public partial class RunPauseWindow : DraggableWindow
    {
        /// <summary>
        /// Non-null only from construction until close inside ShowBlocking; IsShowing reads it.
        /// </summary>
        static RunPauseWindow Singleton = null;
        static Results Result;
        /// <summary>
        /// Static; cleared by ShowBlocking at the start of each pause, so a cancel made through
        /// Edit Fluids applies only to the pause in which it was made.
        /// </summary>
        static bool CancelCurrentDispense = false;
        /// <summary>
        /// Set once the plate is sent to the load position. From then on every resume
        /// re-initialises the plate, including after a Retry.
        /// </summary>
        bool PlateWasMoved = false;
        List<int> SkippableHeads;

        //--------------------------------------------------------------------------------------------
        public RunPauseWindow()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
            Result = Results.None;
        }

        //--------------------------------------------------------------------------------------------
        public bool ShowAqueousWarning { get; private set; }
        public bool ShowPlateVisible { get; private set; }  // There is a plate in the dispenser
        public bool EditFluidsVisible { get; private set; }  // There are some filled heads
        public bool ShowExtrasRegion { get; private set; }

        //--------------------------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this);

            ShowAqueousWarning = RunUX.Singleton.RunIncludesAqueous;
            ShowPlateVisible = RunUX.Singleton.PlateIsLoaded;

            string templateStr = "S.Pause.DispenseMsg";
            // The dispense message is replaced only when a plate is loaded and fluid has gone onto
            // it since loading; otherwise the XAML text remains.
            if (RunUX.Singleton.PlateIsLoaded && RunUX.Singleton.FluidDispensedSincePlateLoad)
            {
                this.FluidDispenseMessage.Text = UILocalization.GetStringWithParameter(templateStr,
                    RunUX.Singleton.CurrentPlate.RunLabel, false);
            }

            // These are the heads that can be cancelled. Edit Fluids is offered only when there is
            // at least one, and the extras region appears when either the plate control or the
            // fluid control applies.
            SkippableHeads = RunUX.FilledWithSubsplitsHeads();
            EditFluidsVisible = SkippableHeads.Count > 0;
            ShowExtrasRegion = ShowPlateVisible || EditFluidsVisible;
        }

        //--------------------------------------------------------------------------------------------
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            Utils.CenterRelative(this);
        }

        //--------------------------------------------------------------------------------------------
        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (PlateWasMoved)
            {
                // The screen is obscured under the PAUSE id while the device re-initialises the
                // plate, and control resumes in ResumeBtn_continue with the device return code.
                Obscure.Begin(OBID.PAUSE, null, ObscureGrid);
                var plate = RunUX.Singleton.CurrentPlate;
                Device.InitPlate(plate.PlateType.DLLName, plate, ResumeBtn_continue);
            }
            else
            {
                // Resume as-is
                Result = Results.Continue;
                CheckToAbortDispense();
                Event.LogGxP("DISPENSING", "CONTINUE", "RUN", "User has resumed paused run");
                Close();
            }
        }

        //-----------------------------------------------------------------------------------------
        private void ResumeBtn_continue(object o)
        {
            int deviceReturn = (int)o;

            Result = Results.None;

            // CheckDeviceReturn turns the int return code into Retry, Abort or a go-ahead.
            RunUX.ContinueOpts opts = RunUX.CheckDeviceReturn(deviceReturn, "S.Run.PlateLoadError",
                true, false, ObscureGrid);

            if (opts == RunUX.ContinueOpts.Retry)
            {
                // On Retry only the obscuring is lifted and the window stays open, so the user can
                // press Resume again.
                Obscure.End(OBID.PAUSE);
            }
            else if (opts == RunUX.ContinueOpts.Abort)
            {
                Result = Results.Cancel;
                Close();
            }
            else
            {
                Result = Results.Continue;
                CheckToAbortDispense();
                Close();
            }
        }

        //--------------------------------------------------------------------------------------------
        private void CheckToAbortDispense()
        {
            // Reached only from the Continue paths; AbortBtn_Click does not call this method.
            if (CancelCurrentDispense)
                Device.AbortDispenseOnly();
        }

        //--------------------------------------------------------------------------------------------
        private void AbortBtn_Click(object sender, RoutedEventArgs e)
        {
            Event.LogGxP("DISPENSING", "ABORT", "RUN", "Run was aborted");
            Result = Results.Cancel;
            Close();
        }

        //--------------------------------------------------------------------------------------------
        private void ShowPlateBtn_Click(object sender, RoutedEventArgs e)
        {
            PlateWasMoved = true;
            Device.GotoPlateLoadPosition();
        }

        //--------------------------------------------------------------------------------------------
        private void EditFluidsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SkippableHeads.Count < 1)
                return;

            List<int> Responses = CancelFluidWindow.ShowBlocking(RunUX.CurrentCassetteHeadInfo,
                SkippableHeads);

            // An empty list means the user cancelled nothing.
            if (Responses.Count < 1)
                return;

            foreach (int ID in Responses)
            {
                // A true return means that head was dispensing. A single such head keeps the flag
                // set for the rest of this pause.
                if (RunUX.CancelFilledHead(ID, true) == true)
                {
                    // User Cancelled the head while it was dispensing.
                    CancelCurrentDispense = true;
                }
            }
        }

        //--------------------------------------------------------------------------------------------
        static public Results ShowBlocking()
        {
            // The scrim id is ended in finally, so the obscuring is removed whether or not the
            // dialog throws.
            int scrim = Obscure.Begin();

            Result = Results.None;
            CancelCurrentDispense = false;
            // Exceptions from creating or showing the window are caught and dropped, and the
            // caller then gets whatever Result holds, None if nothing set it.
            try
            {
                Singleton = new RunPauseWindow();
                Singleton.Owner = Globals.MainWindow;
                Singleton.ShowDialog();
            }
            catch { }
            finally
            {
                Singleton = null;
                Obscure.End(scrim);
            }

            return Result;
        }

        static public bool IsShowing
        {
            get { return Singleton != null; }
        }

        private static ILog logger = LogManager.GetLogger("Debug");
        private static ILog user_logger = LogManager.GetLogger("User");
    }
}
