/*
 * Runs the plate and cassette sides of a dispensing run as two state machines that share static
 * state such as PlateState, CassetteState, DesiredPlateIdx, the Loader fields and the Singleton
 * flags. A plate moves from ReadyToLoad to Acknowledged when the user confirms it, with an
 * optional ID check, or when the plate loader finishes an unload-then-load chain of device
 * callbacks. Validation then starts an asynchronous device init whose continuation moves the plate
 * to ReadyToDispense, or homes the stage and returns it to ReadyToLoad. SetCassetteState applies
 * the UI and flag changes for each cassette state, and EvaluateCassette picks the next cassette
 * state from the loaded cassette, the splits and the head states. Most steps end by calling
 * Evaluate so the run looks at the new state again.
 */
using GongSolutions.Wpf.DragDrop;
using static HPD.D100;
using Humanizer;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using WpfAnimatedGif;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;

namespace Bridelor
{
    public partial class RunUX : PropertyChangedBase
    {
        #region Plate functions
        /// <summary>
        /// Acts only when the plate state is ReadyToLoad and a target plate index is set. With ID
        /// validation on and no bypass, a stored RunID or a blank typed ID makes the check apply.
        /// The typed ID must then be non-blank and equal the stored one, ignoring case. With ID
        /// validation off, the typed ID is stored even if it is empty. On success it logs the
        /// acknowledgement, sets Acknowledged and re-evaluates, so PlateValidate, which only runs
        /// from Acknowledged, can start.
        /// </summary>
        public static void PlateLoadedFromUser(bool BypassIDCheck = false)
        {
            if (PlateState != PlateStates.ReadyToLoad) return;
            if (DesiredPlateIdx < 0) return;

            bool IDCheckWasBypassed = false;
            string NewID = Globals.RunEx.MainEx.PlateIDEdit.Text.Trim();
            if (Globals.ValidatePlateID)
            {
                if (BypassIDCheck)
                {
                    logger.Debug("Plate load ID check bypassed");
                    Reports.AddEvent(EventTypes.PlateLoad, UILocalization.GetStringWithParameter("S.Report.PlateIDCheckBypassed", DesiredPlateIdx + 1));
                    IDCheckWasBypassed = true;
                }
                else
                {
                    string OldID = Globals.CurrentPlates[DesiredPlateIdx].RunID;
                    // Examples: stored "" and typed "P7" skips the check, and "P7" becomes the
                    // plate's ID. Stored "P7" and typed "p7" passes. Stored "P7" and typed ""
                    // fails with PlateIDEmpty. Stored "P7" and typed "P8" fails with
                    // PlateIDNoMatch.
                    if (!string.IsNullOrWhiteSpace(OldID) || string.IsNullOrWhiteSpace(NewID))
                    {
                        if (string.IsNullOrWhiteSpace(NewID))
                        {
                            logger.Error("Errors.PlateIDEmpty");
                            Message.ShowError(Errors.PlateIDEmpty);
                            return;
                        }

                        if (string.Compare(NewID, OldID, true) != 0)
                        {
                            logger.Error("Errors.PlateIDNoMatch");
                            Message.ShowError(Errors.PlateIDNoMatch);
                            return;
                        }
                    }
                }
            }

            // After a bypass, the stored RunID and the remembered report ID stay as they were, and
            // the log line below leaves out the id.
            if (!IDCheckWasBypassed)
            {
                Globals.CurrentPlates[DesiredPlateIdx].RunID = NewID;
                Reports.RememberPlateID(DesiredPlateIdx, NewID);
            }

            // LastPlateIdx records the acknowledged plate. CurrentPlateIdx is set only once
            // validation succeeds.
            LastPlateIdx = DesiredPlateIdx;

            string PlateLabel = Globals.CurrentProtocol.PlateList[DesiredPlateIdx].LabelAndType;
            string Text = "User has acknowledged loading plate " + PlateLabel + (IDCheckWasBypassed ? "" : " (id = " + NewID + ")");
            Bridelor.Event.LogGxP("DISPENSING", "RESPOND", "PLATE", Text);
            SetPlateState(PlateStates.Acknowledged);

            Evaluate();
        }

