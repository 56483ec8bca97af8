using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls.Ribbon;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Printing;
using HPD;
using static HPD.D100;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using Humanizer;

namespace Bridelor
{
    public partial class RunUX : PropertyChangedBase
    {
        #region DispenseheadValidateInjectCassette

        /// <summary>
        /// Callback run after the dispense heads are initialised, and again after each retry. It
        /// checks the loaded cassette and then either shows an error or moves the cassette to
        /// ReadyToFill.
        /// </summary>
        private static void CassetteValidate_continue(int Error, Device.DHType LoadedCassetteType, List<int> DHStatus)
        {
            // An aborted run ignores late callbacks from the hardware, so a finished init cannot
            // restart cassette handling.
            if (RunAborted)
            {
                return;
            }
            // Cleared before the checks so that the removal thread does not close an error box
            // that belongs to an earlier cassette.
            CassetteErrorDisplaying = false;

            // handle return value
            ContinueOpts copts = CheckDeviceReturn(Error, null, /* notify */ false);
            // Only Retry and Abort leave early. Every other option falls through and is treated as
            // success.
            switch (copts)
            {
                case ContinueOpts.Retry:
                    // Retry homes the pogos before it re-inits the heads. It passes this method in
                    // again as the callback, so the check runs once more when that attempt
                    // finishes.
                    Device.PogoHome();
                    Device.InitDispenseheads(CassetteValidate_continue);
                    return;

                case ContinueOpts.Abort:
                    return;
            }

            // In loop runs with the bypass option set, the FirSys bypass is forced on before the
            // cassette is analysed.
            if (Globals.LoopRun && Globals.LoopBypassFirSys)
            {
                Device.Singleton.Hw.FirSys.Bypass = true;
            }

            // success
            List<bool> used = new List<bool>();
            // One used-flag per head, all false by default. Real hardware reports head usage
            // through DHStatus instead, so these flags only change in the simulated-cassette
            // dialog below.
            for (int h = 0; h < 8; h++)
            {
                used.Add(false);
            }

            // In simulation or loop runs, the real cassette ID is replaced by the desired type, or
            // by whatever the user picks in the dialog.
            if (Singleton.Simulating || Globals.LoopRun)
            {
                if (!Singleton.SimulateCassette)
                {
                    LoadedCassetteType = DesiredCassetteType.DHType;
                }
                else
                {
                    // The cassette region is opened before the dialog so the user can see the
                    // cassette panel while choosing.
                    Globals.RunEx.MainEx.OpenCassetteRegion(true);
                    var simDlg = new SimCassette((int)DesiredCassetteType.DHType);

                    Cassette foundCassette = simDlg.SelectedCassette;
                    LoadedCassetteType = foundCassette.DHType;

                    // Dialog checkbox N maps to head index N-1. The dialog always offers eight
                    // heads, no matter how many the chosen type has.
                    used[0] = simDlg.dh1.IsChecked.Value;
                    used[1] = simDlg.dh2.IsChecked.Value;
                    used[2] = simDlg.dh3.IsChecked.Value;
                    used[3] = simDlg.dh4.IsChecked.Value;
                    used[4] = simDlg.dh5.IsChecked.Value;
                    used[5] = simDlg.dh6.IsChecked.Value;
                    used[6] = simDlg.dh7.IsChecked.Value;
                    used[7] = simDlg.dh8.IsChecked.Value;
                }
            }

            List<HeadStates> statetypes;

            // Sets CurrentCassetteType and returns one HeadStates entry per head. The overall
            // result decides which branch below runs.
            var newstate = Cassette.AnalyzeCassetteState(LoadedCassetteType, out CurrentCassetteType, DHStatus, out statetypes,
                Globals.RunEx.MainEx.PanelCV, used, DesiredCassetteType, Singleton.Simulating);

            // The head info list is rebuilt to match statetypes, so its indices line up with the
            // physical head indices used everywhere else.
            CurrentCassetteHeadInfo.Clear();
            // One character per head for the trace log. For example, Good, Bad, Good, Skipped
            // gives "GBGS". A state not listed here adds no character, so the string can be
            // shorter than the head count.
            string statechars = "";
            foreach (var state in statetypes)
            {
                CurrentCassetteHeadInfo.Add(new CassetteHeadInfo(state));

                switch (state)
                {
                    case HeadStates.Unknown:
                        statechars += "U";
                        break;
                    case HeadStates.Good:
                        statechars += "G";
                        break;
                    case HeadStates.Bad:
                        statechars += "B";
                        break;
                    case HeadStates.Filled:
                        statechars += "F";
                        break;
                    case HeadStates.Skipped:
                        statechars += "S";
                        break;
                }
            }


            switch (newstate)
            {
                // Each error branch first resets the cassette to ReadyToLoad. If homing the pogos
                // reports true, it returns without showing an error or running the cleanup at the
                // end of this method.
                case NewCassetteStates.NoIDRead:
                    if (CassetteValidate_clear())
                    {
                        return;
                    }

                    // Set before the message is shown so the removal thread knows a cassette error
                    // box is open and will close it when the cassette is pulled.
                    CassetteErrorDisplaying = true;
                    Message.ShowError(Errors.NoCassette);
                    Event.LogGxP("DISPENSING", "ERR", "CASSETTE", "Loaded cassette cannot be detected!");
                    break;

                case NewCassetteStates.UnsupportedType:
                    if (CassetteValidate_clear())
                    {
                        return;
                    }

                    CassetteErrorDisplaying = true;
                    Message.ShowError(Errors.UnsupportedCassette);
                    Event.LogGxP("DISPENSING", "ERR", "CASSETTE", "Loaded cassette is unsupported type!");
                    break;

                case NewCassetteStates.WrongType:
                    if (CassetteValidate_clear())
                    {
                        return;
                    }

                    CassetteErrorDisplaying = true;
                    Message.ShowErrorWithParameter(Errors.WrongCassetteType, DesiredCassetteType.Name);
                    Event.LogGxP("DISPENSING", "ERR", "CASSETTE", "Loaded cassette is the wrong type!");
                    // On a wrong type, the help panel is reset to the best-practice text so the
                    // user sees the positioning tip again.
                    Globals.RunEx.MainEx.HelpMovie.Visibility = Visibility.Visible;
                    Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = Visibility.Collapsed;
                    Globals.RunEx.MainEx.HelpTitleTB.Text = UILocalization.GetString("S.Run.BestPractice", false);
                    Globals.RunEx.MainEx.HelpBodyTB.Text = UILocalization.GetString("S.Run.PositionTip", false);
                    Globals.RunEx.MainEx.HelpBodyHighlightTB.Text = UILocalization.GetString("S.Run.T8Warning", false);
                    break;

                case NewCassetteStates.AllUsedOrBad:
                    if (CassetteValidate_clear())
                    {
                        return;
                    }

                    CassetteErrorDisplaying = true;
                    logger.Error("Errors.NoGoodHeads");
                    Message.ShowError(Errors.NoGoodHead);
                    Event.LogGxP("DISPENSING", "ERR", "CASSETTE", "Loaded cassette is used or faulty!");
                    break;
                case NewCassetteStates.OK:
                case NewCassetteStates.PartiallyUsed:

                    Event.LogTrace("CASSETTE", "LOAD", "GOOD", statechars);
                    // CassetteIdx is advanced only for accepted cassettes. Rejected ones are never
                    // given a report index.
                    CassetteIdx++;
                    Globals.RunEx.MainEx.HelpMovie.Visibility = Visibility.Visible;
                    Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = Visibility.Collapsed;
                    if (!LoadSurfactantFreeCassetteForEventLog)
                    {
                        Globals.RunEx.MainEx.HelpMovie.Visibility = Visibility.Visible;
                        Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = Visibility.Collapsed;
                        Globals.RunEx.MainEx.HelpTitleTB.Text = UILocalization.GetString("S.Run.BestPractice", false);
                        Globals.RunEx.MainEx.HelpBodyTB.Text = UILocalization.GetString("S.Run.PositionTip", false);
                        Globals.RunEx.MainEx.HelpBodyHighlightTB.Text = UILocalization.GetString("S.Run.T8Warning", false);
                    }
                    else
                    {
                        Globals.RunEx.MainEx.HelpMovie.Visibility = Visibility.Visible;
                        Globals.RunEx.MainEx.SurfactantFreeHelpImage.Visibility = Visibility.Collapsed;
                        Globals.RunEx.MainEx.HelpTitleTB.Text = UILocalization.GetString("S.Run.BestPractice", false);
                        Globals.RunEx.MainEx.HelpBodyTB.Text = UILocalization.GetString("S.Run.PositionTip", false);
                        Globals.RunEx.MainEx.HelpBodyHighlightTB.Text = UILocalization.GetString("S.Run.T8Warning", false);
                    }
                    // The run ID comes from whatever is in the ID box at this moment. The box is
                    // emptied at the end of this method, ready for the next cassette.
                    CassetteRunIDs.Add(Globals.RunEx.MainEx.CassetteIDEdit.Text.Trim());

                    var finalcassetype = CurrentCassetteType;
                    string actualname = finalcassetype.Name;
                    Cassette actualcassette = finalcassetype;

                    // The surfactant-free variant is found by adding "sf" to the cassette name.
                    // For example, a cassette named "X" becomes "Xsf". CurrentCassetteType is
                    // replaced, so later reports and head data use the SF variant.
                    if (LoadSurfactantFreeCassette && CurrentSplitFluid.IsSurfactantFreeStarCompatible && !finalcassetype.IsSurfactantFree)
                    {
                        // switch to SF version of the cassette
                        actualname += "sf";
                        actualcassette = Cassette.FindCassetteByName(actualname);
                        CurrentCassetteType = actualcassette;
                    }

                    // The report numbers cassettes from 1. For example, CassetteIdx 0 is shown as
                    // cassette 1.
                    Reports.AddEvent(EventTypes.CassetteLoad, UILocalization.GetStringWithParameters("S.Report.CassetteLoad", new object[] { CassetteIdx + 1, actualcassette.Name }, false));

                    // This flag only shapes the help text for one load, so it is reset once the
                    // load event has been recorded.
                    LoadSurfactantFreeCassetteForEventLog = false;

                    Reports.AddCassetteData(actualcassette, CassetteIdx);
                    Reports.UpdateCassetteHeadStates(CassetteIdx, CurrentCassetteHeadInfo);

                    WriteNewCassetteInfo = true;
                    // Kept so prime detection can still check the previous cassette after a new
                    // one has replaced CurrentCassetteType.
                    LastCassetteType = CurrentCassetteType;
                    // Pending marks for used heads belonged to the old cassette. If they were
                    // kept, they would be written to the new cassette's heads.
                    MarkUsed.Clear();

                    PrepCassetteForFilling();

                    break;
            }

            // Runs for every outcome that did not return early, so the ID box is emptied after
            // both errors and successes.
            Globals.RunEx.MainEx.CassetteIDEdit.Text = "";
            Globals.RunEx.MainEx.CassetteIDEdit.Text = "";
            CassetteErrorDisplaying = false;

            // Re-evaluates the run UI after the new state and head info are in place.
            Evaluate();
        }

