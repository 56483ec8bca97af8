/*
 * Runs a protocol's dispense one sub-split at a time and handles the steps around it: preparing a
 * run, starting it, pausing, aborting and exiting. RunCurrentSubSplit starts a worker thread that
 * calls Device.Dispense. The worker posts the result code back to the UI dispatcher, where
 * RunCurrentSubSplit_complete records reports and classifies failures. It then drops the finished
 * entry from RunSubSplitOrder and calls Evaluate to choose the next step. Preparation checks junk
 * wells, detects the instrument or falls back to simulation, and homes the hardware before the run
 * UI appears. Abort goes through device helpers that take continuation callbacks. A list of strong
 * warnings is also kept here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Humanizer;
using static HPD.D100;
using static HPD.D100.HW;

namespace Bridelor
{
    public partial class RunUX : PropertyChangedBase
    {
        #region Running Dispense for One SubSplit from the List, Completion, and Recalc
        // ---------------- RunCurrentSubSplit --------------------------------------------------
        // Describes the portion of a Split that will be dispensed (one layer)
        // Executed for each subsplit in turn
        private static void RunCurrentSubSplit()
        {
            // RunningASplit is set once the worker thread starts and cleared only when a sub-split
            // is finished, so this guard keeps a second dispense from starting while one is in
            // flight or after an abort.
            if (RunAborted || RunningASplit)
            {
                return;
            }

            // A negative FillHeadIdx means the split has no dispense head assigned. The cassette
            // is treated as finished: it goes Idle and splits are recalculated, and nothing is
            // dispensed on this call.
            if (CurrentSplit.FillHeadIdx < 0)
            {
                // cassette is done
                SetCassetteState(CassetteStates.Idle);
                RecalcSplitsDuringRun();
                return;
            }

            if (CurrentSplit.FillHeadIdx < 0)
            {
                RecalcSplitsDuringRun();
            }
            // Device dispense state is cleared before the specific hook and the new dispense, so
            // report data read at completion belongs only to this sub-split.
            Device.ClearDispenseState();

            RunCurrentSubSplitSpecific();
            // Both flags are set before the thread starts, so they stay set even if starting the
            // thread throws below.
            CurrentSplit.HasBeenDispensedFrom = true;
            HaveDispensedFromGroup[LastOrCurrentGroup] = true;
            try
            {
                // FillHeadIdx is zero-based, so it is shifted by one for display; head index 0
                // reads as "first head".
                string CurrentSplitDescription = CurrentSplit.Fluid.LongLabel + " from " +
                    (CurrentSplit.FillHeadIdx + 1).ToOrdinalWords() + " head of " + CurrentSplit.Cassette.Name + " cassette" +
                    " to " + CurrentSubSplitPlate.LabelAndType;
                // This timestamp is the time attached to the report events added later in
                // RunCurrentSubSplit_complete.
                CurrentSubSplitStart = System.DateTime.Now;

                // The dispense blocks on hardware, so it runs on its own thread and keeps the UI
                // thread responsive. The thread reports back through the dispatcher rather than
                // returning here.
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(RunCurrentSubSplit_thread));
                thread.Name = "RunCurrentSubSplit";
                thread.Start();

                // This is set after Start, and the catch below reads it to tell whether the thread
                // had already been launched when the exception occurred.
                RunningASplit = true;
                // CurrentFluid and DispenseHead feed the head indicator and the log text. The
                // completion handler reads them and then resets them to null and -1.
                Singleton.CurrentFluid = CurrentSplit.Fluid;
                Singleton.DispenseHead = CurrentSplit.FillHeadIdx;

                // The GxP record carries the plate, layer, cassette and head indices together with
                // full dictionaries of the fluid and the target plate.
                Dictionary<string, object> SubSplitData = new Dictionary<string, object>();
                SubSplitData.Add("plate", CurrentSubSplit.PlateNumber);
                SubSplitData.Add("layer", CurrentSubSplit.LayerNumber);
                SubSplitData.Add("cassette", CurrentSplit.CassetteIdx);
                SubSplitData.Add("head", CurrentSplit.FillHeadIdx);
                SubSplitData.Add("Fluid", Globals.CurrentProtocol.FluidsByID[CurrentSubSplit.FluidNumber].ToDictionary(false));
                SubSplitData.Add("Plate", CurrentSubSplitPlate.ToDictionary());
                Event.LogGxP("DISPENSING", "DISPENSE", "WELL FLUID", "Dispensing " + CurrentSplitDescription,
                    Event.GxPTypeData("SUBSPLIT", SubSplitData), null,
                    Event.GxPTypeData("FLUID", Globals.CurrentProtocol.FluidsByID[CurrentSubSplit.FluidNumber].ToDictionary(false)), false);

                // The same message is rebuilt in the completion handler, so the START and END or
                // INCOMPLETE events can be matched.
                string LogMessage = "Fluid " + RunUX.Singleton.CurrentFluid.Name + ", Head " + RunUX.Singleton.DispenseHead.ToString() +
                    ", Plate " + RunUX.Singleton.CurrentPlate.Idx.ToString();
                Event.LogEvent("DISPENSING", "DISPENSE", "START", LogMessage);
            }
            catch (Exception e)
            {
                // Failures here are only logged. No flag is rolled back, so a started thread still
                // posts its completion.
                logger.Error("Exception starting RunCurrentSubSplit_thread" + (RunningASplit ? " (thread WAS started)" : "") + ":\n" + Utils.ExceptionString(e, ""));
            }
        }

        /// <summary>
        /// Worker body: calls Device.Dispense synchronously and turns any exception into
        /// Device.UNEXPECTED_ERROR. In every case the finally block posts the result code to the UI
        /// thread.
        /// </summary>
        private static void RunCurrentSubSplit_thread(object o)  // Started in RunCurrentSubSplit
        {
            int HWReturn = 0;
            string RetMsg = "";
            try
            {
                // RetMsg is only written to the debug log. The decisions below rest on the integer
                // code alone.
                HWReturn = Device.Dispense(CurrentSplit, CurrentSubSplit, CurrentSubSplitPlate.PlateType, out RetMsg);

                if (!String.IsNullOrEmpty(RetMsg))
                {
                    logger.Debug("Error message returned from Dispense():\n" + RetMsg);
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception running Dispense:\n" + Utils.ExceptionString(e, ""));
                HWReturn = Device.UNEXPECTED_ERROR;
            }
            finally
            {
                // BeginInvoke queues the completion asynchronously on the UI thread and passes the
                // boxed result code as its single argument.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new OneParamDelegate(RunCurrentSubSplit_complete), HWReturn);
            }
        }


        // Should be called in the control's thread context
        private static void RunCurrentSubSplit_complete(object o)
        {
            // Unboxes the int posted by RunCurrentSubSplit_thread.
            int DispenseResult = (int)o;
            DispenseReportData DRD = new DispenseReportData();
            // DispenseIncomplete sends the flow to re-planning instead of CheckDeviceReturn.
            // StopSelected is passed on to AccumulateCurrentSplitData.
            bool DispenseIncomplete = false, StopSelected = false;
            // Built before CurrentFluid and DispenseHead are cleared further down, so the end
            // event still names this sub-split.
            string LogMessage = "Fluid " + RunUX.Singleton.CurrentFluid.Name + ", Head " + RunUX.Singleton.DispenseHead.ToString() +
                    ", Plate " + RunUX.Singleton.CurrentPlate.Idx.ToString();

            // After an abort the result code is not classified. Only a trace is written, and the
            // method returns once results are recorded.
            if (RunAborted)
            {
                Event.LogTrace("RUN", "DISP", "END", "ABORT");
            }
            else
            {
                // Only these four codes mark the dispense as incomplete. Any other code, error
                // codes included, is left for CheckDeviceReturn below.
                switch (DispenseResult)
                {
                    // A user stop counts as incomplete but adds no device-error report and does
                    // not call HandleCellDispenseError.
                    case -104:           // DISPENSE_FLUID_STOP_SELECTED
                        DispenseIncomplete = StopSelected = true;
                        Event.LogTrace("RUN", "DISP", "END", "USER_ABORT");
                        break;
                    case -109:
                        logger.Warn("Counted cell dispense timed out");
                        Reports.AddEvent(EventTypes.DeviceError, "Counted cell dispense timed out", CurrentSubSplitStart);
                        DispenseIncomplete = true;
                        HandleCellDispenseError(CurrentSplit, DispenseResult);
                        Event.LogEvent("RUN", "DISP", "END", "CELL_TIMEOUT");
                        break;
                    case -108:          // DISPENSE_CELL_OUT_OF_FLUID
                        logger.Warn("Counted cell dispense ran out of fluid");
                        Reports.AddEvent(EventTypes.DeviceError, "Counted cell dispense ran out of fluid", CurrentSubSplitStart);
                        DispenseIncomplete = true;
                        HandleCellDispenseError(CurrentSplit, DispenseResult);
                        Event.LogTrace("RUN", "DISP", "END", "OUT_OF_FLUID");
                        break;
                    case -110:
                        logger.Warn("Counted cell dispense clogged");
                        Reports.AddEvent(EventTypes.DeviceError, "Counted cell dispense clog", CurrentSubSplitStart);
                        DispenseIncomplete = true;
                        HandleCellDispenseError(CurrentSplit, DispenseResult);
                        Event.LogTrace("RUN", "DISP", "END", "CELL_CLOG");
                        break;
                }
            }

            // Results are recorded for complete and incomplete dispenses alike. An exception is
            // logged as a warning and does not stop the flow toward Evaluate.
            try               // Most of this should be fine even in the incomplete case.. 
            {
                // Falls back to "???" when no current fluid is set. The head number is shown
                // one-based, so head 0 appears as 1.
                string FluidName = RunUX.Singleton.CurrentFluid == null ? "???" : RunUX.Singleton.CurrentFluid.Name;
                Reports.AddEvent(EventTypes.Dispense, UILocalization.GetStringWithParameters("S.Report.Dispense",
                    new object[] { FluidName, (RunUX.Singleton.DispenseHead + 1).ToString() }), CurrentSubSplitStart);
                // If an exception occurs before this line, DRD stays as the empty instance created
                // above, and that instance is what AdjustCurrentSubSplitForPartialDispense
                // receives.
                DRD = Device.Singleton.Hw.GetDispenseReportData();
                Reports.UpdateCassetteCellConcentration(CassetteIdx, DRD.CCFluidCellConcentration);

                // The tuple holds the start ticks, the end ticks and the plate Z position, in that
                // order.
                ValueTuple<ulong, ulong, double> res = Reports.AccumulateCurrentSplitData(DRD, CurrentSplit, CurrentSubSplit, CassetteIdx, WriteNewPlateInfo, StopSelected);
                ulong ticksStart = res.Item1;
                ulong ticksEnd = res.Item2;
                double plateZ = res.Item3;

                // In the counted-only stage, the nominal volumes reported by the device replace
                // the planned well volumes.
                if (CountedCellRunStage == CountedCellRunStages.CountedOnly)
                {
                    OverrideCountedCellVolumes(DRD, CurrentSplit, CurrentSubSplit);
                }
                // The plate Z value is logged only for the sub-split that wrote new plate info.
                if (WriteNewPlateInfo)
                {
                    logger.Debug("Plate Z position: " + plateZ.ToString());
                }

                // Clear up current indicator
                // NOTE: Should not change anything even if new dispense not started or could not complete
                RunUX.Singleton.CurrentFluid = null;
                // -1 marks that no head is dispensing.
                RunUX.Singleton.DispenseHead = -1;
                RunUX.Singleton.HeadStatusText = "";
                // Both write flags are reset so the next sub-split does not write cassette or
                // plate info again.
                WriteNewCassetteInfo = WriteNewPlateInfo = false;

                CheckToMarkUsedHeads();
            }
            catch (Exception e)
            {
                logger.Warn("Exception recording results of sub-split run:\n" + Utils.ExceptionString(e, ""));
            }

            // After an abort the next sub-split is not started. The abort continuation chain
            // finishes the run instead.
            if (RunAborted)
            {
                logger.Debug("Run was aborted ... not starting next split");
                return;
            }

            // cont starts as Continue so that the incomplete path below still reaches the
            // bookkeeping that finishes the sub-split.
            ContinueOpts cont = ContinueOpts.Continue;
            bool completedDuringRecalc = false;

            // Check if the next split is one without a dispense head assigned, so that a recalc may be wanted
            if (RunSubSplitOrder.Count > 1 && RunSubSplitOrder[1].Split.FillHeadIdx < 0)
            {
                int TotalSubSplits = CurrentSplit.SubSplits.Count();
                int TotalSplits = RunSubSplitOrder.Count();

                RecalculateForOffDispenseHeads = true;
            }

            // Decide what to do..
            if (DispenseIncomplete)     // then recalcs do not matter, as opts given to user are : try again, ignore, skip fluid
            {
                logger.Debug("Dispense was incomplete ... re-plan undispensed fluid");

                // When something is left to dispense, the sub-split is kept with its reduced
                // contents: completedDuringRecalc stops its removal from the split, and a recalc
                // after the cassette is requested. When nothing is left, the result is reset to
                // success.
                if (AdjustCurrentSubSplitForPartialDispense(DRD))  // returns true if there is anything left to dispense
                {
                    RecalculateSplitsAfterCassette = true;
                    completedDuringRecalc = true;
                }
                else
                {
                    DispenseResult = 0;
                }
            }
            else
            {
                // With the ignore option, CheckDeviceReturn returns Continue for success and
                // Ignore or Abort for an error. Ignore finishes the sub-split like a success;
                // after Abort it stays at the head of RunSubSplitOrder.
                cont = CheckDeviceReturn(DispenseResult, null, false, true);     // Checking for abort cases
            }

            // Finish occurring dispense..
            if (cont == ContinueOpts.Continue || cont == ContinueOpts.Ignore)
            {
                // A partial dispense is logged as INCOMPLETE and a finished one as END, both with
                // the same message text.
                if (completedDuringRecalc)
                {
                    Event.LogEvent("DISPENSING", "DISPENSE", "INCOMPLETE", LogMessage);
                    
                }
                else
                {
                    Event.LogEvent("DISPENSING", "DISPENSE", "END", LogMessage);
                }

                // A fully dispensed sub-split leaves its split. A partly dispensed one stays there
                // to be planned again. In both cases the entry at the front of RunSubSplitOrder is
                // dropped below.
                if (!completedDuringRecalc)
                {
                    CurrentSplit.SubSplits.Remove(CurrentSubSplit);
                }
                RunSubSplitOrder.RemoveAt(0);
                CurrentSubSplit = null;
                // Clearing this is what lets RunCurrentSubSplit start another dispense.
                RunningASplit = false;

                UpdateRemainingProgressCounts();                // Keep it up to date so estimate of recalc time can be determined

                UpdateMainProgress();
                // The Maximum > 0 guard avoids dividing by zero. For example, Value 30 and Maximum
                // 120 give 0.25, which is traced as "25".
                if (Globals.RunEx.MainEx.Progress.Maximum > 0)
                {
                    double pct = Globals.RunEx.MainEx.Progress.Value / Globals.RunEx.MainEx.Progress.Maximum;
                    Event.LogTrace("RUN", "PCT", ((int)(pct * 100)).ToString(), "");
                }
                RunCurrentSubSplitSpecific_CompleteSuccessful();
            }

            // Look at next split.  Start dispensing, recalculate, prompt user, or end
            Evaluate(false);
        }

        /// <summary>
        /// Status code 165 first closes any current notification. The dispense-delay notification
        /// is then shown only for a start action whose DelayTime is above 5.0.
        /// </summary>
        private static void DispenseStatusChangedHandler_Common(DispenseStatusChangedEventArgs e)
        {
            // We don't know for sure if there will be a delay, so we close the current notification
            //  at first, then show a real message if a delay occurs.
            if (e.StatusCode == 165)
            {
                Message.CloseCurrentNotificationNow();

                if (e.IsStartAction && e.DelayTime > 5.0)
                {
                    Message.ShowNotification(Notifications.DispenseDelay);
                }
            }
        }

        /// <summary>
        /// Lets the Device helper decide how to handle the suspend message, and aborts the run only
        /// when it returns AbortDispense. Pause also calls this directly with a User source.
        /// </summary>
        private static void DispenseSuspendEventHandler(Device.DeviceSources MessageSource, Device.MessageCategories MessageCategory, string MessageDetail)
        {
            if (Device.DispenseSuspendEventHelper(MessageSource, MessageCategory, MessageDetail) == Device.HandlerResults.AbortDispense)
            {
                AbortRun();
            }
        }

        /// <summary>
        /// WellCoord and VolumeDispensedNominal are parallel lists read at the same index. Wells
        /// are indexed [Y, X], that is row then column. Junk wells keep their volumes, and a null
        /// WellCoord leaves every well unchanged.
        /// </summary>
        private static void OverrideCountedCellVolumes(DispenseReportData drd, Split CurrentSplit, PlateFluidDataSplit CurrentSubSplit)
        {
            // Override the fluid volumes, upate the plate volume and concentration
            if (drd.WellCoord == null) return;
            Plate ctPlate = Globals.CurrentProtocol.PlateList[CurrentSubSplit.PlateNumber];

            for (int i = 0; i < drd.WellCoord.Count; i++)
            {
                int y = drd.WellCoord[i].Y;
                int x = drd.WellCoord[i].X;
                double v = drd.VolumeDispensedNominal[i];
                if (!(ctPlate.Wells[y, x].JunkWell))
                {
                    ctPlate.Wells[y, x].OverrideVolume(CurrentSplit.Fluid.ID, v);
                }
            }
        }

        #endregion
        #region Individual Operation Handlers

        /// <summary>
        /// Subscribes the dispense and suspend handlers and registers the two background
        /// calculations. Each call adds another event subscription. CALC_HIGHVOL_SPLITS is
        /// registered without a post callback, and CALC_SPLITS with CalcSplitsInBackground_post.
        /// </summary>
        public static void Initialize()
        {
            Device.DispenseEventHandlers += DispenseEventHandler;
            Device.DispenseSuspendEventHandlers += DispenseSuspendEventHandler;

            BG.Setup(BG_Process.CALC_HIGHVOL_SPLITS, "CalcHighVolSplits", "S.Run.Calc",
                new System.Threading.ParameterizedThreadStart(InitialDispenseCalcToCheckHighVolDispenseEtc_thread), null);

            BG.Setup(BG_Process.CALC_SPLITS, "CalcSplits", "S.Run.Calc",
                new System.Threading.ParameterizedThreadStart(CalcSplitsInBackground_thread),
                new OneParamDelegate(CalcSplitsInBackground_post));
        }


        /// <summary>
        /// Accepted only from Idle. The state moves to Prep, and every early exit below puts it
        /// back to Idle. The run UI is shown either directly at the end or through the homing
        /// callback.
        /// </summary>
        public static void PrepAndShowRunUX()
        {
            if (RunState != RunStates.Idle)
            {
                logger.Debug("Tried to run when not in Idle state");
                return;
            }

            if (Globals.CurrentProtocol == null)
            {
                return;
            }

            SetRunState(RunStates.Prep);

            Event.LogGxP("DISPENSING", "INITIATE", "RUN", "User has initiated run", null, null, null, true);

            bool junkWellDefined, countedWellsDefined;

            // For each counted-cell fluid, a plate that has cells for that fluid needs a junk well
            // whenever any well's count is above 1. For example, wells counted 0 and 3 with no
            // junk well stop the run. The two flags are reset for each plate.
            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
            {
                foreach (Plate p in Globals.CurrentProtocol.PlateList)
                {
                    junkWellDefined = false;
                    countedWellsDefined = false;
                    foreach (Well well in p.Wells)
                    {
                        if (f.IsCountedCellClass)
                        {
                            if (p.GetTotalCellCount(f.ID) > 0)
                            {
                                // we have at least one well with cells for this counted cell fluid (and plate)

                                if (well.JunkWell)
                                {
                                    junkWellDefined = true;
                                }

                                // The count is truncated to int, and a well holding exactly 1 does
                                // not make a junk well required.
                                int wellcount = (int)well.GetConcentrationOrCount(f.ID);
                                if (wellcount > 1)
                                {
                                    countedWellsDefined = true;
                                }
                            }
                        }
                    }
                    if (junkWellDefined == false && countedWellsDefined == true)
                    {
                        Message.ShowError(Errors.NoUserDefinedJunkWellWhenRequired);
                        SetRunState(RunStates.Idle);
                        return;
                    }
                }
            }

            // A true result cancels the run here.
            if (Protocol.PromptAndSaveIfNeeded(true, false, "at start of run"))
            {
                SetRunState(RunStates.Idle);
                return;
            }

            Globals.PublishImage = false;   // In case not already set, for next time...
            // Pending calculations are forced first so that IsFluidToDispense sees current data.
            Globals.CurrentProtocol.DoDelayedCalculateNow();
            if (!(Globals.CurrentProtocol.IsFluidToDispense()))
            {
                Message.ShowError(Errors.NothingToDispense);
                SetRunState(RunStates.Idle);
                return;
            }
            if (PrepAndShowRunUXSpecific())
            {
                SetRunState(RunStates.Idle);
                return;
            }

            // Simulation is reset on every run and is switched on again only by the forced or
            // user-chosen paths below.
            Singleton.Simulating = Device.BypassAll = false;
            Results ContinueOpt = Results.Continue;
            if (Globals.ForceSimulate)
            {
                // To make automated UI doc work, we must be able to force use of simulated OEM hardware,
                //  which will (unconditionally) permit Run
                Singleton.Simulating = Device.BypassAll = true;
                logger.Debug("ForceSimulate is set");
                Event.LogGxP("DISPENSING", "SIMULATE", "RUN", "Forced simulation run with no instrument detection attempt", null, null, null, true);
            }
            else
            {
                // Detection repeats for as long as the user picks Retry in the dialog.
                do
                {
                    Event.LogGxP("INSTRUMENT", "DETECTION", "DEVICE", "Attempting to detect instrument", null, null, null, true);

                    // A true result means an unexpected device was found, and the run is refused.
                    if (Device.CheckDeviceOEMWithMessage())
                    {
                        Event.LogGxP("INSTRUMENT", "DETECTION", "FAIL", "Unexpected device detected - no run possible", null, null, null, true);
                        SetRunState(RunStates.Idle);
                        return;
                    }

                    Device.CheckForFirmwareUpdate();

                    // When the device is OK, homing is started with PrepAndShowRunUX_continue as
                    // its callback, and the method returns. The UI then appears from that
                    // callback, not from the call at the end.
                    if (Device.State == Device.DeviceStates.OK)
                    {
                        CustomWellPlate.UpdateCustomPlatesInDevice(false);

                        Device.InitializeAndHomeHW(new System.Action(PrepAndShowRunUX_continue));

                        Dictionary<string, object> dicDeviceInfo = new Dictionary<string, object>();
                        dicDeviceInfo.Add("Model", Utils.OEMDeviceName(Device.OEMID));
                        dicDeviceInfo.Add("MaxPlateWells", Device.MaxPlateWells);
                        dicDeviceInfo.Add("OEMID", Device.OEMID.ToString());
                        dicDeviceInfo.Add("ID", Device.ID);
                        dicDeviceInfo.Add("SerialNumber", Device.SerialNumber);
                        dicDeviceInfo.Add("HasPlateLoader", Device.HasPlateLoader.ToString());
                        dicDeviceInfo.Add("HasStaticBar", Device.HasStaticBar.ToString());
                        Event.LogGxP("INSTRUMENT", "DETECTION", "SUCCESS", 
                            "Instrument detected and innitialized:  " + dicDeviceInfo["Model"] +
                            " with SN " + dicDeviceInfo["SerialNumber"] + ", ID " + dicDeviceInfo["ID"], 
                            Event.GxPTypeData("DEVICE`", dicDeviceInfo), null, null, true);

                        return;
                    }
                    else
                    {
                        Event.LogGxP("INSTRUMENT", "DETECTION", "FAIL", "Failed to detect instrument", null, null, null, true);

                        // A demo that is already simulating skips the dialog and continues as a
                        // simulation.
                        if (Globals.DemoMode && Globals.DemoModeSimulating)
                        {
                            ContinueOpt = Results.Continue;
                        }
                        else
                        {
                            // These four lists are matched by index, so the "Simulate" label maps
                            // to Results.Continue.
                            List<string> Labels = new List<string> { "S.Run.Simulate", "S.Retry", "S.Cancel" };
                            List<Results> Outcomes = new List<Results> { Results.Continue, Results.Retry, Results.Cancel };
                            List<ButtonStyle> ButtonStyles = new List<ButtonStyle> { ButtonStyle.Tertiary, ButtonStyle.Warning, ButtonStyle.Secondary };
                            List<DefaultCancel> DefaultCancels = new List<DefaultCancel> { DefaultCancel.Default, DefaultCancel.Neither, DefaultCancel.Cancel };
                            ContinueOpt = Message.Show(Device.NoDriver ? "S.Device.NoDriver.Title" : "S.Device.NoDev.Title",
                                                "S.Run.NoDev.Message",
                                                Labels, Outcomes, ButtonStyles, DefaultCancels);

                            user_logger.Debug("No device was detected; user asked what to do and chose to " + ContinueOpt.ToString());
                        }

                        // Continue means simulate here. Placeholder device info is logged, because
                        // no instrument was detected.
                        if (ContinueOpt == Results.Continue)
                        {
                            Dictionary<string, object> dicDeviceInfo = new Dictionary<string, object>();
                            dicDeviceInfo.Add("Model", "D100");
                            dicDeviceInfo.Add("MaxPlateWells", "N/A");
                            dicDeviceInfo.Add("OEMID", "N/A");
                            dicDeviceInfo.Add("ID", "N/A");
                            dicDeviceInfo.Add("SerialNumber", "N/A");
                            dicDeviceInfo.Add("HasPlateLoader", "N/A");
                            dicDeviceInfo.Add("HasStaticBar", "N/A");
                            Event.LogGxP("DISPENSING", "SIMULATE", "RUN", "User has chose to simulate a " + dicDeviceInfo["Model"] + " device", Event.GxPTypeData("DEVICE`", dicDeviceInfo), null, null, true);

                            Singleton.Simulating = Device.BypassAll = true;
                            if (Globals.DemoMode)
                            {
                                Globals.DemoModeSimulating = true;
                            }
                        }

                        if (ContinueOpt == Results.Retry)
                        {
                            Event.LogGxP("INSTRUMENT", "DETECTION", "RETRY", "User requests retry of device detection", null, null, null, true);
                        }
                    }
                } while (ContinueOpt == Results.Retry);

                // Cancel turns BypassAll back off before returning to Idle.
                if (ContinueOpt == Results.Cancel)
                {
                    Event.LogGxP("DISPENSING", "CANCEL", "RUN", "User has cancelled run after device not detected", null, null, null, true);
                    Device.BypassAll = false;
                    SetRunState(RunStates.Idle);
                    return;
                }
            }

            // Reached only on the simulation paths: forced simulation, or simulate chosen after
            // detection failed.
            PrepAndShowRunUX_continue();
        }

        private static void PrepAndShowRunUX_continue()
        {
            ShowRunUX();
        }

        public static void ShowHelp()
        {
            RunUX.HelpHidden = false;
            Globals.RunEx.MainEx.HelpPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Hiding help also stops the help video.
        /// </summary>
        public static void HideHelp()
        {
            RunUX.HelpHidden = true;
            Globals.RunEx.MainEx.HelpPanel.Visibility = System.Windows.Visibility.Collapsed;
            StopHelpVideo();
        }

        /// <summary>
        /// Allowed only in the Idle, Prep, Ready and Complete states. In loop mode, a completed run
        /// schedules PrepAndShowRunUX again through DoActionWhenSafe, and an aborted one shows a
        /// message instead.
        /// </summary>
        public static void ExitRun()
        {
            RunStates ExitRunState = RunState;

            if (ExitRunState != RunStates.Idle &&
                ExitRunState != RunStates.Prep &&
                ExitRunState != RunStates.Ready &&
                ExitRunState != RunStates.Complete)
            {
                return;
            }

            Device.Close();
            ExitRunSpecific();

            HideRunUX();

            if (Globals.LoopRun)
            {
                if (RunAborted)
                {
                    if (Globals.DemoMode)
                    {
                        Message.ShowRaw("Demo Run Stopped", "Load and run a protocol to begin another Demo Run.");
                    }
                    else
                    {
                        // LoopRunCount counts the loop in progress, so an abort during loop 4
                        // reports "3 loops completed".
                        Message.ShowRaw("Looping Run Stopped", (LoopRunCount - 1).ToString() + " loops completed");
                    }
                }
                else
                {
                    if (Globals.DemoMode)
                    {
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - ExitRun"));
                        Utils.DoActionWhenSafe(new System.Action(PrepAndShowRunUX), Globals.DemoMode?Globals.SecondsForEachStepDemoMode:1000, true);
                    }
                    else
                    {
                        Message.ShowNotificationRaw("Looping Run", "Loop " + LoopRunCount.ToString() + " completed", 3000, true);
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - ExitRun"));
                        Utils.DoActionWhenSafe(new System.Action(PrepAndShowRunUX), Globals.DemoMode ? Globals.SecondsForEachStepDemoMode : 1000, true);
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the current state, with its side effects, after the cassette help has been set
        /// up again.
        /// </summary>
        public static void RefreshRunState()
        {
            SetupCassetteHelp(RunUX.DesiredCassetteType);
            SetRunState(RunState);
        }


        /// <summary>
        /// Does nothing unless a protocol is running. When a dispense is running and the hardware
        /// accepts the suspend, only a "pausing" notice is shown. Otherwise the suspend handler is
        /// called at once, as if the user had raised it.
        /// </summary>
        public static void Pause()
        {
            if (RunningProtocol == false)
            {
                return;
            }

            if (RunUX.RunAborted)
            {
                Singleton.LastPromptedFluidIdx2 = -1;        // Ignored - dispense is done
                return;
            }

            if (RunningASplit && Device.Singleton.Hw.DispenseSuspend())
            {
                Message.ShowNotificationDontClose(Notifications.Pausing);
                return;
            }

            DispenseSuspendEventHandler(Device.DeviceSources.User, Device.MessageCategories.Null, null);
        }

        /// <summary>
        /// Only in Ready: splits are recalculated, and the prep view is then refreshed through
        /// UpdatePrepAfterSplitCalc.
        /// </summary>
        public static void D4UseChanged()
        {
            if (RunState != RunStates.Ready)
            {
                return;
            }

            // Re-evaluate CurrentSubSplit if needed
            RunUX.CompleteCalcOfSplits(null, RunUX.UpdatePrepAfterSplitCalc);
        }

        /// <summary>
        /// Only in Ready: reruns the high-volume split calculation in the background, continuing
        /// with ShowRunUX_complete_1.
        /// </summary>
        public static void SFUseChanged()
        {
            if (RunState != RunStates.Ready)
            {
                return;
            }

            // Re-evaluate CurrentSubSplit if needed
            BG.Start(BG_Process.CALC_HIGHVOL_SPLITS, null, null, RunUX.ShowRunUX_complete_1);
        }

        //  Pause() also checks this
        public static void AbortRun()
        {
            // RunAborted is set first, so RunCurrentSubSplit and the completion handler both stop
            // moving forward. For a counted-cell cassette at Service access or above, the prime
            // check is repeated until the user answers No. The device abort helper then continues
            // with AbortRun_continue1.
            if (RunningProtocol == false)
            {
                return;
            }

            RunAborted = true;

            if (Singleton.LastPromptedFluidIdx2 != -1)
            {
                Split s = PrevHeadSplit;
                try
                {
                    if (s.Cassette.IsCountedCellCassette && Globals.AccessLevel >= AccessLevels.Service)
                    {
                        bool retBool = false;
                        while (retBool == false)
                        {
                            string msg = RunUX.CheckForDispenseHeadPrime(Singleton.LastPromptedFluidIdx2,
                                                                           s.Fluid, true);

                            msg += "[HP] CASSETTE HAS FINISHED DISPENSING: CHECK FOR PRIME AGAIN?";
                            MessageBoxResult result = MessageBox.Show(msg, "[HP]Prime Detect", MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.No)
                            {
                                retBool = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception during prime detect");
                    logger.Error(e.ToString());
                }
            }

            Singleton.LastPromptedFluidIdx2 = -1;        // Ignored- dispense is done

            Message.CloseCurrentNotificationNow();
            Device.AbortDispenseHelperStart(new System.Action(AbortRun_continue1));
        }

        /// <summary>
        /// Collects heads that are Filled but not recorded as used, and offers to mark them as
        /// used. The head-info list is read only when it has at least as many entries as the
        /// cassette type has heads.
        /// </summary>
        private static void AbortRun_continue1()
        {
            List<int> fullHeadsIndexList = new List<int>();
            if (CurrentCassetteHeadInfo.Count >= RunUX.DesiredCassetteType.Heads)
            {
                for (int i = 0; i < RunUX.DesiredCassetteType.Heads; i++)
                {
                    var headstate = CurrentCassetteHeadInfo[i].HeadState;
                    var headUsed = Device.GetDispenseheadUsed(RunUX.DesiredCassetteType, i);
                    if (headstate == HeadStates.Filled && headUsed == false)
                    {
                        fullHeadsIndexList.Add(i);
                    }
                }
            }
            if (fullHeadsIndexList.Count > 0)
            {
                Results result = Message.Show("S.Run.MarkOnAbort.Title", "S.Run.MarkOnAbort.Message",
                    new List<string> { "S.Run.MarkUsed", "S.Run.DontMark" },
                    new List<Results> { Results.Yes, Results.No },
                    new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary });

                if (result == Results.Yes)
                {
                    foreach (var headIdx in fullHeadsIndexList)
                    {
                        RunUX.MarkHeadAsUsed(headIdx);
                    }
                }
            }
            CheckToMarkUsedHeads();
            // AbortRun_continue2 runs after the device helper finishes, which moves the state to
            // Finishing and completes the run as aborted.
            Device.AbortDispenseHelperEnd(new System.Action(AbortRun_continue2), Singleton.Simulating);
        }
        private static void AbortRun_continue2()
        {
            SetRunState(RunStates.Finishing);
            RunComplete(true);
        }


        /// <summary>
        /// Allowed only in Ready and not while initializing. The steps are: set up the counted-cell
        /// sample file, open the device, start the report data, and then Evaluate to begin
        /// dispensing.
        /// </summary>
        public static void StartDispense()
        {
            if (RunState != RunStates.Ready)
            {
                return;
            }
            if (Initializing)
            {
                Message.ShowDebug("StartDispense attempted while initializing!");
                return;
            }

            // Strip the unique suffix from the report file name
            string FileName2 = Reports.FullReportFileName("", " Samples");
            // For example, a name ending in LastUsedUnique "X1" loses that suffix from its last
            // occurrence onward, so every sample file from the run shares one base name.
            if (FileName2.EndsWith(Globals.LastUsedUnique))
            {
                FileName2 = FileName2.Substring(0, FileName2.LastIndexOf(Globals.LastUsedUnique));
            }

            // create a Datafilename unique for each run to store counted cell image data
            Device.Singleton.Hw.CountedCellSamplesFileName = Path.GetDirectoryName(FileName2) + "\\" + Path.GetFileNameWithoutExtension(FileName2);
            // A new GUID identifies each run.
            UniqueRunID = Guid.NewGuid().ToString();

            Event.LogGxP("DISPENSING", "START", "RUN", "User has started run", Event.GxPTypeData("PROTOCOL", Globals.CurrentProtocol.ToDictionary()), null, null, true);

            if (!Singleton.Simulating)
            {
                ContinueOpts DeviceReturn;
                // Opening is retried as long as CheckDeviceReturn returns Retry. On Abort the
                // method returns and the state stays Ready.
                do
                {
                    DeviceReturn = CheckDeviceReturn(Device.Open());
                } while (DeviceReturn == ContinueOpts.Retry);
                if (DeviceReturn == ContinueOpts.Abort)
                {
                    return;
                }
            }

            // The returned token is released by Obscure.End at the end of the method. Returns
            // before this line need no release.
            int Obs = Obscure.Begin(UILocalization.GetString("S.Run.Prep"), null, false);

            // Set up for reports in case dispense is next
            Event.LogTrace("RUN", "PROT", "START", "");
            Reports.BeginReportData(Singleton.Simulating, GetBackfillListCopy());
            Reports.SetFluidNotes(Singleton.FluidsForNotes, Singleton.FluidNotes);

            // In the counted-only stage, surplus splits are removed, and the split calculation is
            // completed with EvaluateAfterRecalcSplits before the plates are redrawn.
            if (CountedCellRunStage == CountedCellRunStages.CountedOnly)
            {
                RemoveUnwantedSplits();       // Algorithms will build the wells, but may provide too many splits
                CompleteCalcOfSplits(null, EvaluateAfterRecalcSplits);
                Globals.MultiPlate.Redraw();
            }
            SetRunState(RunStates.Starting);
            Evaluate(false);

            Globals.MainWindow.Focus();
            Globals.RunEx.MainEx.FilledBtn.Focus();

            Obscure.End(Obs);
        }

        /// <summary>
        /// Returns one entry per current plate, in order, with each RunID passed through
        /// Utils.NotNull.
        /// </summary>
        public static List<string> GetPlateRunIDs()
        {
            List<string> res = new List<string>();
            foreach (Plate p in Globals.CurrentPlates)
            {
                res.Add(Utils.NotNull(p.RunID));
            }
            return res;
        }

        /// <summary>
        /// Returns a new list, so callers can change it without affecting CassetteRunIDs.
        /// </summary>
        public static List<string> GetCassetteRunIDs()
        {
            List<string> res = new List<string>();
            foreach (string ID in CassetteRunIDs)
            {
                res.Add(ID);
            }
            return res;
        }

        public static void HelpMovieEnded()
        {
        }
        #endregion

        #region Supporting Functions
        /// <summary>
        /// Searches the protocol fluids first and the backfill fluids second. The first match wins,
        /// and null is returned when neither list has the index.
        /// </summary>
        public static Fluid FluidFromDispenseIdx(int DispenseIdx)
        {
            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
            {
                if (f.DispenseIdx == DispenseIdx)
                {
                    return f;
                }
            }
            foreach (Fluid f in BackfillFluids)
            {
                if (f.DispenseIdx == DispenseIdx)
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// FluidsForNotes and FluidNotes are parallel lists. Null is returned when the fluid is
        /// absent, the notes list is too short, or the note is empty.
        /// </summary>
        public static string GetFluidNote(Fluid fluid)
        {
            int idx = Singleton.FluidsForNotes.FindIndex(f => f == fluid);
            if (idx >= 0)
            {
                if (Singleton.FluidNotes.Count > idx)
                {
                    string note = Singleton.FluidNotes[idx];
                    if (!String.IsNullOrEmpty(note))
                    {
                        return note;
                    }
                }
            }
            return null;
        }
        #endregion


        #region Interface -- Called by TwoStep
        public static bool HasStrongWarning
        {
            get
            {
                return (StrongWarnings.Count > 0);
            }
        }

        /// <summary>
        /// The title key is "Error.&lt;family&gt;.Title" when a family is given and
        /// "Error.&lt;Error&gt;.Title" otherwise, while the message key is always
        /// "Error.&lt;Error&gt;.Message". For example, family "F" and error E give the title key
        /// "Error.F.Title" and the message key "Error.E.Message". TitleSuffix is appended to the
        /// localized title, not to the key.
        /// </summary>
        private static void AddStrongWarning(string ErrorFamily, Errors Error, object[] Params, string TitleSuffix)
        {
            string BasicSuffix = "Error." + Error.ToString();
            string Prefix = ErrorFamily != null ? "Error." + ErrorFamily : BasicSuffix;
            string Title = UILocalization.GetString(Prefix + ".Title");
            if (TitleSuffix != null)
            {
                Title += TitleSuffix;
            }
            
            string Message;
            if ( Params == null)
            {
                Message = UILocalization.GetString(BasicSuffix + ".Message");
            }
            else
            {
                Message = UILocalization.GetStringWithParameters(BasicSuffix + ".Message", Params);
            }
            StrongWarnings.Add(new Tuple<string, string>(Title, Message));
        }

        private static void AddStrongWarning(Errors Error)
        {
            AddStrongWarning(null, Error, null, null);
        }

        /// <summary>
        /// Wraps the single parameter in an array so the message goes through
        /// GetStringWithParameters.
        /// </summary>
        public static void AddStrongWarningWithParameter(Errors Error, object Param1)
        {
            object[] Params = { Param1 };
            AddStrongWarning(null, Error, Params, null);
        }

        public static void AddStrongWarningWithParameters(Errors Error, object[] Params)
        {
            AddStrongWarning(null, Error, Params, null);
        }

        private static void AddStrongFamilyWarningWithParameter(string ErrorFamily, Errors Error, object Param1, string TitleSuffix = null)
        {
            object[] Params = { Param1 };
            AddStrongWarning(ErrorFamily, Error, Params, TitleSuffix);
        }

        /// <summary>
        /// Adds the title and message as given, with no localization lookup.
        /// </summary>
        public static void AddStrongWarningCustomMessage(string title, string msg)
        {
            StrongWarnings.Add(new Tuple<string, string>(title, msg));
        }
        #endregion
    }
}