        /// <summary>
        /// Parameterless wrapper for use where a no-argument action is needed. It always runs the
        /// normal ID check.
        /// </summary>
        private static void _PlateLoadedFromUser() // for use by StatusCV button
        {
            PlateLoadedFromUser();
        }

        /// <summary>
        /// Returns quietly unless the plate is Acknowledged, stage and pogo are idle, the run is
        /// not aborted and a target plate exists. The obscuring overlay started here is ended in
        /// PlateValidate_continue. The optional lid prompt blocks until the user presses its single
        /// Continue button.
        /// </summary>
        private static void PlateValidate()
        {
            if (PlateState != PlateStates.Acknowledged) return;
            if (StageOrPogoActive) return;  // note - ok if Pogo active, but not during the Home function!
            if (RunAborted) return;
            if (DesiredPlateIdx < 0) return;

            Utils.WriteToConsole("PlateValidate starting");
            Obscure.Begin(UILocalization.GetString("S.Run.ValidatingPlate"));

            // Always prompt user to check for aluminum seal on plate
            if (Globals.ShowLidPrompt)
            {
                List<string> Buttons = new List<string> { "S.Continue" };
                List<Results> ResultList = new List<Results> { Results.Continue };
                List<ButtonStyle> BStyle = new List<ButtonStyle> { ButtonStyle.Primary };
                List<DefaultCancel> DefaultCancels = new List<DefaultCancel> { DefaultCancel.Both };
                Message.Show("S.Run.PlateLid.Title", "S.Run.PlateLid.Message", Buttons, ResultList, BStyle, DefaultCancels,
                    null, null, "Icon_Alert");
            }
            // CR 3133 These two AddEvent calls were blowing focus off the current window (often DropFile window)!
            Globals.MainWindow.Focus();  // CR 3133 Force focus back to MainWindow (or some child of it)
            Globals.RunEx.MainEx.FilledBtn.Focus();  // CR 3133 that will be the likely place for the user to dispense a fluid, in this mode

            // The report event and WriteNewPlateInfo are set before the device call, so they hold
            // even if validation later fails.
            Reports.AddEvent(EventTypes.PlateLoad, UILocalization.GetStringWithParameter("S.Report.PlateLoad", DesiredPlateIdx + 1));

            WriteNewPlateInfo = true;

            // Validating is set before the asynchronous init. Since PlateValidate returns unless
            // the state is Acknowledged, a repeat call cannot start a second init.
            SetPlateState(PlateStates.Validating);

            Plate p = Globals.CurrentPlates[DesiredPlateIdx];
            // The device init takes the plate's type DLL name and the plate itself. When done, it
            // calls PlateValidate_continue with an int result boxed as object.
            Device.InitPlate(p.PlateType.DLLName, p, PlateValidate_continue);
        }

        /// <summary>
        /// The overlay is ended before the abort check, so it is removed even when the run was
        /// aborted meanwhile. If the device result is not answered with Continue, the stage is
        /// homed and PlateValidateError_continue puts the plate back to ReadyToLoad. On success,
        /// DesiredPlateIdx becomes CurrentPlateIdx and the shared CurrentPlate, and the
        /// dispensed-since-load flag is reset. This happens before PlateValidateSpecific and the
        /// move to ReadyToDispense.
        /// </summary>
        private static void PlateValidate_continue(object o)
        {
            int RetVal = (int)o;
            Utils.WriteToConsole("PlateValidate continue");
            Obscure.EndAll();
            if (RunAborted) return;

            if (CheckDeviceReturn(RetVal, "S.Run.PlateLoadError", true, false) != ContinueOpts.Continue)
            {
                // abort and home everything
                Device.HomeStage(PlateValidateError_continue);
                return;
            }

            CurrentPlateIdx = DesiredPlateIdx;
            Singleton.CurrentPlate = Globals.CurrentPlates[CurrentPlateIdx];

            Singleton.FluidDispensedSincePlateLoad = false;

            PlateValidateSpecific();

            SetPlateState(PlateStates.ReadyToDispense);
            Evaluate();
        }