        /// <summary>
        /// Resets the cassette to ReadyToLoad and makes the auto-load thread wait until this
        /// cassette is physically removed. Without that, the same rejected cassette would be
        /// detected again right away. Returns the result of homing the pogos, and a true result
        /// makes the caller skip its error.
        /// </summary>
        private static bool CassetteValidate_clear()
        {
            AutoLoadCassetteMustBeRemoved = true;
            SetCassetteState(CassetteStates.ReadyToLoad);
            if (HomePogos())
            {
                return true;
            }

            return false;
        }

        private static void PrepCassetteForFilling()
        {
            // Heads must get their splits before the state changes to ReadyToFill, because the
            // visual list built next reads those splits.
            FillCurrentCassetteFromRunHeadOrder();
            SetCassetteState(CassetteStates.ReadyToFill);
            UpdateVisualFluidListAndFillHead();
        }

        #endregion DispenseheadValidateInjectCassette

        #region Head management and filling

        /// <summary>
        /// Report the prime-detect results for the fluid in a counted-cell cassette.
        /// </summary>
        /// <returns>An empty string if nothing was checked, otherwise the prime-detect results.</returns>
        public static string CheckForDispenseHeadPrime(int HeadIdx, Fluid fluid, bool CheckPrevCassette = false)
        {
            string note = "";

            var cassette = CheckPrevCassette ? LastCassetteType : CurrentCassetteType;
            // Only counted-cell cassettes are checked. Any other cassette, or a null one, returns
            // an empty string without showing a notification.
            if (cassette != null && cassette.IsCountedCellCassette)
            {
                note = "";

                Message.CloseCurrentNotificationNow();
                Message.ShowNotification(Notifications.PrimeDetect, false, null, false, -1, false, true, false, null, true);

                // Each fluid group has a base class ID, and one ROM fluid ID is looked up for each
                // pinch point. For example, a sticky-cell fluid on a 2-pinch cassette queries
                // classes 110 and 111.
                int pdetectfluidbase;
                var fclass = FluidClass.Classes[fluid.ClassID];
                switch (fclass.Fluid_Group.GroupType)
                {
                    case FluidGroupType.StandardCells:
                        pdetectfluidbase = 100;
                        break;
                    case FluidGroupType.StickyCells:
                        pdetectfluidbase = 110;
                        break;
                    case FluidGroupType.Beads:
                        pdetectfluidbase = 120;
                        break;
                    // This return leaves the prime-detect notification open, because the close
                    // call further down is skipped.
                    default:
                        // other fluid types skip
                        return note;
                }
                for (int pdetectfluid = 0; pdetectfluid < cassette.PinchpointCount; pdetectfluid++)
                {
                    var RomID = FluidClass.ROMClassIDFromClass(pdetectfluidbase + pdetectfluid, 0);
                    // A pinch point with no ROM class (ID 0 or below) is skipped, and nothing is
                    // added to the note for it.
                    if (RomID <= 0)
                    {
                        continue;
                    }

                    bool pdeclared;
                    int psensorused;
                    double pvalue1, pvalue2, pvalue3, pvalue4, pr1, pr2, pc1, psd, prmse;

                    // The return code is not checked here. The out values are logged the same way
                    // whatever the call returns.
                    int ok = Device.Singleton.Hw.PrimeDetect(RomID, out pdeclared, out psensorused, out pvalue1, out pvalue2, out pvalue3, out pvalue4, out pr1, out pr2, out pc1, out psd, out prmse);

                    string foundresult = $"    ROM Fluid Id={RomID}, prime={pdeclared}\n        sensor={psensorused}, r1={pr1}, r2={pr2}, c1={pc1}\n        stdev={Math.Round(psd, 2)}, RMSE={Math.Round(prmse, 2)}";
                    logger.Info(CheckPrevCassette ? "PRIME DETECT FOR COMPLETED DISPENSE" : "PRIME DETECT FOR NEW CASSETTE INSERTION");
                    logger.Info(foundresult);
                    note = note + foundresult + "\n\n";
                }
                Message.CloseCurrentNotificationNow();
            }
            return note;
        }

