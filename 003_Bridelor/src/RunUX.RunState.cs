using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Composition;
using System.Windows.Input;
#if !NOLOCAL
using System.Speech.Synthesis;
#endif
using System.Windows.Controls;
using System.Resources;
using System.Printing;
using log4net;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Threading;
using System.Data;

namespace Bridelor
{
    public partial class RunUX: PropertyChangedBase
    {
        #region Run Prep
        private static List<int> HighConcDispenseIdxs = new List<int>();
        private static void UpdatePromptInfo_First(RunEx_Pre pre)
        {
            List<int> NonBackfillFluid = new List<int>();
            List<int> BackfillFluid = new List<int>();
            HighConcDispenseIdxs = new List<int>();

            pre.StartInfoStack.Children.Clear();
            LabeledValue LV;
            LV = new LabeledValue {
                Name = "ProtocolRequiresLV",
                Margin = new Thickness(0, 0, 0, 6),
                LabelKey = "S.Run.ProtocolRequires", BoldLabel = true,
                LargeLabel = true
            };
            pre.StartInfoStack.Children.Add(LV);
            
            if (RunIncludesCountedCells && Globals.FeatureEnabled("COUNTED_CELL"))
            {
                StackPanel P = UpdatePromptInfo_CreateBoldPanel(pre);
                var WarningLine = Utils.BuildLabeledText(UILocalization.GetString("S.Run.EstimateCassette.Label") + "  ", UILocalization.GetString("S.Run.EstimateCassette.Text"));
                WarningLine.TextWrapping = TextWrapping.Wrap;
                WarningLine.Margin = new Thickness(0, 0, 0, 4);
                P.Children.Add(WarningLine);
            }

            // Cassettes and heads

            foreach (Cassette Cass in Cassette.Cassettes)
            {
                switch (Cass.DHType)
                {
                    // For cell counted cassettes, count the number of unique plate and fluid # combinations
                    case Device.DHType.CellCounted1:
                        List<string> uniqueCombos = new List<string>();
                        foreach (DispenseGroupInfo gsplits in GroupedSplits)
                        {
                            foreach (Split split in gsplits.AllSplits)
                            {
                                foreach (HPD.D100.PlateFluidDataSplit sp in split.SubSplits)
                                {
                                    if (sp.DhType.ToString() == Cass.Name)
                                    {
                                        string testKey = sp.PlateNumber.ToString() + "_" + sp.FluidNumber.ToString();
                                        if (uniqueCombos.Contains(testKey) == false)
                                            uniqueCombos.Add(testKey);
                                    }
                                }
                            }
                        }

                        if (uniqueCombos.Count() > 0)
                        {
                            int uniqueCount = uniqueCombos.Count();
                            var Text = HeadsAndCassettes(uniqueCount, Cass);
                            pre.StartInfoStack.Children.Add(CreatePromptValue(Text, uniqueCount, true, Cass.Name.Substring(0, 2) + "CountLV"));
                        }
                        break;
                    case Device.DHType.CellCounted2:
                        break;
                    case Device.DHType.CellCounted3:
                        break;
                }
            }
          
            foreach (Cassette Cass in Cassette.Cassettes)
            {
                if (Cass.IsCountedCellCassette == false)
                {
                    int sum = 0;
                    foreach (DispenseGroupInfo gsplits in GroupedSplits)
                    {
                        if (gsplits.AllSplits.Count > 0)
                        {
                            foreach (Split split in gsplits.AllSplits)
                            {
                               
                                if (split.Cassette == Cass)
                                {
                                    sum = sum + 1;
                                   
                                }
                                Utils.EnsureInList(split.IsBackfillFluid ? BackfillFluid : NonBackfillFluid, split.Fluid.DispenseIdx);
                                if (split.Fluid.HighConcentration())
                                    Utils.EnsureInList(HighConcDispenseIdxs, split.Fluid.DispenseIdx);
                            }
                        }
                    }
                  
                    if (sum > 0)
                    {
                        var Text = HeadsAndCassettes(sum, Cass);
                        pre.StartInfoStack.Children.Add(CreatePromptValue(Text, sum, true, Cass.Name.Substring(0, 2) + "CountLV"));
                    }
                }
            }

            // Fluids
            pre.StartInfoStack.Children.Add(CreatePromptValue("S.Run.Fluid", NonBackfillFluid.Count, false, "FluidCountLV"));
            if (BackfillInRun)
                pre.StartInfoStack.Children.Add(CreatePromptValue("S.Run.BackfillFluid", BackfillFluid.Count, false, "NormFluidCountLV"));

        }
        private static void UpdatePromptInfo_StrongWarnings(RunEx_Pre pre)
        {
            if (HasStrongWarning)
            {
                StackPanel P = UpdatePromptInfo_CreateBoldPanel(pre);
                foreach (var W in StrongWarnings)
                {
                    var WarningLine = Utils.BuildLabeledText(W.Item1 + "  ", W.Item2, isError: true);
                    WarningLine.TextWrapping = TextWrapping.Wrap;
                    WarningLine.Margin = new Thickness(0, 0, 0, 4);
                    P.Children.Add(WarningLine);
                }
            }
        }
        private static StackPanel UpdatePromptInfo_CreateBoldPanel(RunEx_Pre pre)
        {
            StackPanel P = new StackPanel();
            P.Margin = new Thickness(16);
            Border differenceBorder = new Border { MinWidth = 400D, Background = Globals.WarningBackgroundBrush, Child = P };

            pre.StartInfoStack.Children.Add(differenceBorder);
            return P;
        }
        private static void UpdatePromptInfo_WarningHeader(RunEx_Pre pre)
        {
            LabeledValue LV;
            LV = new LabeledValue
            {
                Margin = new Thickness(0, 12, 0, 6)
                
            };
            StackPanel stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.SetValue(Grid.ColumnProperty, 1);
            TextBlock textBlock = new TextBlock
            {
                Text = UILocalization.GetString("S.Run.Warnings"),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = (Double)(Globals.ThisApp.FindResource("S.FontSizeLarge") as double?),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 8, 0)
            };
            stackPanel.Children.Add(textBlock);
            ContentControl C = new ContentControl
            {
                Template = Globals.ThisApp.FindResource("Icon_Alert") as ControlTemplate,
                Width = 20,
                Height = 20,
                Focusable = false
            };
            stackPanel.Children.Add(C);
            LV.LayoutRoot.Children.Add(stackPanel);