        /// <summary>
        /// Callback after the stage homes on a failed validation. It returns the plate to
        /// ReadyToLoad so the user can load and acknowledge again.
        /// </summary>
        private static void PlateValidateError_continue()
        {
            SetPlateState(PlateStates.ReadyToLoad);
            Evaluate(true);
        }

        // Start sequence of unload old plate / load new plate for loader option
        private static void LoaderStartLoadPlate()
        {
            // Examples: the loader holds plate index 2 and index 4 is desired, so plate 2 is
            // unloaded and plate 4 loaded. Desired -1 with plate 2 on the loader unloads plate 2
            // only. Both at -1 does nothing. LoaderIsBusy stays set until LoadPlate_continue
            // succeeds, so overlapping requests are ignored.
            if (!Singleton.UsePlateLoader) return;                                      // shouldn't be here
            if (LoaderIsBusy) return;	// loader still busy with previous request, do nothing
            if (DesiredPlateIdx < 0 && LoaderPlateNumber == -1) return;					// loader idle on empty platform, nothing to do either

            LoaderIsBusy = true;
            LoaderUnloadPlateNumber = LoaderPlateNumber;
            LoaderPlateNumber = DesiredPlateIdx;
            _LoaderStartLoadPlate();
        }

        /// <summary>
        /// Also the retry entry point for both continuations. LoaderUnloadPlateNumber is cleared
        /// only after a good unload, so a retry after a failed load repeats just the load. The
        /// dispatcher post keeps the chain asynchronous and sends it through the same continuation
        /// as a real device reply.
        /// </summary>
        private static void _LoaderStartLoadPlate()
        {
            if (LoaderUnloadPlateNumber != -1)
                Device.Loader_UnloadPlate(LoaderUnloadPlateNumber, UnloadPlate_continue);
            else
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(UnloadPlate_continue), 0); // act as if unload went well
        }