        /// <summary>
        /// Check for the existence of fill information that should be added to an error message.
        /// </summary>
        private static void CheckForFillDataErrors(int HeadIdx, bool CheckIfValidToFill = false, bool CheckIfFilled = false, SplitVisual visual_split = null)
        {
            Cassette cc = CurrentCassetteType;
            var ch = CurrentCassetteHeadInfo[HeadIdx];
            Split sp = ch.Split;
            switch (ch.HeadState)
            {
                case HeadStates.Unknown:
                    break;
                case HeadStates.Good:
                    break;
                case HeadStates.Bad:
                    break;
                case HeadStates.Filled:
                    break;
                case HeadStates.Skipped:
                    break;
            }
        }

        private static void UpdateVisualFluidListAndFillHead()
        {
            Globals.RunEx.MainEx.CloseLoadVolume();

            RunEx_Main rxm = Globals.RunEx.MainEx;
            // The fill list is rebuilt from scratch each time, so the visuals always match the
            // current head info.
            Singleton.FillingSplitVisual = null;
            Singleton.PendingSplitVisuals.Clear();

            // Reset to 0 so that the largest remaining load volume can be collected by the loop
            // below.
            Singleton.MaxLoadVolume = 0;

            Split firstsplit = null;
            for (int hid = 0; hid < CurrentCassetteHeadInfo.Count(); hid++)
            {
                CheckForFillDataErrors(hid);
                var chi = CurrentCassetteHeadInfo[hid];

                Split newsplit = chi.Split;

                // Bad and skipped heads are drawn as blocked even when they still have a split.
                if (chi.HeadState == HeadStates.Bad || chi.HeadState == HeadStates.Skipped)
                {
                    Globals.RunEx.MainEx.PanelCV.ShowBlocked(hid);
                }

                // Filled heads and heads without a split take no further part. They get no visual
                // and do not count toward the maximum volume.
                if (newsplit == null || chi.HeadState == HeadStates.Filled)
                    continue;

                // The lowest-index unfilled head with a split becomes the current fill head, and
                // its LED is lit.
                if (firstsplit == null)
                {
                    firstsplit = newsplit;
                    Singleton.CurrentFillHeadIdx = hid;
                    Singleton.LastPromptedFluidIdx2 = Singleton.CurrentFillHeadIdx;
                    Device.LEDSet(hid, newsplit.Cassette);
                }

                string msg = "";
                // A fluid message is shown only for fluids that are actually dispensed.
                if (newsplit.Fluid.HasFluidMessage && !newsplit.Fluid.NoDispense)
                {
                    msg = newsplit.Fluid.GetFluidMessage;
                }

                var vsplit = new SplitVisual(newsplit)
                {
                    IsCurrent = newsplit == firstsplit,
                    MoreToolTip = GetFluidNote(newsplit.Fluid),
                    GetFluidMessage = msg,
                };

                if (newsplit.Fluid.HasFluidMessage && !newsplit.Fluid.NoDispense)
                {
                    vsplit.FluidMsgg.Inlines.Add(new Run("Warning: ") { FontWeight = FontWeights.Bold });
                    vsplit.FluidMsgg.Inlines.Add(UILocalization.GetString(vsplit.GetFluidMessage));
                    vsplit.WarningIconRunEx.Visibility = Visibility.Collapsed;
                }
                else
                {
                    vsplit.FluidMsgg.Visibility = Visibility.Collapsed;
                    vsplit.WarningIconRunEx.Visibility = Visibility.Collapsed;
                }

                if (vsplit.IsCurrent)
                {
                    Singleton.FillingSplitVisual = vsplit;
                }
                else
                {
                    Singleton.PendingSplitVisuals.Add(vsplit);
                }

                // Keeps the largest load volume among the unfilled heads, which is shown as the
                // max-load text.
                Utils.EnforceMinimumRef(ref Singleton.MaxLoadVolume, newsplit.TotalLoadVolume);
            }
            // When no head is left to fill, the index is set to -1. EvaluateCassetteLockVisibility
            // then treats this as "nothing to fill", and the max-load text is not updated.
            if (firstsplit == null)
            {
                Singleton.CurrentFillHeadIdx = -1;
                return;
            }
            Singleton.MaxLoadVolumeString = Utils.FormatLoadVolume(firstsplit.Cassette, Singleton.MaxLoadVolume, true);
            Globals.RunEx.MainEx.MaxLoadTB.Text = UILocalization.GetStringWithParameter("S.Run.MaxLoadVol", Singleton.MaxLoadVolumeString);
        }