            pre.StartInfoStack.Children.Add(LV);

        }
        private static void UpdatePromptInfo_Fluids()
        {
            Singleton.FluidsForNotes.Clear();
            Singleton.FluidNotes.Clear();
            Singleton.LoadFluids.Clear();
            double totalVolume;

            bool AnySurfactantFree = false;

            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
            {
                totalVolume = TotalLoadVolume(f);
                if (totalVolume > 0)
                {
                    FluidClass FC = FluidClass.FindFluidClassByID(f.ClassID);
                    if (f.IsSurfactantFreeClass && FC.SupportedCassetteCapabilities.Contains(CassetteCapabilities.Standard))
                        AnySurfactantFree = true;

                    Singleton.FluidsForNotes.Add(f);
                    Singleton.LoadFluids.Add(new FluidAndField(f, Utils.Vol2LgVolString(totalVolume)));
                    
                }
            }

            foreach (Fluid f in BackfillFluids)
            {
                totalVolume = TotalLoadVolume(f);
                if (totalVolume > 0)
                {
                    Singleton.LoadFluids.Add(new FluidAndField(f, Utils.Vol2LgVolStringVariable(totalVolume, 10)));
                    FluidClass FC = FluidClass.FindFluidClassByID(f.ClassID);
                    if (f.IsSurfactantFreeClass && FC.SupportedCassetteCapabilities.Contains(CassetteCapabilities.Standard))
                        AnySurfactantFree = true;

                }
            }

            Singleton.ShowSurfactantFreeCassetteOption = AnySurfactantFree;
        }
        private static void UpdatePromptInfo_HighConcFluids()
        {
            if (!HasHighConcFluids) return;

            string Names = CreateNameList(HighConcDispenseIdxs, 3);
            var LV = CreatePromptNoValue(UILocalization.GetStringWithParameter("S.Run.HighConc", Names), true);

            Globals.RunEx.PreEx.StartInfoStack.Children.Add(LV);
        }
        private static double TotalLoadVolume(Fluid f)
        {
            if (f == null) return 0;
            double v = 0;
            foreach (var gsplits in GroupedSplits)
            {
                foreach (var split in gsplits.AllSplits)
                {
                    if (split.Fluid.DispenseIdx == f.DispenseIdx)
                    {
                        if (f.IsCountedCellClass)
                        {
                            // for counted cell fluids, count identical plate/fluid combos once
                            // two plates = two
                            // 1 plate, fluid 1, fluid 2, fluid 3 on 64 channel = 1
                            // 1 plate fluid 1 two heads = 2
                            List<int> countedConcCombo = new List<int>();
                            foreach (HPD.D100.PlateFluidDataSplit sp in split.SubSplits)
                            {
                                if (countedConcCombo.Contains(sp.PlateNumber) == false)
                                {
                                    countedConcCombo.Add(sp.PlateNumber);
                                    v = v + split.TotalLoadVolume;
                                }  
                            }

                        }
                        else
                        {
                            v = v + split.TotalLoadVolume;
                        }
                    }
                }
            }
            return v;
        }
        private static string HeadsAndCassettes(int Heads, Cassette WhichCassette)
        {
            if (WhichCassette.Heads == 1)
                return UILocalization.GetPluralStringWithParameter("S.Run.Head", Heads, WhichCassette.Name);

            int CassNeeded = 0;
            if (Heads > 0) CassNeeded = ((Heads - 1) / WhichCassette.Heads) + 1;

            string Key = "S.Run.Head";
            if (Heads != 1) Key += "s";
            Key += "Cassette";
            if (CassNeeded != 1) Key += "s";

            return UILocalization.GetStringWithParameters(Key, new object[] { WhichCassette.Name, CassNeeded.ToString() });
        }
        private static LabeledValue CreatePromptValue(string KeyBaseOrText, int Value, bool IsText = false, string name = "")
        {
            LabeledValue LV;
            LV = new LabeledValue
            {
                Name = name,
                Margin = new Thickness(0, 4, 0, 0),
                LabelText = IsText ? KeyBaseOrText : UILocalization.GetPluralString(KeyBaseOrText, Value),
                ValueAlignment = HorizontalAlignment.Right, ValueOnLeft = true,
                Value = Value.ToString()
            };
            return LV;
        }
        private static LabeledValue CreatePromptNoValue(string KeyOrText, bool IsText = false)
        {
            LabeledValue LV;
            LV = new LabeledValue
            {
                Margin = new Thickness(0, 4, 0, 0)
            };
            if (IsText) LV.LabelText = KeyOrText; else LV.LabelKey = KeyOrText;
            return LV;
        }
        #endregion

