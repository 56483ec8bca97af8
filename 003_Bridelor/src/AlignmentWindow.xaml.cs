/*
 * Runs a five-page alignment wizard. The pages are load, validate, fluid, dispense and adjust, and
 * between them the wizard dispenses a fixed volume into a plate's corner wells, applies the user's
 * adjustment and can loop back to dispense again. SelectPage stores the page index, highlights the
 * matching chevron, shows the matching grid and calls that page's update method. Device calls take
 * continuation callbacks, and those callbacks re-enter the page update methods. The cassette and
 * the plate each carry a LoadStates value that the load and validate pages read and advance. The
 * dispense runs on a worker thread and posts its result back to the dispatcher, and debug
 * simulation replaces device callbacks with DispatcherTimer delays.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using log4net;

using HPD;
using static HPD.D100;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for AlignmentWindow.xaml
    /// </summary>
    public partial class AlignmentWindow : DraggableWindow
    {
        /// <summary>
        /// Volume written into each filled well by CreateDispense.
        /// </summary>
        private const double DispenseVolume = 30;

        /// <summary>
        /// Built by CreateDispense when the fluid page opens. Element 0 and its SplitData[0] are
        /// read both for the volume estimate and by the dispense thread, so the fluid page must run
        /// before any dispense.
        /// </summary>
        private DHDispenseData[] DispenseData = null;

        private static ILog logger = LogManager.GetLogger("Debug");
        /// <summary>
        /// Stamped when Next is pressed on the fluid page and passed to the hardware Dispense call,
        /// including repeat dispenses started from the adjust page.
        /// </summary>
        private DateTime LoadTime;
        private WellPlate AdjustPlate;
        /// <summary>
        /// Current page index. It indexes the children of Chevrons and Pages directly, so the page
        /// constants must match their child order.
        /// </summary>
        private int Page = 0;

        /// <summary>
        /// Normal progression is Initial, then Waiting once the part is homed, then Validating
        /// while the device checks it, then Ready or Error. An Error sends the load page back to
        /// homing, which resets the state to Waiting.
        /// </summary>
        private enum LoadStates { Initial, Waiting, Validating, Ready, Error }

        private LoadStates CassetteState = LoadStates.Initial;
        private LoadStates PlateState = LoadStates.Initial;

        private Cassette LoadedCassette = null;

        /// <summary>
        /// Index of the first head reported Good, or -1 until a cassette validates. The fluid page
        /// uses it for the selected item and the LED.
        /// </summary>
        private int good_idx = -1;

        /// <summary>
        /// Set during validation and reported by ValidatePageUpdate once both parts have finished
        /// validating.
        /// </summary>
        private Errors CassetteError;
        private int PlateError;

        // DEBUG_SIMULATING ... If true, don't wait to get cassette or plate
        private static bool DebugSimulating = false;

        /// <summary>
        /// Kept as fields so the same delegate instances added before a dispense can be removed in
        /// AlignDispense_complete.
        /// </summary>
        private Device.DispenseEventHandler EventHandlerDelegate;
        private Device.DispenseSuspendEventHandler SuspendHandlerDelegate;

        // our "timer" to use when simulating/debugging ... just uses a given delay time, without knowing about the device
        private DispatcherTimer SimulateTimer = new DispatcherTimer();

        // ***** Contstants defining Page id
        private const int LoadPage = 0;
        private const int ValidatePage = 1;
        private const int FluidPage = 2;
        private const int DispensePage = 3;
        private const int AdjustPage = 4;
        // ***** 

        public AlignmentWindow(WellPlate AdjustPlate)
        {
            InitializeComponent();

            // The debug flag also turns on Device.BypassAll, which EndClose turns off again.
            DebugSimulating = Device.BypassAll = Utils.SpecialDebug("a");

            this.AdjustPlate = AdjustPlate;

            PlateHeightBtn.Visibility = Visibility.Visible;

            // Created once so that each subscribe and unsubscribe uses the same instance.
            EventHandlerDelegate = new Device.DispenseEventHandler(DispenseEventHandler);
            SuspendHandlerDelegate = new Device.DispenseSuspendEventHandler(DispenseSuspendEventHandler);
        }

        protected void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this);

            PlateMsg.Text = UILocalization.GetStringWithParameter("S.A1.PlateMsg", AdjustPlate.WellQty);

            AdjustCluster.AdjustWellPlate = AdjustPlate;
        }

        protected void Window_ContentRendered(object sender, EventArgs e)
        {
            // Starting at the load page only after rendering means the first device calls, such as
            // pogo homing, happen once the window is drawn.
            SelectPage(LoadPage);
        }

        protected void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // During a dispense, cancel goes through the abort chain, which ends in BeginClose. On
            // other pages the window closes directly.
            if (Page == DispensePage)
            {
                AbortAlign();
            }
            else
            {
                BeginClose();
            }
        }

        protected void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Page == FluidPage)
            {
                LoadTime = DateTime.Now;
            }

            // On the last page the Next button is relabelled Close and ends the wizard instead of
            // advancing.
            if (Page == AdjustPage)
            {
                BeginClose();
            }
            else
            {
                SelectPage(Page + 1);
            }
        }

        //
        // Close stuff
        //
        bool IsClosing = false;

        private void BeginClose()
        {
            // Cancel, device errors, aborts and the final Close can each reach here. The flag
            // stops a second MoveToCompletionStates request while the first is still running.
            if (IsClosing) return;
            IsClosing = true;

            // The overlay covers the window while the device moves and is removed in EndClose.
            Obscure.Begin(OBID.ALIGN, null, ObscureGrid, false);

            Device.LEDOff();
            // EndClose runs as the callback once the device has reached its completion states, so
            // the window closes only after the hardware has settled.
            Device.MoveToCompletionStates(EndClose);
        }

        private void EndClose()
        {
            Device.BypassAll = false;

            Obscure.End(OBID.ALIGN);
            Close();
        }

        private void ShowErrorAndClose(bool DontClose = false)
        {
            // DontClose true (used by Adjust) shows the device error but keeps the window open.
            Message.ShowError(Errors.Device, ObscureGrid);

            if (!DontClose)
            {
                BeginClose();
            }
        }

        //
        // Page changes
        //
        private void SelectPage(int page)
        {
            Page = page;

            // Index i counts every child, so a non-chevron child still takes up a position and is
            // skipped. Chevron i lines up with page i.
            for (int i = 0; i < Chevrons.Children.Count; ++i)
            {
                if (Chevrons.Children[i] is ChevronSegment cs)
                {
                    cs.Highlighted = (i == Page);
                }
            }

            for (int i = 0; i < Pages.Children.Count; ++i)
            {
                if (Pages.Children[i] is Grid p)
                {
                    p.Visibility = (i == Page) ? Visibility.Visible : Visibility.Hidden;
                }
            }

            // Every page starts with Next visible but disabled and Cancel relabelled. Each page's
            // update method then enables or hides controls as it needs.
            NextBtn.Visibility = Visibility.Visible;
            NextBtn.IsEnabled = false;
            CancelBtnTB.Text = UILocalization.GetString("S.Cancel");

            switch (Page)
            {
                case LoadPage:
                LoadPageUpdate();
                break;

                case ValidatePage:
                ValidatePageUpdate();
                break;

                case FluidPage:
                FluidPageUpdate();
                break;

                case DispensePage:
                DispensePageUpdate();
                break;

                case AdjustPage:
                AdjustPageUpdate();
                break;
            }
        }
        //
        // Loading
        //
        private bool StateIsWaitingOrReady(LoadStates state)
        {
            // The load page treats Waiting and Ready alike: the part is homed and physically
            // present, whether or not it has been validated.
            return (state == LoadStates.Waiting || state == LoadStates.Ready);
        }

        private bool StateIsReadyOrError(LoadStates state)
        {
            return (state == LoadStates.Ready || state == LoadStates.Error);
        }

        private void CreateDispense()
        {
            // PLA-3863 Use cassette family for both volumes
            PlateFluidData FluidData = new PlateFluidData(AdjustPlate.Cols, AdjustPlate.Rows)
            {
                CasFamily = Device.Map(LoadedCassette.Family),
                AllowD1 = true,
                PlateNumber = 0,
                FluidNumber = 0,
                FluidClassIndex = 0,
            };

            // Steps by Rows-1 so only the first and last rows get a drop. For a 96-well plate
            // (8x12) rows 0 and 7 and columns 0 and 11 are filled, giving the four corner wells.
            // With Rows or Cols of 1 the step is one, so that single row or column is filled.
            for (int row = 0; row < AdjustPlate.Rows; row += Math.Max(1, AdjustPlate.Rows - 1))
            {
                // WellVolume is indexed [col, row].
                for (int col = 0; col < AdjustPlate.Cols; col += Math.Max(1, AdjustPlate.Cols - 1))
                {
                    FluidData.WellVolume[col, row] = DispenseVolume;
                }
            }

            PlateFluidData[] FluidDispenseData = new PlateFluidData[] { FluidData };

            // Converts the per-well fluid map into per-head dispense data, and the dispense and
            // volume code read only the first entry.
            DispenseData = Device.Singleton.FormatDispenseData(FluidDispenseData, FluidPriority.NoDataChange, DHPriority.OK);
        }

        /// <summary>
        /// Usually runs twice. The first call homes the pogo and starts stage homing, then returns.
        /// HomeStage_continue sets the plate to Waiting and calls this again, and that second call
        /// shows the content and enables Next.
        /// </summary>
        private void LoadPageUpdate()
        {
            // Content stays hidden until both parts are homed.
            Page0Content.Visibility = Visibility.Hidden;

            string Needed = "T1 or D1";
            string prompt = "";
            // The suffix picks a different localized text. With plate Ready and cassette Error
            // after a failed validation, the keys become S.A1.Load1c and S.A1.Load2c, asking only
            // for the cassette. With both or neither Ready the plain keys are used.
            if (CassetteState != LoadStates.Ready && PlateState == LoadStates.Ready)
            {
                prompt = "c";
            }
            else if (PlateState != LoadStates.Ready && CassetteState == LoadStates.Ready)
            {
                prompt = "p";
            }

            LoadMsg1.Text = UILocalization.GetStringWithParameters("S.A1.Load1" + prompt, Needed, AdjustPlate.WellQty);
            LoadMsg2.Text = UILocalization.GetStringWithParameter("S.A1.Load2" + prompt, Needed);

            // Pogo homing is synchronous. A nonzero result shows a device error and starts
            // closing, so the rest of the load page is skipped.
            if (!StateIsWaitingOrReady(CassetteState))    // Home pogo first
            {
                if (HomePogoFailed())     //close on failure
                {
                    return;
                }

                CassetteState = LoadStates.Waiting;
            }

            // Stage homing is asynchronous. Returning here keeps Next disabled until
            // HomeStage_continue re-enters this method.
            if (!StateIsWaitingOrReady(PlateState))   // Home peltier
            {
                Device.HomeStage(HomeStage_continue);
                return;
            }

            Page0Content.Visibility = Visibility.Visible;
            NextBtn.IsEnabled = (StateIsWaitingOrReady(CassetteState) && StateIsWaitingOrReady(PlateState));
        }

        private void HomeStage_continue()
        {
            // In simulation the device state is ignored so the wizard can advance without
            // hardware.
            if (Device.State != Device.DeviceStates.OK && !DebugSimulating)
            {
                ShowErrorAndClose(false);
                return;
            }

            PlateState = LoadStates.Waiting;

            LoadPageUpdate();
        }

        private bool HomePogoFailed()
        {
            if (Device.PogoHome() != 0)
            {
                ShowErrorAndClose(false);
                return true;
            }

            return false;
        }

        private void PlateHeightBtn_Click(object sender, RoutedEventArgs e)
        {
            PlateHeightWindow.ShowBlocking(this.ObscureGrid, false, false);
        }
        //
        // Validate
        //
        private void ValidatePageUpdate()
        {
            // Re-entered after each validation callback. It validates the cassette first and the
            // plate second, one at a time. For example, with both Waiting it starts the cassette
            // check; the callback sets Ready and re-enters, which starts the plate check; the
            // second callback sets Ready, and this call advances to the fluid page.
            NextBtn.Visibility = Visibility.Collapsed;
            UpdateVisualStates();

            if (CassetteState == LoadStates.Ready && PlateState == LoadStates.Ready)
            {
                SelectPage(Page + 1);
                return;
            }

            // Errors are reported only after both parts have finished. A cassette Error with the
            // plate still Waiting falls through to validate the plate first.
            if (StateIsReadyOrError(CassetteState) && StateIsReadyOrError(PlateState))
            {
                if (CassetteState == LoadStates.Error)
                {
                    logger.Error("Cassette error " + CassetteError.ToString());

                    if (CassetteError == Errors.WrongCassetteType)
                    {
                        Message.ShowErrorWithParameters(CassetteError, new object[] { "T1 or D1" });
                    }
                    else
                    {
                        Message.ShowError(CassetteError, ObscureGrid);
                    }
                }

                if (PlateState == LoadStates.Error)
                {
                    string DialogTitle;
                    string DialogText;

                    RunUX.GetErrorStrings(PlateError, out DialogTitle, out DialogText);

                    if (string.IsNullOrEmpty(DialogText))
                    {
                        DialogText = DialogTitle;
                    }

                    DialogTitle = UILocalization.GetString("S.Run.PlateLoadError");
                    logger.Error(DialogText);
                    Message.ShowErrorDialog("S.Run.DevError", DialogTitle, DialogText, ObscureGrid, "");
                }

                // Returning to the load page re-homes only the parts in Error and resets them to
                // Waiting. A part that is already Ready keeps its state.
                SelectPage(LoadPage);
                return;
            }

            if (CassetteState == LoadStates.Waiting)
            {
                CassetteState = LoadStates.Validating;
                UpdateVisualStates();

                if (DebugSimulating)
                {
                    SimulateTimer.Interval = TimeSpan.FromSeconds(2);
                    // The handler is detached again in the tick, so the shared timer does not
                    // later fire a handler from an earlier step.
                    SimulateTimer.Tick += SimulateValidateCassette_Tick;
                    SimulateTimer.Start();
                    return;
                }

                Device.InitDispenseheads(InitDispenseheads_continue);
                return;
            }

            if (PlateState == LoadStates.Waiting)
            {
                PlateState = LoadStates.Validating;
                UpdateVisualStates();

                if (DebugSimulating)
                {
                    SimulateTimer.Interval = TimeSpan.FromSeconds(2);
                    SimulateTimer.Tick += SimulateValidatePlate_Tick;
                    SimulateTimer.Start();
                    return;
                }

                Device.InitPlate(AdjustPlate.DLLName, null, PlateValidate_continue);
                return;
            }
        }

        private void SimulateValidateCassette_Tick(object sender, EventArgs e)
        {
            SimulateTimer.Stop();
            SimulateTimer.Tick -= SimulateValidateCassette_Tick;

            // Simulated results: error 0 and type StandardVol, which passes the accepted-type
            // check.
            InitDispenseheads_continue(0, Device.DHType.StandardVol, new List<int>() { -202, -202, 201, 201, 201, 201, 201, 201 });
        }

        private void SimulateValidatePlate_Tick(object sender, EventArgs e)
        {
            SimulateTimer.Stop();
            SimulateTimer.Tick -= SimulateValidatePlate_Tick;

            PlateValidate_continue(0);
        }

        private void InitDispenseheads_continue(int Error, Device.DHType LoadedCassetteType, List<int> DHStatus)
        {
            // Cleared before each analysis so an error from a previous attempt does not carry
            // over.
            CassetteError = Errors.NO_ERROR;

            if (Error != 0)
            {
                // A nonzero init result is treated as a device failure and closes the window
                // rather than returning to the load page.
                ShowErrorAndClose(false);
                return;
            }

            // Fills LoadedCassette and the per-head states used below.
            NewCassetteStates primestate = Cassette.AnalyzeCassetteState(LoadedCassetteType, out LoadedCassette, DHStatus,
                out List<HeadStates> headstates, FluidCV);

            // The checks run in order and a later match overwrites an earlier code. For example, a
            // type outside the accepted list replaces NoCassette or UnsupportedCassette with
            // WrongCassetteType.
            if (primestate == NewCassetteStates.NoIDRead)
            {
                CassetteError = Errors.NoCassette;
            }

            if (primestate == NewCassetteStates.UnsupportedType || LoadedCassette == null)
            {
                CassetteError = Errors.UnsupportedCassette;
            }

            Device.DHType[] DispenseTypes = new Device.DHType[] { Device.DHType.StandardVol, Device.DHType.StandardVolSF, Device.DHType.HighVol, Device.DHType.HighVolSF };

            if (!Array.Exists(DispenseTypes, dh_type => dh_type == LoadedCassetteType))
            {
                logger.Warn("LoadedCassetteType " + LoadedCassetteType.ToString() + " not in accepted list");
                CassetteError = Errors.WrongCassetteType;
            }

            // NoGoodHead is set only when no other error was found.
            if (CassetteError == Errors.NO_ERROR && primestate == NewCassetteStates.AllUsedOrBad)
            {
                CassetteError = Errors.NoGoodHead;
            }

            if (CassetteError == Errors.NO_ERROR)
            {
                // Picks the first Good head and marks every other head blocked in FluidCV. For
                // head states [Used, Good, Good], good_idx becomes 1 and head 0 is blocked.
                good_idx = -1;
                for (int i = 0; i < headstates.Count; ++i)
                {
                    if (headstates[i] == HeadStates.Good)
                    {
                        if (good_idx < 0)
                        {
                            good_idx = i;
                        }
                    }
                    else
                    {
                        FluidCV.ShowBlocked(i);
                    }
                }

                CassetteState = LoadStates.Ready;
            }

            if (CassetteError != Errors.NO_ERROR)
            {
                CassetteState = LoadStates.Error;
                UpdateVisualStates();

                // The pogo is re-homed after a cassette error before the error is reported.
                if (HomePogoFailed())     //close on failure
                {
                    return;
                }
            }

            ValidatePageUpdate();
        }

        private void PlateValidate_continue(object o)
        {
            PlateError = (int)o;

            // -1000 and -1 are handled as device failures that close the window. 0 means the plate
            // is valid. Any other value becomes a plate error that ValidatePageUpdate turns into a
            // dialog through RunUX.GetErrorStrings.
            if (PlateError == -1000 || PlateError == -1)
            {
                ShowErrorAndClose(false);
                return;
            }

            if (PlateError == 0)
            {
                PlateState = LoadStates.Ready;
            }
            else
            {
                PlateState = LoadStates.Error;
                UpdateVisualStates();
            }

            ValidatePageUpdate();
        }

        #region Visual State Updaters
        //
        // Load status stuff
        //
        private void UpdateVisualState(LoadStates state, TextBlock tb)
        {
            string status = null;
            Brush backbrush = null;
            
            switch (state)
            {
                case LoadStates.Waiting:
                status = "S.Waiting";
                backbrush = Brushes.LightSkyBlue;
                break;

                case LoadStates.Validating:
                status = "S.Validating";
                backbrush = Brushes.Gold;
                break;

                case LoadStates.Ready:
                status = "S.Ready";
                backbrush = Brushes.Lime;
                break;

                case LoadStates.Error:
                status = "S.Error";
                backbrush = Brushes.Tomato;
                break;
            }

            tb.Text = UILocalization.GetString(status);
            tb.Background = backbrush;
        }

        private void UpdateVisualStates()
        {
            UpdateVisualState(CassetteState, CassetteStatusTB);
            UpdateVisualState(PlateState, PlateStatusTB);
        }

        #endregion Visual State Updaters
        //
        // Fluid selection stuff
        //
        private void FluidPageUpdate()
        {
            // Dispense data is rebuilt each time this page opens, from the cassette family that
            // validation just stored.
            CreateDispense();

            FluidCV.SelectedItem = good_idx;

            // Volume shown to the user: the load volume plus four times the dispense total of the
            // first split.
            double VolumeWeNeed = DispenseData[0].TotalVolumeLoad + DispenseData[0].SplitData[0].TotalVolumeDispense * 4;
            FluidVolumeTB.Text = UILocalization.GetStringWithParameter("S.A1.FluidVolume", Utils.Vol2LgVolString(VolumeWeNeed));

            // Lights the head chosen during validation so the user knows where to add fluid.
            Device.LEDSet(good_idx, LoadedCassette);
            NextBtn.IsEnabled = true;
        }
        //
        // Dispense stuff
        //
        private void DispensePageUpdate()
        {
            // Dispense state is cleared first so that AlignDispense_complete sees only the state
            // of this run, including an abort.
            Device.ClearDispenseState();
            Device.LEDOff();
            NextBtn.Visibility = Visibility.Collapsed;

            if (DebugSimulating)
            {
                SimulateTimer.Interval = TimeSpan.FromSeconds(4);
                SimulateTimer.Tick += SimulateDispenseTime_Tick;
                SimulateTimer.Start();
                return;
            }

            // Handlers are attached before the thread starts and removed in
            // AlignDispense_complete. If creating the thread throws, completion is still posted,
            // with -9000, so the handlers are detached and the error path runs.
            Device.DispenseEventHandlers += EventHandlerDelegate;
            Device.DispenseSuspendEventHandlers += SuspendHandlerDelegate;

            try
            {
                System.Threading.Thread DispenseThread = new System.Threading.Thread(AlignDispense_thread);
                DispenseThread.Name = "AlignDispense";
                DispenseThread.Start();
            }
            catch (Exception ex)
            {
                logger.Error("Exception starting Dispense_thread:\n" + Utils.ExceptionString(ex));
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(AlignDispense_complete), -9000);
            }
        }

        // separate function so we can protect against hard exception crash using try/catch
        private void AlignDispense_thread()
        {
            int Error = 0;
            string ErrorMsg = "";

            try
            {
                // Reads the data that CreateDispense built on the fluid page.
                DHDispenseData data = DispenseData[0];

                Error = Device.Singleton.Hw.Dispense(data.SplitData[0], LoadTime, AdjustPlate.DLLName, out ErrorMsg);
                if (!string.IsNullOrEmpty(ErrorMsg))
                {
                    logger.Debug("Error message returned from Dispense():\n" + ErrorMsg);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception running Dispense:\n" + Utils.ExceptionString(ex));
                // The finally block below always posts completion, whether the dispense succeeded,
                // failed or threw. An aborted state or a nonzero error code stops the move to the
                // adjust page.
                Error = Device.UNEXPECTED_ERROR;
            }
            finally
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(AlignDispense_complete), Error);
            }
        }

        private void AlignDispense_complete(object o)
        {
            // Runs on the dispatcher. Handlers are detached first so a finished dispense sends no
            // more events into this window.
            int Error = (int)o;

            Device.DispenseEventHandlers -= EventHandlerDelegate;
            Device.DispenseSuspendEventHandlers -= SuspendHandlerDelegate;

            // DispenseSuspendEventHandler() may have suspended/aborted
            if (Device.DispenseState == Device.DispenseStates.Aborted)
            {
                logger.Debug("Dispense was aborted ... Closing");
                BeginClose();
                return;
            }

            if (Error != 0)
            {
                logger.Error("Dispense failed with error " + Error);
                ShowErrorAndClose(false);
                return;
            }

            // From the dispense page this moves on to the adjust page.
            SelectPage(Page + 1);
        }

        private void SimulateDispenseTime_Tick(object sender, EventArgs e)
        {
            SimulateTimer.Stop();
            SimulateTimer.Tick -= SimulateDispenseTime_Tick;

            AlignDispense_complete(0);
        }


        private void DispenseEventHandler(HPD.D100.HW.DispenseStatusChangedEventArgs e)
        {
        }
        private void DispenseSuspendEventHandler(Device.DeviceSources MessageSource, Device.MessageCategories MessageCategory, string MessageDetail)
        {
            // Only an AbortDispense result acts. Other results leave the dispense running.
            if (Device.DispenseSuspendEventHelper(MessageSource, MessageCategory, MessageDetail) == Device.HandlerResults.AbortDispense)
            {
                AbortAlign();
                return;
            }
        }

        /// <summary>
        /// The abort runs as a callback chain: start, then end, then BeginClose. Each step waits
        /// for the previous device step to finish.
        /// </summary>
        private void AbortAlign()
        {
            Device.AbortDispenseHelperStart(AbortAlign_continue1);
        }

        private void AbortAlign_continue1()
        {
            Device.AbortDispenseHelperEnd(AbortAlign_continue2, DebugSimulating);
        }

        private void AbortAlign_continue2()
        {
            BeginClose();
        }
        //
        // Adjust
        //
        private void AdjustPageUpdate()
        {
            logger.Debug("AdjustPageUpdate");

            // Cancel is hidden on the last page, and Next, relabelled Close, is the only way to
            // finish.
            CancelBtn.Visibility = Visibility.Collapsed;
            NextBtnTB.Text = UILocalization.GetString("S.Close");
            NextBtn.IsEnabled = true;

            // Clears the adjustment entries so each pass starts empty, as Adjust also does after
            // applying a change.
            AdjustCluster.Clear();

            Device.GotoPlateLoadPosition();
        }

        private void AdjustCluster_IsValidChanged(object sender, RoutedEventArgs e)
        {
            // The loop is offered only while the entered adjustment is valid.
            LoopBtn.IsEnabled = AdjustCluster.IsValid;
        }

        private void AdjustCluster_DeviceErrorOccured(object sender, RoutedEventArgs e)
        {
            logger.Error("AdustCluster_DeviceErrorOccured " + Errors.Device.ToString());
            Message.ShowError(Errors.Device, ObscureGrid);
        }

        private void LoopBtn_Click(object sender, RoutedEventArgs e)
        {
            // Applies the adjustment and then, if no failure is being handled, prompts for
            // cleaning and reloads the plate. The callback returns to the dispense page for
            // another pass.
            if (Adjust()) return;

            Message.Show("S.A1.Clean", new List<string> { "S.Continue" }, new List<Results> { Results.Continue }, new List<ButtonStyle> { ButtonStyle.Secondary },
                new List<DefaultCancel> { DefaultCancel.Both }, ObscureGrid);

            Obscure.Begin(OBID.ALIGN, null, ObscureGrid, false);

            Device.InitPlate(AdjustPlate.DLLName, null, LoopBtn_continue);
        }

        // Return true if problem and it is being handled
        private bool Adjust()
        {
            // MakeAdjustment returning true is treated as a failure. The error is shown but the
            // window stays open. In simulation no adjustment is made.
            if (!DebugSimulating && AdjustCluster.MakeAdjustment())
            {
                ShowErrorAndClose(true);
                return true;
            }

            AdjustCluster.Clear();
            return false;
        }

        private void LoopBtn_continue(object o)
        {
            int Error = (int)o;

            // On Retry nothing further happens, and the overlay is removed so the user can press
            // the loop again. Abort runs the abort chain. Any other outcome re-runs the dispense
            // with the same data and LoadTime.
            RunUX.ContinueOpts opt = RunUX.CheckDeviceReturn(Error, "S.Run.PlateLoadError", true, false, ObscureGrid);

            if (opt == RunUX.ContinueOpts.Retry)
            {
            }
            else if (opt == RunUX.ContinueOpts.Abort)
            {
                AbortAlign();
            }
            else
            {
                SelectPage(DispensePage);
            }

            Obscure.End(OBID.ALIGN);
        }
        //
        //
        //
        public static void ShowBlocking(WellPlate AdjustPlate, bool LeaveDeviceOpen = false)
        {
            // The flag is read here because no instance exists yet. The constructor reads it again
            // and sets BypassAll.
            bool DebugSimulating = Utils.SpecialDebug("a");

            if (!DebugSimulating)
            {
                // Without simulation, an init call returning true, or an Open result other than
                // 1000, returns without showing the window.
                if (Device.InitializeHWOnlyWithUI() || Device.Open(false) != 1000)
                {
                    return;
                }
            }

            try
            {
                Utils.ShowBlockingWithObscureHelper(new AlignmentWindow(AdjustPlate));
            }
            finally
            {
                // The finally block closes the device even if showing the window throws, unless
                // the caller asked for it to stay open.
                if (!LeaveDeviceOpen)
                {
                    Device.Close();
                }
            }
        }

    }
}