        public static void OneHeadFilled()
        {
            CheckForFillDataErrors(Singleton.CurrentFillHeadIdx, true);

            SetFilledHeadInfo(Singleton.CurrentFillHeadIdx);
            var fld = Globals.RunEx.MainEx.PanelCV.ShowFluid(Singleton.CurrentFillHeadIdx);
            // ShowFluid returns the fluid shown on the head. Its name labels the trace entry.
            Event.LogTrace("CASSETTE", "FILL", fld.Name, Singleton.CurrentFillHeadIdx.ToString());

            Evaluate();
        }

        public static void AllHeadsFilled()
        {
            // Guards against a second click once filling has ended, which would otherwise mark
            // heads a second time.
            if (!Singleton.FillingCassette)
            {
                return;
            }

            Globals.RunEx.MainEx.FilledBtn.Focus();
            Event.LogGxP("DISPENSING", "RESPOND", "FLUID", "User has acknowledged filling all dispense heads");

            CheckForFillDataErrors(Singleton.CurrentFillHeadIdx, true);
            SetFilledHeadInfo(Singleton.CurrentFillHeadIdx);
            var fld = Globals.RunEx.MainEx.PanelCV.ShowFluid(Singleton.CurrentFillHeadIdx);
            var spl = CurrentCassetteHeadInfo[Singleton.CurrentFillHeadIdx].Split;

            // Head numbers are written as ordinals from 1. For example, index 2 becomes "third".
            string msg = $"Filled {NumberToWordsExtension.ToOrdinalWords(Singleton.CurrentFillHeadIdx + 1)} head of {spl.Cassette.Name} cassette with {spl.LoadVolumeString} of fluid {spl.Fluid.LongLabel}";
            Event.LogGxP("DISPENSING", "RESPOND", "FLUID", msg,
                Event.GxPTypeData("SPLIT", spl.ToDictionary()), null, Event.GxPTypeData("FLUID", spl.Fluid.ToDictionary()));

            // Every later head that has a split is marked filled as well. Heads before the current
            // one are assumed to be done already.
            for (int hi = Singleton.CurrentFillHeadIdx + 1; hi < CurrentCassetteHeadInfo.Count(); hi++)
            {
                var chi = CurrentCassetteHeadInfo[hi];
                if (chi.Split != null)
                {
                    CheckForFillDataErrors(hi, true);

                    SetFilledHeadInfo(hi);
                    fld = Globals.RunEx.MainEx.PanelCV.ShowFluid(hi);
                    spl = CurrentCassetteHeadInfo[hi].Split;

                    msg = $"Filled {NumberToWordsExtension.ToOrdinalWords(hi + 1)} head of {spl.Cassette.Name} cassette with {spl.LoadVolumeString} of fluid {spl.Fluid.LongLabel}";
                    Event.LogGxP("DISPENSING", "RESPOND", "FLUID", msg,
                        Event.GxPTypeData("SPLIT", spl.ToDictionary()), null, Event.GxPTypeData("FLUID", spl.Fluid.ToDictionary()));
                }
            }

            Evaluate();
        }