        #region Actions & Events
        private static int RunPlateCountAndWells(out int MaxPlateWells, out List<Plate> PlatesUsed)
        {
            MaxPlateWells = 0;
            List<int> Plates = new List<int>();

            foreach (DispenseGroupInfo gsplits in GroupedSplits)
            {
                foreach (Split S in gsplits.AllSplits)
                {
                    foreach (var sp in S.SubSplits)
                    {
                        Utils.EnsureInList(Plates, sp.PlateNumber);

                        int PlateWells = Globals.CurrentPlates[sp.PlateNumber].PlateType.WellQty;
                        if (PlateWells > MaxPlateWells) MaxPlateWells = PlateWells;
                    }
                }
            }

            PlatesUsed = new List<Bridelor.Plate>();
            foreach (var p in Plates)
            {
                PlatesUsed.Add(Globals.CurrentPlates[p]);
            }

            return Plates.Count;
        }
        private static bool StageOrPogoActive
        {
            get
            {
                return RunningASplit || PlateState == PlateStates.Validating || CassetteState == CassetteStates.Validating;

            }
        }
        private static void HideRunUX()
        {
            if (!Globals.MainWindow.RunViewIsActive()) return;

            StopHelpVideo();
            Device.BypassAll = false;
            Globals.MainWindow.ShowRunView(false);
            SetRunState(RunStates.Idle);

            HideRunUXSpecific();
        }
        public static ContinueOpts CheckDeviceReturn(int ErrorCode, string SimpleErrorTitleKey = null, bool MoveToPlateLoad = false, bool ShowIgnore = false, FrameworkElement Obscure = null)
        {
            if (Device.IsNotError(ErrorCode))
                return ContinueOpts.Continue;

            if (MoveToPlateLoad)
                Device.GotoPlateLoadPosition();

            string Title, ErrorMsg;
            GetErrorStrings(ErrorCode, out Title, out ErrorMsg);

            if (SimpleErrorTitleKey != null)
            {
                if (String.IsNullOrEmpty(ErrorMsg)) ErrorMsg = Title;
                Title = UILocalization.GetString(SimpleErrorTitleKey);
                logger.Error("CheckDeviceReturn error " + ErrorMsg);
                Message.ShowErrorDialog("S.Run.DevError", Title, ErrorMsg, Obscure);
                return ContinueOpts.Retry;
            }

            if (!string.IsNullOrEmpty(ErrorMsg))
                ErrorMsg += "\n\n";
            ErrorMsg += UILocalization.GetString(ShowIgnore ? "S.Run.DevError.IgnorePrompt" : "S.Run.DevError.RetryPrompt");

            string LeftKey = ShowIgnore ? "S.Ignore" : "S.Retry";
            ButtonStyle LeftStyle = ShowIgnore ? ButtonStyle.Secondary : ButtonStyle.Primary;
            DefaultCancel LeftDefault = ShowIgnore ? DefaultCancel.Cancel : DefaultCancel.Neither;

            var Choice = Message.Show("S.Run.DevError", Title, ErrorMsg,
                new List<string> { LeftKey, "S.Abort" },
                new List<Results> { Results.Special, Results.Cancel },
                new List<ButtonStyle> { LeftStyle, ButtonStyle.Secondary },
                new List<DefaultCancel> { LeftDefault, DefaultCancel.Neither }, Obscure);
            if (Choice != Results.Cancel)
            {
                if (ShowIgnore)
                {
                    logger.Debug("User has chosen to Ignore");
                    return ContinueOpts.Ignore;
                }

                logger.Debug("User has chosen to Retry");
                return ContinueOpts.Retry;
            }

            logger.Debug("User has chosen to Abort");
            Device.Singleton.Hw.DispenseAbort();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(AbortRun));
            return ContinueOpts.Abort;
        }
        public static void GetErrorStrings(int ErrorCode, out string Title, out string Message)
        {
            string ErrorObj = Device.ErrorOrStatusCodeString(ErrorCode);
            string ErrorDetailKey = Device.ErrorOrStatusDetailKey(ErrorCode);
            logger.Error("Error from device: " + ErrorObj);

            if (ErrorDetailKey == null)
            {
                Title = UILocalization.GetString("S.Run.DevError.Title");
                Message = UILocalization.GetStringWithParameter("S.Run.DevError.Message", ErrorObj);
            }
            else
            {
                Title = UILocalization.GetString(ErrorDetailKey);
                Message = "";
            }
        }
        private static Fluid RunFluidFromDispenseIdx(int DispenseIdx)
        {
            if (DispenseIdx < 0 || DispenseIdx >= RunFluidsByDispenseIdx.Count) return null;
            return RunFluidsByDispenseIdx[DispenseIdx];
        }
        private static bool evaluate_busy = false;
        private static void Evaluate(bool IgnorePlateErrors = false)
        {
            int C = 0;
            if (evaluate_busy) return;

            try
            {
                evaluate_busy = true;
                bool didCassette, didPlate;
                do
                {
                    C++;
                    didCassette = EvaluateCassette();
                    didPlate = EvaluatePlate(IgnorePlateErrors);
                } while (didCassette || didPlate || EvaluateRun());
            }
            finally
            {
                evaluate_busy = false;
            }
        }
        private static void EvaluateAfterRecalcSplits(object unused1, object unused2)
        {
            Evaluate();
        }
        private static void SetRunState(RunStates NewState)
        {
            var pre = Globals.RunEx.PreEx;
            var main = Globals.RunEx.MainEx;
            var post = Globals.RunEx.PostEx;
            PrevRunState = RunState;
            RunState = NewState;
            if (RunState != PrevRunState)
                Event.LogTrace("RUN", "STATE", RunState.ToString().ToUpper(), "");

            switch (RunState)
            {
                case RunStates.Idle:
                case RunStates.Prep:
                case RunStates.Ready:
                    Singleton.CurrentFluid = null;
                    Singleton.HeadStatusText = "";
                    pre.ReportInfo.Text = UILocalization.GetString(Globals.ReportAutoSave ? "S.Report.WillAutoSave" : "S.Report.NoAutoSave");
                    pre.OverwriteWarn.Visibility = (Globals.ReportUseFixedName && Globals.ReportOverwriteMode == ReportOverwriteModes.Overwrite) ? Visibility.Visible : Visibility.Collapsed;
                    if (Globals.LoopRun)
                    { pre.OverwriteWarn.Visibility = Visibility.Collapsed;  }
                    pre.Show();

                    if (RunState == RunStates.Ready)
                    {
                        CheckStrongWarnings();
                    }

                    if (Utils.InitLoopAction(RunState, PrevRunState, RunStates.Ready) && !Globals.PauseDemoMode)
                    {
                        LoopRunCount++;
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - Run state is Ready"));
                        Utils.DoActionWhenSafe(new Action(StartDispense), Globals.DemoMode ? Globals.SecondsForEachStepDemoMode : 1000);
                    }
                    break;
                case RunStates.Waiting:
                case RunStates.Dispensing:
                    main.StatusTxt.Text = UILocalization.GetString("S.Run.State" + RunState.ToString());
                    main.StatusTxt.Foreground = (RunState == RunStates.Dispensing) ? RunningTextBrush : WaitingTextBrush;
                    main.TopPanelBackground.Fill = (RunState == RunStates.Dispensing) ? null : WaitingBackgroundBrush;
                    Singleton.LockedMsgVisible = (RunState == RunStates.Waiting && Singleton.IsStoppedByCassetteLock);
                    main.Show();
                    if (RunState == RunStates.Waiting) RemoveHighlight();
                    if (RunState == RunStates.Dispensing)
                    {
                        Obscure.EndAll();
                    }
                    break;
                case RunStates.Finishing:
                case RunStates.Complete:
                    post.SaveReportBtn.Visibility = Reports.AutoReportsWritten ? Visibility.Collapsed : Visibility.Visible;
                    Singleton.CompleteInfoVisible = (RunState == RunStates.Complete);
                    post.Show();

                    // Completes are handled with ExitRun auto after 1 second
                    if (Utils.InitLoopAction(RunState, PrevRunState, RunStates.Complete) && !Globals.PauseDemoMode)
                    {
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - Run state is Complete"));
                        Utils.DoActionWhenSafe(new Action(ExitRun), 1000, false);
                    }
                    break;
            }
        }
        private static bool EvaluateRun()
        {
            // Is there anything already going on?
            if (RunningASplit)
                return false;

            if ((RunAborted) || (RunState == RunStates.Finishing))
                return false;

            if (SplitsCalculatingInBackground)
            {
                SetRunState(RunStates.Waiting);
                return false;
            }

            // Are we doing a sequential split?
            if (CurrentSubSplit == null)
            {
                // No - can we find another sub-split to do?
                // - FindNextSubSplitToRun will also take into account anything we needed to wait for from last time
                var FindRes = FindNextSubSplitToRun();
                switch (FindRes)
                {
                    case FindReturns.Nothing:
                        _CheckForMissedSplits();

                        switch (CountedCellRunStage)
                        {
                            case CountedCellRunStages.CountedOnly:
                                _PrepAfterCountedCellsRun();
                                break;

                            default:
                                _RunCompleteNormal();
                                break;
                        }

                        return false;
                    case FindReturns.Calculating:
                        return true;
                    case FindReturns.Aborting:
                        return false;
                }

                return true;
            }

            // We have a sub-split to process hopefully 
            if (PlateLoadingOrValidating || CassetteLoadingOrValidating || CassetteWaiting)
            {
                SetRunState(RunStates.Waiting);
                return false;
            }

            if (CassetteState == CassetteStates.HeadsAvailable)
                return false;

            SetRunState(RunStates.Dispensing);
            RunCurrentSubSplit();

            return false;
        }
        private static void _CheckForMissedSplits()
        {
            foreach (var gsplits in GroupedSplits)
            {
                foreach (Split split in gsplits.AllSplits)
                {
                }
            }
        }
        private static void _PrepAfterCountedCellsRun()
        {
            CountedCellRunStage = CountedCellRunStages.NonCountedOnly;

            Globals.CurrentProtocol.DoDelayedCalculateNow();

            CreateSplitsFromProtocol(false);

            // Remove any splits with a total volume of 0.
            RemoveUnwantedSplits();

            CompleteCalcOfSplits(null, EvaluateAfterRecalcSplits);
            Reports.UpdateReportDataVolumesSpecific(); // XY-446 -- counted cell volume sloppage - I need this to be calculated after I know the actual volume
            VisualPlatesToRunMode();
            // Since we are resetting counts here, > 0 splits for totalting below works on setting up for the next run. 
            UpdateRemainingProgressCounts();
            AdjustTotalProgressCounts();
            UpdateMainProgress();
        }
        private static void _RunCompleteNormal()
        {
            AllDispenseCompleteSpecific();
            SetRunState(RunStates.Finishing);
            SetCurrentAndNextPlates();
            Device.MoveToCompletionStates(RunSuccessComplete, LoaderPlateNumber);
        }
        private static void RunSuccessComplete()
        {
            RunComplete();
        }
        private static void RunComplete(bool abort = false)
        {
            // create report data
            Reports.EndReportData(RunAborted, GroupedSplits);
            Reports.GetReportData();

            if (!Globals.DemoMode)
            {
                Reports.WriteAndPrintAutoReports();
            }

            if (CountedCellRunStage != CountedCellRunStages.CountedOnly)
            {
                Globals.CurrentProtocol.RemoveAllOverrides();
                Globals.CurrentProtocol.DoDelayedCalculateNow();
            }

          

            RunCompleteSpecific();

            Globals.RunEx.PostEx.StatusGrid.Background = (Reports.RunWasAborted) ? AbortBrush : CompleteBrush;
            Globals.RunEx.PostEx.StatusText.Text = UILocalization.GetString(Reports.RunWasAborted ? "S.Run.AbortedMsg" : "S.Run.SuccessMsg");

            if (! (Singleton.Simulating || Globals.LoopRun || Device.D100_WasCassetteUnloaded()))
            {
                Message.Show("S.Run.UnloadCassette", Message.ButtonSet.Close, null, null, "Icon_Alert");
            }

            if (!abort)
            {
                if (String.IsNullOrWhiteSpace(UniqueRunID))
                {
                    Event.LogGxP("DISPENSING", "CANCEL", "RUN", "Run is cancelled before start", null, null, null, true);
                }
                else
                {
                    Event.LogGxP("DISPENSING", "COMPLETE", "RUN", "Run is complete", null, null, null, true);
                }
            }

            UniqueRunID = "";

            Device.Close();

            SetRunState(RunStates.Complete);
        }
        private static void SetPlateState(PlateStates NewState)
        {
            if (RunAborted) NewState = PlateStates.Idle;
            PrevPlateState = PlateState;
            PlateState = NewState;
            switch (PlateState)
            {
                case PlateStates.Idle:
                    SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
                    Globals.RunEx.MainEx.OpenPlateRegion(false);
                    break;

                case PlateStates.ReadyToLoad:
                    SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
                    if (Globals.FeatureEnabled("CELL_MULTI_PLATE_DISPENSE_WITH_PLATE_LIMIT"))
                    {
                        if (CurrentCassetteType != null)
                        {
                            Plate plate = null;
                            if(CurrentVisualPlate != null)
                            {
                                plate = CurrentVisualPlate.ThePlate;
                            }
                      
                            if (plate != null && CurrentCassetteHeadInfo.Count > 0 && CurrentCassetteType.IsCountedCellCassette && (plate.PlateType.IsCustomPlate()  || (Singleton.CurrentPlate != null && Singleton.CurrentPlate.PlateType.IsCustomPlate())))
                            {
                                CurrentCassetteHeadInfo[0].HeadPlateCount += 500;
                            }
                            else if ((plate != null && CurrentCassetteHeadInfo.Count > 0 && CurrentCassetteType.IsCountedCellCassette) || (Singleton.CurrentPlate != null && CurrentCassetteHeadInfo.Count > 0 && CurrentCassetteType.IsCountedCellCassette))
                            {
                                CurrentCassetteHeadInfo[0].HeadPlateCount += plate == null ? Singleton.CurrentPlate.PlateType.CassetteHeadPlateAddOn
                                    : Singleton.CurrentPlate == null ? plate.PlateType.CassetteHeadPlateAddOn
                                    : Math.Max(plate.PlateType.CassetteHeadPlateAddOn, Singleton.CurrentPlate.PlateType.CassetteHeadPlateAddOn);
                            }
                        }
                    }
                    else if (CurrentCassetteType != null && CurrentCassetteType.IsCountedCellCassette && Singleton.FluidDispensedSincePlateLoad && Globals.FeatureEnabled("CELL_MULTI_PLATE_DISPENSE"))
                    {
                        logger.Warn("Suspending dispense and invalidating current head to force counted cell cassette change");
                        CancelFilledHead(0);
                    }
                 
                    if (Globals.FeatureEnabled("CELL_MULTI_PLATE_DISPENSE_WITH_PLATE_LIMIT") && (CurrentCassetteHeadInfo.Count > 0 && CurrentCassetteType != null && CurrentCassetteType.IsCountedCellCassette &&  CurrentCassetteHeadInfo[0].HeadPlateCount >= Singleton.CurrentPlate.PlateType.CassetteHeadPlateLimit && Singleton.FluidDispensedSincePlateLoad))
                    {
                        logger.Warn("Suspending dispense and invalidating current head to force counted cell cassette change");
                        CancelFilledHead(0);
                    }

                    SetPlateStateSpecific_ReadyToLoad();

                    Globals.RunEx.MainEx.PlateLoadedBtn.IsEnabled = true;
                    Globals.RunEx.MainEx.OpenPlateRegion(true);
                    LoaderStartLoadPlate();

                    // Handle Demo mode
                    if (Utils.InitLoopAction(PlateState, PrevPlateState, PlateStates.ReadyToLoad) && !Globals.PauseDemoMode)
                    {
                        logger.Info(Utils.WriteToConsole("------- DoActionWhenSafe - Plate state is ReadyToLoad"));
                        Utils.DoActionWhenSafe(new Action(_PlateLoadedFromUser), Globals.DemoMode ? Globals.SecondsForEachStepDemoMode + 1500 : 2500);
                    }
                    break;

                case PlateStates.Validating:
                    Utils.WriteToConsole("Plate State Validating");
                    Globals.RunEx.MainEx.PlateLoadedBtn.IsEnabled = false;
                    break;
                case PlateStates.Acknowledged:
                case PlateStates.ReadyToDispense:
                    Utils.WriteToConsole("Plate State Acknoweldged or ReadyToDispense");
                    
                    Globals.RunEx.MainEx.PlateLoadedBtn.IsEnabled = false;
                    break;

                case PlateStates.Dispensing:
                    SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED);
                    SetPlateStateSpecific_Dispensing();
                    Globals.RunEx.MainEx.OpenPlateRegion(false);
                    break;
            }
        }
        private static bool EvaluatePlate(bool IgnoreErrors = false)
        {
            PlateStates CurrentState = PlateState;

            if (RunningASplit) return false;
            if (RunAborted) return false;

            if (PlateState == PlateStates.ReadyToLoad || PlateState == PlateStates.Validating) return false;

            // Want a plate - is the plate acknowledged?
            if (PlateState == PlateStates.Acknowledged)
            {
                PlateValidate();
                return (PlateState != CurrentState);
            }

            // Do we want a plate?
            if (DesiredPlateIdx < 0)
            {
                SetPlateState(PlateStates.Idle);
                return (PlateState != CurrentState);
            }

            // Is the desired plate loaded?
            bool NewPlateCase = (CurrentPlateIdx != DesiredPlateIdx);
            if(Globals.CONSOLE_TRACE)
                Utils.WriteToConsole("   CurrentPlateIdx="+CurrentPlateIdx + ", DesiredPlateIdx=" + DesiredPlateIdx);
            if (NewPlateCase)
            {
                // No desired plate - is it a visual plate?
                //   From off-visual to off-visual is simple
                if (!Globals.CurrentPlates[DesiredPlateIdx].PromptPlateLoad)
                {
                    CurrentPlateIdx = DesiredPlateIdx;
                    Singleton.CurrentPlate = Globals.CurrentPlates[CurrentPlateIdx];

                    Singleton.FluidDispensedSincePlateLoad = false;

                    PlateValidateSpecific();
                    SetPlateState(PlateStates.ReadyToDispense);
                    Evaluate();  // assumes we get called back by hw callback!

                    var DispenseP = new DispensePlate(Singleton.CurrentPlate.PlateType, DesiredPlateIdx);
                    SetDispensePlate(DispenseP);
                    var main = Globals.RunEx.MainEx;
                    if (CurrentVisualPlate != null)
                        CurrentVisualPlate.SetImageBrush(main.PlateLoadVisual, true);
                    PlateLoadedFromUser();

                    if (PlateState == CurrentState) return false;
                    return true;
                }

                // Desired plate is visual.  Check if  on visual.
                //   Do we already have a visual plate we're using?
                if (CurrentVisualPlate != null)
                    Utils.WriteToConsole("Setting up desired plate and current visual exists");
                // a) No - Setup a new plate
                SetPlateState(PlateStates.ReadyToLoad);
                if (Device.BypassAll) logger.Debug("Bypassing move to plate load position"); else GotoPlateLoad(IgnoreErrors);
                if (PlateState == CurrentState) return false;
                return true;
            }

            SetPlateState(PlateStates.Dispensing);

            return (PlateState != CurrentState);
        }

        public static bool GotoPlateLoad(bool IgnoreErrors = false, bool XYOnly = false)
        {
            ContinueOpts is_continue;
            do
            {
                if(XYOnly)
                {
                    is_continue = CheckDeviceReturn(Device.GotoPlateLoadPositionInXYOnly());
                }
                else 
                {
                    is_continue = CheckDeviceReturn(Device.GotoPlateLoadPosition());
                }
                if (IgnoreErrors) is_continue = ContinueOpts.Continue;
            } while (is_continue == ContinueOpts.Retry);
            if (is_continue == ContinueOpts.Abort) return true;

            return false;
        }

        #endregion
    }
}