        private static void UnloadPlate_continue(object o)
        {
            int RetVal = (int)o;
            if (RunAborted) return;
            if (Device.IsError(RetVal))  // fatal
            {
                if (AskToRetryOrAbort()) return;
                _LoaderStartLoadPlate();	// retry
            }
            else	// good so far
            {
                LoaderUnloadPlateNumber = -1;

                if (LoaderPlateNumber != -1)
                    Device.Loader_LoadPlate(LoaderPlateNumber, LoadPlate_continue);
                else
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneParamDelegate(LoadPlate_continue), 0); // act as if load went well
            }
        }

        /// <summary>
        /// A good result frees the loader and records LastPlateIdx. It then sets the plate to
        /// Acknowledged, the same state a user confirmation reaches, so validation follows the same
        /// path without the ID check.
        /// </summary>
        private static void LoadPlate_continue(object o)
        {
            int RetVal = (int)o;
            if (RunAborted) return;
            if (Device.IsError(RetVal))  // fatal
            {
                if (AskToRetryOrAbort()) return;
                _LoaderStartLoadPlate();	// retry
            }
            else	// good so far
            {
                LoaderIsBusy = false;
                LastPlateIdx = LoaderPlateNumber;
                SetPlateState(PlateStates.Acknowledged);
                Evaluate();
            }
        }

        /// <summary>
        /// Shows a modal loader error dialog. It returns true after aborting the run, which tells
        /// the caller to stop. It returns false when the user chose Retry.
        /// </summary>
        private static bool AskToRetryOrAbort()
        {
            if (Message.Show("S.Run.LoaderErr", new List<string> { "S.Retry", "S.Abort" }, new List<Results> { Results.Retry, Results.Cancel },
                new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary }) == Results.Cancel)
            {
                AbortRun();
                return true;	// true also means "done" and exit
            }
            return false;
        }
        #endregion

        #region Cassette Functions / support functions

        /// <summary>
        /// Once the run is aborted, every requested state is forced to Idle. The previous state is
        /// kept so InitLoopAction can detect a transition into a state. FilledBtn loses default
        /// status on every call and gets it back only in the filling states.
        /// </summary>
        public static void SetCassetteState(CassetteStates NewState)
        {
            if (RunAborted) NewState = CassetteStates.Idle;  // essentially cancel any pending requests

            PrevCassetteState = CassetteState;
            CassetteState = NewState;

            RunEx_Main Main = Globals.RunEx.MainEx;

            CassetteVisual PanelVisual = Main.PanelCV;

            Main.FilledBtn.IsDefault = false; //CR 1103  This is the default button after we say we've dispensed a fluid!

            switch (CassetteState)
            {
                case CassetteStates.Idle:
                    Singleton.StatusCassetteVisible = false;
                    Main.OpenCassetteRegion(false);
                    break;

                case CassetteStates.ReadyToLoad:
                    SetCassetteLoadMessage();
                    // A fluid was prompted on the previous cassette. With a counted-cell cassette
                    // and developer access, the prime-check dialog repeats while the user answers
                    // Yes, and stops once No sets NotDone. Any exception is only logged, so the
                    // reset below still runs.
                    if (Singleton.LastPromptedFluidIdx2 != -1)
                    {
                        Split LastSplit = PrevHeadSplit;
                        try
                        {
                            if (LastSplit.Cassette.IsCountedCellCassette && Globals.AccessLevel >= AccessLevels.Developer)
                            {
                                bool NotDone = false;
                                while (!NotDone)
                                {

                                    string s2 = CheckForDispenseHeadPrime(Singleton.LastPromptedFluidIdx2, LastSplit.Fluid, true);

                                    s2 += "[HP] CASSETTE HAS FINISHED DISPENSING: CHECK FOR PRIME AGAIN?";

                                    MessageBoxResult z;
                                    z = MessageBox.Show(s2, "[HP]Prime Detect", MessageBoxButton.YesNo);

                                    if (z == MessageBoxResult.No) NotDone = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Exception during prime detect");
                            logger.Error(ex.ToString());
                        }
                    }
                    Singleton.LastPromptedFluidIdx2 = -1;

                    // Clears the dispense and fill head indexes and unlocks the cassette, then
                    // shows the load overlay and enables the load button for the next cassette.
                    Singleton.DispenseHead = Singleton.CurrentFillHeadIdx = -1;
                    Singleton.CassetteLocked = false;
                    PanelVisual.ResetOverlays();
                    PanelVisual.ShowLoadOverlay(true);
                    Main.CassetteLoadedBtn.IsEnabled = true;
                    Singleton.LoadingCassette = true;
                    Singleton.FillingCassette = false;
                    Singleton.LockCassetteVisible = false;
                    Singleton.StatusCassetteVisible = false;
                    Main.OpenCassetteRegion(true);

                    string PromptMessage = "User is prompted to load a " + Singleton.DesiredCassetteName() + " cassette";
                    Bridelor.Event.LogGxP("DISPENSING", "PROMPT", "CASSETTE", PromptMessage);

                    // AutoLoadCassetteMustBeRemoved is set when a cassette reaches ReadyToFill.
                    // Outside loop runs, the load overlay is hidden and position 0 shown blocked
                    // until the removal check sees the old cassette taken out.
                    if (AutoLoadCassetteMustBeRemoved && !Globals.LoopRun)
                    {
                        Globals.RunEx.MainEx.PanelCV.ShowLoadOverlay(false);
                        Globals.RunEx.MainEx.PanelCV.ShowBlocked(0);
                        EnableRemoveCassetteCheck();
                    }

                    Device.LEDOff();

                    if (!Globals.LoopRun)
                        EnableAutoLoadCassette();

                    // special handling - loop running
                    if (Utils.InitLoopAction(CassetteState, PrevCassetteState, CassetteStates.ReadyToLoad) && !Globals.PauseDemoMode)
                    {
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - Cassette state is ReadyToLoad"));
                        Utils.DoActionWhenSafe(CassetteLoadedFromUser, (Globals.DemoMode ? (Globals.SecondsForEachStepDemoMode - 500) : 2500), true);
                    }
                    break;

                // These three states share the cleared load prompt and the disabled load button.
                // Only ReadyToFill marks the cassette for later removal and unblocks position 0.
                // In loop runs it also schedules AllHeadsFilled.
                case CassetteStates.Acknowledged:
                case CassetteStates.Validating:
                case CassetteStates.ReadyToFill:
                    PanelVisual.ShowLoadOverlay(false);
                    Main.CassetteLoadTB.Text = null;
                    Main.CassetteLoadedBtn.IsEnabled = false;
                    EvaluateCassetteLockVisibility();
                    Main.OpenCassetteRegion(true);
                    if (CassetteState == CassetteStates.ReadyToFill)
                    {
                        AutoLoadCassetteMustBeRemoved = true;
                        PanelVisual.RemoveBlocked(0);
                        if (!Globals.LoopRun)
                            EnableRemoveCassetteCheck();
                    }

                    // special handling - loop running
                    if (Utils.InitLoopAction(CassetteState, PrevCassetteState, CassetteStates.ReadyToFill) && !Globals.PauseDemoMode)
                    {
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - Cassette state is ReadyToFill"));
                        Utils.DoActionWhenSafe(AllHeadsFilled, (Globals.DemoMode ? Globals.SecondsForEachStepDemoMode : 1000), true);
                    }
                    break;

                case CassetteStates.FillingAndDispensing:
                case CassetteStates.FillingAndDispensingBlocked:
                    // The combined "all filled and max load" control is visible only while pending
                    // split visuals exist.
                    Main.AllFilledAndMaxLoad.Visibility = Singleton.PendingSplitVisuals.Count < 1 ? Visibility.Collapsed : Visibility.Visible;

                    Singleton.LoadingCassette = false;
                    Singleton.FillingCassette = true;
                    Singleton.HelpPanelVisible = true;

                    Main.FilledBtn.IsDefault = true; //CR 1103  This is the default button after we say we've dispensed a fluid!
                    EvaluateCassetteLockVisibility();
                    Main.OpenCassetteRegion(true);

                    // LastPromptedFluidIdx holds the head last logged, so re-entering a filling
                    // state for the same head logs no second prompt. Example: head index 1 gives
                    // "second dispense head with " plus the fluid's long label.
                    if (Singleton.CurrentFillHeadIdx != Singleton.LastPromptedFluidIdx)
                    {
                        Split S = CurrentCassetteHeadInfo[Singleton.CurrentFillHeadIdx].Split;
                        string FluidAndHead = (Singleton.CurrentFillHeadIdx + 1).ToOrdinalWords() + " dispense head with " + S.Fluid.LongLabel;

                        string PromptMessage2 = "User is prompted to load " + FluidAndHead;
                        Bridelor.Event.LogGxP("DISPENSING", "PROMPT", "FLUID", PromptMessage2, Event.GxPTypeData("FLUID", S.Fluid.ToDictionary(false)));

                        Singleton.LastPromptedFluidIdx = Singleton.CurrentFillHeadIdx;
                    }
                    break;

                case CassetteStates.DispensingLocked:
                case CassetteStates.DispensingOnly:
                case CassetteStates.HeadsAvailable:
                    // Filling is over for this cassette, so the fill head index is cleared. A
                    // locked cassette keeps its current region and status visuals. The other two
                    // states refresh the status cassette, show it and close the load region.
                    Singleton.CurrentFillHeadIdx = -1;
                    Singleton.LoadingCassette = false;
                    Singleton.FillingCassette = false;

                    EvaluateCassetteLockVisibility();
                    if (CassetteState != CassetteStates.DispensingLocked)
                    {
                        RefreshStatusCassetteVisual();
                        Singleton.StatusCassetteVisible = true;
                        Main.OpenCassetteRegion(false);
                    }
                    Main.FluidWarningTB.Text = "";
                    break;
            }
        }

        /// <summary>
        /// Builds the prompt from inline runs: "Load a " or, when the old cassette must be removed,
        /// "Load a new ", then the bold desired type name. With a current split fluid, a
        /// single-head type adds " for fluid " and the bold fluid name, and a multi-head type adds
        /// " for multiple fluids". With no current split fluid there is no suffix.
        /// DesiredCassetteType must be set before calling.
        /// </summary>
        public static void SetCassetteLoadMessage()
        {
            // note - this message actually remains the same after loading a cassette, for single or multiple fluid filling
            Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Clear();
            if (AutoLoadCassetteMustBeRemoved)
                Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Add(new Run("Load a new "));
            else
                Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Add(new Run("Load a "));
            Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Add(new Run(DesiredCassetteType.Name) { FontWeight = FontWeights.Bold });
            if (CurrentSplitFluid != null)
            {
                if (DesiredCassetteType.Heads == 1)
                {
                    Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Add(new Run(" for fluid "));
                    Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Add(new Run(CurrentSplitFluid.Name) { FontWeight = FontWeights.Bold });
                }
                else
                {
                    Globals.RunEx.MainEx.CassetteLoadTB.Inlines.Add(new Run(" for multiple fluids"));
                }
            }
            if (!Globals.SuppressRunHelpPanel)
            {
                ShowHelp();
                Globals.RunEx.MainEx.HelpMovie.Visibility = System.Windows.Visibility.Visible;
            }
            Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = System.Windows.Visibility.Collapsed;

        }

        /// <summary>
        /// Decides the next cassette state from a fixed order of checks, and the first matching
        /// branch returns. Its result is true when the cassette state at return differs from the
        /// state on entry. Example: entering at Acknowledged with validation moving it to
        /// Validating returns true. Entering at ReadyToLoad returns false at once.
        /// </summary>
        private static bool EvaluateCassette()
        {
            CassetteStates InitCassetteState = CassetteState;

            // various exit conditions
            if (SplitsCalculatingInBackground) return false;  // try to get splits back from C++ asap, since we're waiting on that result
            if (RunAborted) return false;
            if (CassetteState == CassetteStates.ReadyToLoad || CassetteState == CassetteStates.Validating) return false;  // user interaction required
            // Acknowledged hands over to CassetteValidate. If validation cannot start yet, such as
            // while the stage moves, the state is unchanged and false is returned.
            if (CassetteState == CassetteStates.Acknowledged)
            {
                CassetteValidate();
                return InitCassetteState != CassetteState;
            }

            // end of a run -- make sure proceeding evaluation ends up at ReadyToLoad
            if (CassetteState == CassetteStates.Idle && DesiredCassetteType == null)
                return InitCassetteState != CassetteState;
            // No cassette type is wanted, so the cassette side goes Idle.
            if (DesiredCassetteType == null)
            {
                SetCassetteState(CassetteStates.Idle);
                return InitCassetteState != CassetteState;
            }

            // if wrong/no cassette present, must move for load
            if ((CurrentCassetteType == null) || (!CurrentCassetteType.ValidForDesiredTypeAndFluid(DesiredCassetteType, CurrentSplitFluid)))
            {
                if (!Device.BypassAll && HomePogos()) return InitCassetteState != CassetteState;  // move Pogo out of way for cassette load and return if another Evaluate() is already started
                if (PlateState == PlateStates.Dispensing || PlateState == PlateStates.Idle)
                {   // only prompt for stage move here if previous sequence involved a Plate dispense
                    if (Device.BypassAll) Event.LogEvent("DEVICE", "STAGE", "CASSETTE_LOAD", "NO");
                    else
                    {
                        Event.LogEvent("DEVICE", "STAGE", "CASSETTE_LOAD", "YES");
                        ContinueOpts RetVal;
                        do
                        {
                            RetVal = CheckDeviceReturn(Device.MoveStageForCassetteLoad());
                        } while (RetVal == ContinueOpts.Retry);
                        if (RetVal == ContinueOpts.Abort) return InitCassetteState != CassetteState;
                    }
                }
                SetCassetteState(CassetteStates.ReadyToLoad);
                return InitCassetteState != CassetteState;
            }

            // must remove cassette before filling resumes
            if (AllSplitsDispensedFromCassette())
            {
                // Every split on the cassette has no sub-splits left, which also holds with no
                // heads at all. With no available heads, the cassette type is forgotten so the
                // next pass asks for a new cassette. A pending split recalculation is used up once
                // here.
                if (AvailHeadCount(0, false) < 1)
                {
                    CurrentCassetteType = null; // already homed stage/pogo above!
                    SetCassetteState(CassetteStates.Idle);
                }
                else SetCassetteState(CassetteStates.HeadsAvailable);  // for disposition
                if (RecalculateSplitsAfterCassette)
                {
                    RecalculateSplitsAfterCassette = false;
                    RecalcSplitsDuringRun();
                }
                return InitCassetteState != CassetteState;
            }

            if (CassetteState == CassetteStates.HeadsAvailable)
            {// always post this
                PrepCassetteForFilling();
                return InitCassetteState != CassetteState;
            }

            // all heads filled - only dispensing remains
            if (AllHeadsFilledOnCassette())
            {
                SetCassetteState(Singleton.CassetteLocked ? CassetteStates.DispensingLocked : CassetteStates.DispensingOnly);
                Device.LEDOff();
                // The recalculation flag is cleared only when no split is running. Heads still
                // allocated but undispensed keep the cassette in a dispensing state. Otherwise
                // used heads are marked and MarkUsed is emptied.
                if (RecalculateForOffDispenseHeads && !RunningASplit)
                {
                    RecalculateForOffDispenseHeads = false;
                    if (NoHeadsToFillOnCassette())
                    {
                        Device.LEDOff();
                        if (AllocatedAndUndispensedHeadCount() > 0)  // must wait for paused heads to finish
                        {
                            SetCassetteState(Singleton.CassetteLocked ? CassetteStates.DispensingLocked : CassetteStates.DispensingOnly);
                            return InitCassetteState != CassetteState;
                        }
                        else
                        {
                            CheckToMarkUsedHeads();
                            MarkUsed.Clear();
                            return InitCassetteState != CassetteState;
                        }
                    }
                }
                return InitCassetteState != CassetteState;
            }

            // ready to fill - see if any fluid heads need to be filled
            if (CassetteState == CassetteStates.ReadyToFill)
            {
                // A cassette ready to fill with no available heads goes Idle.
                if (AvailHeadCount(0, false) < 1)
                {
                    SetCassetteState(CassetteStates.Idle);
                    return InitCassetteState != CassetteState;
                }

                if (PrimaryCassetteInfo == null)
                    return InitCassetteState != CassetteState;

                // see if we can use more heads, but they aren't posted
                int NumHeads = RunHeadOrder.Count();
                int PostedHeads = AvailHeadCount(0, false);
                if (NumHeads > PostedHeads)
                {
                    // recalc with available heads and go back to beginning of evaluation
                    RecalcSplitsDuringRun();
                    return InitCassetteState != CassetteState;
                }
            }

            // go back to dispensing to turn off unused heads and close out unused splits!
            if (!RunningASplit && NoHeadsToFillOnCassette())
            {
                Device.LEDOff();
                if (AllocatedAndUndispensedHeadCount() > 0)  // must wait for paused heads to finish
                {
                    SetCassetteState(Singleton.CassetteLocked ? CassetteStates.DispensingLocked : CassetteStates.DispensingOnly);
                    return InitCassetteState != CassetteState;
                }
                else
                {
                    CheckToMarkUsedHeads();
                    MarkUsed.Clear();
                    return InitCassetteState != CassetteState;
                }
            }

            // update visuals
            UpdateVisualFluidListAndFillHead();

            // fill next available head, if any
            if (NoHeadsToFillOnCassette())
            {
                SetCassetteState(Singleton.CassetteLocked ? CassetteStates.DispensingLocked : CassetteStates.DispensingOnly);
                Device.LEDOff();
                return InitCassetteState != CassetteState;
            }
            else
            {
                if (CurrentSplit.NotFilled || Singleton.IsStoppedByCassetteLock == true)
                    SetCassetteState(CassetteStates.FillingAndDispensingBlocked);
                else SetCassetteState(CassetteStates.FillingAndDispensing);

                return InitCassetteState != CassetteState;
            }
        }

        /// <summary>
        /// Brings the panel cassette visual in line with the status cassette visual. It is used
        /// before the status cassette is shown.
        /// </summary>
        private static void RefreshStatusCassetteVisual()
        {
            RunEx_Main Main = Globals.RunEx.MainEx;
            Main.PanelCV.InitializeToMatch(Main.StatusCV);
        }

        /// <returns>true only if no heads remain to be filled</returns>
        private static bool NoHeadsToFillOnCassette()
        {
            // Returns true for an empty head list. Heads without a split are ignored.
            foreach (CassetteHeadInfo CHInfo in CurrentCassetteHeadInfo)
            {
                if (CHInfo.Split != null && CHInfo.HeadState != HeadStates.Filled) return false;
            }
            return true;
        }

        /// <summary>
        /// GOOD and BAD heads must be filled, split = null is end of head... BAD heads don't impact
        /// </summary>
        private static bool AllHeadsFilledOnCassette()
        {
            // Returns true for an empty head list. Only a head with a split in the Good state
            // counts as still needing a fill.
            foreach (CassetteHeadInfo CHInfo in CurrentCassetteHeadInfo)
            {
                if (CHInfo.Split != null && CHInfo.HeadState == HeadStates.Good) return false;
            }
            return true;
        }

        /// <summary>
        /// A split with sub-splits left means dispensing from this cassette is unfinished. Heads
        /// with no split do not count.
        /// </summary>
        private static bool AllSplitsDispensedFromCassette()
        {
            foreach (CassetteHeadInfo CHInfo in CurrentCassetteHeadInfo)
            {
                if (CHInfo.Split != null)
                {
                    if (CHInfo.Split.SubSplits.Count() > 0) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Forgets the current cassette and its head info before homing, even if homing is later
        /// aborted, so the next evaluation treats the cassette as absent. Device errors are retried
        /// while the answer is Retry. It returns true only when the user aborts.
        /// </summary>
        public static bool HomePogos()
        {
            CurrentCassetteType = null;
            CurrentCassetteHeadInfo.Clear();

            ContinueOpts RetVal;
            do
            {
                RetVal = CheckDeviceReturn(Device.PogoHome());
            } while (RetVal == ContinueOpts.Retry);
            if (RetVal == ContinueOpts.Abort) return true;

            return false;
        }

        #endregion

        /// <summary>
        /// Accepted only when the cassette is ReadyToLoad and the run is Waiting. The Acknowledged
        /// state then leads EvaluateCassette to call CassetteValidate. The help movie is restarted
        /// and the help text and load message are rebuilt for the desired type before evaluation.
        /// </summary>
        public static void CassetteLoadedFromUser()
        {
            if (CassetteState != CassetteStates.ReadyToLoad) return;
            if (RunState != RunStates.Waiting) return;

            // don't need to process at this time, since cassette not positioned yet - still have to move to the load area!
            SetCassetteState(CassetteStates.Acknowledged);

            string CassetteMessage = "User has acknowledged loading a " + Singleton.DesiredCassetteName() + " cassette";
            Bridelor.Event.LogGxP("DISPENSING", "RESPOND", "CASSETTE", CassetteMessage);

            RestartHelpMovie = true;
            HelpMovieEnded();
            SetupHelpText(DesiredCassetteType);
            SetCassetteLoadMessage();

            Evaluate();
        }

        /// <summary>
        /// Runs only from Acknowledged, with stage and pogo idle, outside initialization and while
        /// the run is live. Setting Validating first makes EvaluateCassette wait while the dispense
        /// heads initialize asynchronously, with CassetteValidate_continue as the callback.
        /// </summary>
        private static void CassetteValidate()
        {
            if (CassetteState != CassetteStates.Acknowledged) return;

            if (StageOrPogoActive) return;  // note - ok if upper in motion

            if (Initializing) { Message.ShowDebug("CassetteLoaded attempted while initializing!"); return; }
            Globals.RunEx.MainEx.FilledBtn.Focus();

            if (RunAborted) return;

            SetCassetteState(CassetteStates.Validating);

            // In loop runs that bypass the FirSys hardware, the bypass is switched off before the
            // dispense heads initialize.
            if (Globals.LoopRun && Globals.LoopBypassFirSys) Device.Singleton.Hw.FirSys.Bypass = false;
            Device.InitDispenseheads(CassetteValidate_continue);
        }

    }
}