        public static void HeadSkipped()
        {
            CheckForFillDataErrors(Singleton.CurrentFillHeadIdx, true);
            int idx = Singleton.CurrentFillHeadIdx;
            // The state changes to Skipped before the split is dropped, so the report update
            // records the skip for this head.
            CurrentCassetteHeadInfo[idx].HeadState = HeadStates.Skipped;
            Reports.UpdateCassetteHeadStates(CassetteIdx, CurrentCassetteHeadInfo);
            Event.LogTrace("CASSETTE", "SKIP", idx.ToString(), "");
            CurrentCassetteHeadInfo[idx].Split = null;

            if (!Singleton.Simulating)
            {
                // The user decides whether the skipped head is written as used on the cassette,
                // which keeps it from being offered on a later insert.
                var mres = Message.Show("S.Run.MarkSkipped.Title", "S.Run.MarkSkipped.Message", new List<string> { "S.Run.MarkUsed", "S.Run.DontMark" }, new List<Results> { Results.Yes, Results.No }, new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary });
                if (mres == Results.Yes)
                {
                    MarkHeadAsUsed(idx);
                    Globals.RunEx.MainEx.PanelCV.ShowBlocked(idx);
                }
            }
            Reports.AddEvent(EventTypes.HeadLoad, UILocalization.GetStringWithParameter("S.Report.HeadSkipped", idx + 1));

            // If refilling from the run order changes the assignments, the sub-splits are cleared
            // and marked for recalculation after this cassette.
            if (FillCurrentCassetteFromRunHeadOrder())
            {
                RecalculateSplitsAfterCassette = true;
                CleanRunSubSplits();
            }

            UpdateVisualFluidListAndFillHead();
            SetCurrentAndNextPlates();
            Evaluate();
        }

        /// <summary>
        /// Removes every queued sub-split for this head except the one being dispensed now. Returns
        /// true when that current sub-split belongs to the head, so the caller can deal with it.
        /// </summary>
        public static bool CancelFilledHead(int HeadIdx, bool doAssert = true)
        {
            bool incurrent = false;

            CheckForFillDataErrors(HeadIdx, false, true);

            var chi = CurrentCassetteHeadInfo[HeadIdx];
            Split sp = chi.Split;
            // Reads the split before it is cleared below; a head whose split a cell dispense error
            // cleared has none.
            if (sp != null)
                Reports.AddEvent(EventTypes.HeadLoad, UILocalization.GetStringWithParameters("S.Report.FluidCancel", new object[] { sp.FillHeadIdx + 1, sp.Fluid.Name }, false));

            // The loop walks backwards so that RemoveAt does not shift the indices still to be
            // visited.
            for (int i = RunSubSplitOrder.Count - 1; i >= 0; i--)
            {
                var ssi = RunSubSplitOrder[i];
                int fillheadidx = RunHeadOrder[ssi.RunHeadOrderIdx].Split.FillHeadIdx;
                if (fillheadidx == HeadIdx)
                {
                    if (ssi.SubSplit == CurrentSubSplit)
                    {
                        incurrent = true;
                    }
                    else
                        RunSubSplitOrder.RemoveAt(i);
                }
            }
            if (sp != null)
                sp.HeadWasCancelled = true;
            CurrentCassetteHeadInfo[HeadIdx].HeadState = HeadStates.Skipped;
            CurrentCassetteHeadInfo[HeadIdx].Split = null;
            Reports.AddEvent(EventTypes.HeadLoad, UILocalization.GetStringWithParameter("S.Report.HeadCancelled", HeadIdx + 1));

            // A cancelled head has already been filled, so it is always marked used.
            MarkHeadAsUsed(HeadIdx);

            var rv = Globals.RunEx.MainEx.PanelCV;
            rv.ShowFluid(HeadIdx);
            rv.ShowBlocked(HeadIdx);

            RefreshStatusCassetteVisual();

            RecalculateSplitsAfterCassette = true;

            return incurrent;
        }

        /// <summary>
        /// Error codes -108, -109 and -110 map to specific messages. Any other code shows a generic
        /// message that includes the code itself.
        /// </summary>
        public static void HandleCellDispenseError(Split split, int ErrorCode)
        {
            int hidx = split.FillHeadIdx;
            string msg = "";
            int ukcode = 0;

            switch (ErrorCode)
            {
                case -109:
                    msg = "Notification.CellTimeoutError";
                    break;
                case -108:
                    msg = "Notification.CellFluidEmptyError";
                    break;
                case -110:
                    msg = "Notification.CellClogError";
                    break;

            }

            // A split that was never assigned to a head (negative index) returns before any
            // message is shown or any change is made.
            if (hidx < 0)
            {
                return;
            }

            if (msg == "")
            {
                msg = "Notification.CellUnknownError";
                ukcode = ErrorCode;
            }

            var mres = Message.Show(msg, new object[] { ukcode }, new List<string> { "S.Continue" }, new List<Results> { Results.Continue }, new List<ButtonStyle> { ButtonStyle.Primary });

            // The loop walks backwards so that RemoveAt is safe. The sub-split being dispensed now
            // is kept so it can finish cleanly.
            for (int i = RunSubSplitOrder.Count - 1; i >= 0; i--)
            {
                var ssi = RunSubSplitOrder[i];
                Split parentsplit = RunHeadOrder[ssi.RunHeadOrderIdx].Split;
                if (parentsplit == split && ssi.SubSplit != CurrentSubSplit)
                    RunSubSplitOrder.RemoveAt(i);
            }

            // skip this head for the cassette visual and other dispense subsplits
            CurrentCassetteHeadInfo[hidx].Split = null;

            switch (ErrorCode)
            {
                case -109:
                    split.CCTimeout = true;
                    break;

                case -108:
                    split.OutOfFluid = true;
                    break;

                // A clog (-110) sets both the timeout flag and the out-of-fluid flag.
                case -110:
                    split.CCTimeout = true;
                    split.OutOfFluid = true;
                    break;
            }

            RecalculateSplitsAfterCassette = true;
        }

        private static void SetFilledHeadInfo(int HeadIdx)
        {
            CurrentCassetteHeadInfo[HeadIdx].HeadState = HeadStates.Filled;
            Split sp = CurrentCassetteHeadInfo[HeadIdx].Split;
            // Links the split to this cassette and head. Cancel and error handling later use
            // FillHeadIdx to find it.
            sp.CassetteIdx = CassetteIdx;
            sp.FillHeadIdx = HeadIdx;

            DateTime fordertime = Reports.AddEvent(EventTypes.HeadLoad, UILocalization.GetStringWithParameters("S.Report.FluidFilled", new object[] { sp.FillHeadIdx + 1, sp.Fluid.Name }, false));
            // The load time is the same timestamp as the report event, so the two always match.
            sp.LoadTime = fordertime;

            Reports.AddHeadData(CurrentCassetteType, CassetteIdx, sp, FluidClass.ClassIsSurfactantFree(sp.Fluid.ClassID));
            Reports.UpdateCassetteHeadStates(CassetteIdx, CurrentCassetteHeadInfo);
        }

        private static int AvailHeadCount(int StartIdx = 0, bool OnlyUnassigned = false)
        {
            int n = 0;
            for (int h = StartIdx; h < CurrentCassetteHeadInfo.Count(); h++)
            {
                var chi = CurrentCassetteHeadInfo[h];
                // With OnlyUnassigned set, heads that already have a split are not counted. Only
                // heads in the Good state are ever counted.
                if (OnlyUnassigned && chi.Split != null)
                {
                    continue;
                }
                if (chi.HeadState != HeadStates.Good)
                {
                    continue;
                }

                n++;
            }
            return n;
        }

        /// <summary>
        /// Simply return splits that have been assigned to heads in the current cassette, by default all of them
        /// </summary>
        public static List<Split> CurrentCassetteSplits(bool OnlyUnfilled = false)
        {
            List<Split> result = new List<Split>();
            foreach (var chi in CurrentCassetteHeadInfo)
            {
                if (chi.Split != null)
                {
                    // With OnlyUnfilled set, only splits on heads still in the Good state are
                    // returned.
                    if (OnlyUnfilled && chi.HeadState != HeadStates.Good)
                    {
                        continue;
                    }

                    result.Add(chi.Split);
                }
            }
            return result;
        }

        /// <summary>
        /// mark used in either the cassette EEPROM or a temporary record
        /// </summary>
        private static void MarkHeadAsUsed(int HeadIndex)
        {
            Utils.WriteToConsole($"MarkHeadAsUsed({HeadIndex})");
            if (HeadIndex < 0)
                return;

            // Head indices are queued without duplicates. They are written only when no split is
            // dispensing, because CheckToMarkUsedHeads returns early while RunningASplit is set.
            Utils.EnsureInList(MarkUsed, HeadIndex);
            CheckToMarkUsedHeads();
        }

        private static void CheckToMarkUsedHeads()
        {
            // While a split is running, the queue is kept for a later call.
            if (MarkUsed.Count < 1 || RunningASplit)
                return;
            foreach (int hi in MarkUsed)
            {
                try
                {
                    if (!Singleton.Simulating)
                        Device.SetDispenseheadUsed(CurrentCassetteType, hi);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Exception marking head {hi} as Used:\n" + Utils.ExceptionString(ex));
                }
            }
            MarkUsed.Clear();
        }

        public static List<int> FilledWithSubsplitsHeads()
        {
            List<int> subs = new List<int>();
            if (CurrentCassetteHeadInfo.Count() == 0)
            {
                return subs;
            }

            for (int h = 0; h < CurrentCassetteHeadInfo.Count(); h++)
            {
                var chi = CurrentCassetteHeadInfo[h];
                if (chi.HeadState != HeadStates.Filled || chi.Split == null)
                {
                    continue;
                }

                CheckForFillDataErrors(h, false, true);
                // Adds the head once if its split has at least one sub-split. The break stops any
                // duplicates.
                foreach (var subsp in chi.Split.SubSplits)
                {
                    subs.Add(h);
                    break;
                }
            }
            return subs;
        }

        public static void EvaluateCassetteLockVisibility()
        {
            Singleton.LockCassetteVisible = false;
            // Single-head cassettes never show the lock.
            if (DesiredCassetteType.Heads == 1)
            {
                return;
            }

            if (Singleton.CurrentFillHeadIdx >= 0 || Singleton.CassetteLocked)
            {
                Singleton.LockCassetteVisible = true;
            }
        }

        public static void LockStateChanged()
        {
            EvaluateCassetteLockVisibility();
            Evaluate();
        }
        #endregion Head management and filling

        #region Cassette load and removal

        /// <summary>
        /// start a thread to check for cassette load
        /// </summary>
        private static void EnableAutoLoadCassette()
        {
            if (Singleton.Simulating)
                return;
            // At most one watcher thread runs. Simulation never starts one, because loading is
            // driven by the dialog.
            if (AutoLoadCassetteThread != null && AutoLoadCassetteThread.IsAlive)
            {
                return;
            }
            AutoLoadCassetteThread = new Thread(AutoLoadCassette_thread);
            AutoLoadCassetteThread.Name = "AutoLoadCassette";
            AutoLoadCassetteThread.IsBackground = true;
            AutoLoadCassetteThread.Start();
        }

        /// <summary> 
        /// thread that checks for cassette load
        /// </summary>
        private static void AutoLoadCassette_thread()
        {
            try
            {
                // Polls every 500 ms while the state stays ReadyToLoad. It stops after handing one
                // detected load to the UI thread, or when the run aborts.
                while (CassetteState == CassetteStates.ReadyToLoad)
                {
                    // Waits until a rejected cassette has been removed before it accepts a load
                    // again.
                    if (!AutoLoadCassetteMustBeRemoved && Device.D100_IsCassetteLoaded())
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CassetteLoadedFromUser));
                        break;
                    }

                    Thread.Sleep(500);
                    if (RunAborted)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception in AutoLoadCassette thread:\n" + Utils.ExceptionString(e));
            }
            finally
            {
                // Cleared on every exit path so that EnableAutoLoadCassette can start a new
                // thread.
                AutoLoadCassetteThread = null;
            }
        }


        /// <summary>
        /// start a thread to check for cassette removal
        /// </summary>
        private static void EnableRemoveCassetteCheck()
        {
            if (RemoveCassetteCheckThread != null && RemoveCassetteCheckThread.IsAlive)
            {
                return;
            }
            RemoveCassetteCheckThread = new Thread(RemoveCassetteCheck_thread);
            RemoveCassetteCheckThread.Name = "RemoveCassetteCheck";
            RemoveCassetteCheckThread.IsBackground = true;
            RemoveCassetteCheckThread.Start();
        }

        /// <summary> 
        /// thread that checks for cassette removal
        /// </summary>
        private static void RemoveCassetteCheck_thread()
        {
            try
            {
                // Watches for removal both while waiting for a cassette and from ReadyToFill
                // onward. It stops after the first removal.
                while (CassetteState == CassetteStates.ReadyToLoad || (CassetteState >= CassetteStates.ReadyToFill))
                {
                    if (Device.D100_WasCassetteUnloaded())
                    {
                        // Removal allows auto-load to accept the next cassette.
                        AutoLoadCassetteMustBeRemoved = false;
                        if (CassetteErrorDisplaying)
                        {
                            // close main error box from cassette invalidation error
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RemoveCassetteCheck_cleanup));
                        }
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RemoveCassetteCheck_post));
                        // Removal during Finishing or Complete does not trigger a recalculation.
                        if (RunState != RunStates.Finishing && RunState != RunStates.Complete)
                        {
                            logger.Info("Recalculating run because of cassette removal");
                            RecalculateSplitsAfterCassette = true;
                        }
                        else
                        {
                            logger.Info("IGNORE cassette removal because RunState is Finishing or Complete");
                        }

                        break;
                    }

                    Thread.Sleep(500);
                    if (RunAborted)
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception in RemoveCassetteCheck thread:\n" + Utils.ExceptionString(e));
            }
            finally
            {
                RemoveCassetteCheckThread = null;
            }
        }


        /// <summary>
        /// User removed cassette after test completion, while awaiting cassette
        /// </summary>
        private static void RemoveCassetteCheck_post()
        {
            // Only a run in the Waiting state goes back to ReadyToLoad after a removal.
            if (RunState != RunStates.Waiting)
            {
                return;
            }

            SetCassetteState(CassetteStates.ReadyToLoad);
            EvaluateCassette();
            EvaluateRun();
        }

        private static void RemoveCassetteCheck_cleanup()
        {
            // Closes the latest message, which is assumed to be the cassette error box.
            Message.CloseMessageImmediate(Message.MostRecentMessageID);
        }

        #endregion Cassette load and removal

        private static void SetupCassetteHelp(Cassette WhichCassette)
        {
            // Load the help movie
            RunEx_Main rexm = Globals.RunEx.MainEx;
            bool hadvid = rexm.HelpMovie.Visibility == Visibility.Visible;
            // When help is suppressed or hidden, or no cassette is given, the help panel is
            // collapsed and the help text is left unchanged.
            if (Globals.SuppressRunHelpPanel || HelpHidden || WhichCassette == null)
            {
                rexm.HelpPanel.Visibility = Visibility.Collapsed;
                return;
            }
            StopHelpVideo();
            // The old source is released before the new GIF is loaded.
            rexm.HelpMovie.Source = null;
            string helppath = Environment.CurrentDirectory + VIDEO_SUBFOLDER + (WhichCassette.IsHighVolType ? HELP_VIDEO_HIVOL : HELP_VIDEO_STDVOL);
            if (File.Exists(helppath))
            {
                try
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(helppath);
                    // Decoding at 200 px width keeps memory use low. OnLoad reads the file fully
                    // so it is not left locked, and Freeze lets WPF share the frozen image across
                    // threads.
                    bi.DecodePixelWidth = 200;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    rexm.HelpMovie.Source = bi;
                    WpfAnimatedGif.ImageBehavior.SetAnimatedSource(rexm.HelpMovie, bi);
                    RestartHelpMovie = true;
                }
                catch (Exception e)
                {
                    // A help animation that fails to load is logged, and the help text is still
                    // set up.
                    logger.Warn($"Exception loading help movie '{helppath}':\n" + Utils.ExceptionString(e));
                }
            }
            SetupHelpText(WhichCassette);
        }
    }   // class RunUX
}   // namespace Bridelor
