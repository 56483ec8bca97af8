/*
 * Lets the user enter a load volume, either for one split or for every split of the current
 * cassette, and stores it. Initialize chooses the mode from whether a split is passed and sets the
 * validator minimum, the prompts and the starting text. It then triggers a 20-second close
 * throttle, which mouse movement and typing trigger again. The OK button and the Return key both
 * run _set_and_close, which converts the number to default units, stores it and closes. Cancel and
 * the throttle only close. Initialize has to run first, because the other paths read Split,
 * SplitList and SingleSplit.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;

#pragma warning disable CS8622

namespace Bridelor
{
    public partial class LoadVolumeContent : UserControl
    {
        private static ILog logger = LogManager.GetLogger("Debug");
        private static ILog user_logger = LogManager.GetLogger("User");

        private Split Split;
        private List<Split> SplitList;
        private Throttle CloseDelay;

        public LoadVolumeContent()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
            // DelayedClose is the throttle's callback, and the span is 20 seconds. The throttle is
            // triggered in Initialize, on mouse movement and on each text change.
            CloseDelay = new Throttle("LoadVolumeClose", new TimeSpan(0, 0, seconds: 20),
                                      DelayedClose);
        }

        private string LoadVolEdit
        {
            get { return (string)GetValue(LoadVolEditProperty); }
            set { SetValue(LoadVolEditProperty, value); }
        }

        public static readonly DependencyProperty LoadVolEditProperty =
            DependencyProperty.Register("LoadVolEdit", typeof(string), typeof(LoadVolumeContent), null);

        ///////////////////////////////////////////////////////////////////////////
        private bool SingleSplit
        {
            get { return (bool)GetValue(SingleSplitProperty); }
            set { SetValue(SingleSplitProperty, value); }
        }

        public static readonly DependencyProperty SingleSplitProperty =
            DependencyProperty.Register("SingleSplit", typeof(bool), typeof(LoadVolumeContent), null);

        ///////////////////////////////////////////////////////////////////////////

        private void LayoutRoot_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            CloseDelay.Trigger();
        }

        private void LoadVolTB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Queuing the work lets the key event finish before the value is applied and the
                // control closes.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(_set_and_close));
                // Marking the key handled stops the TextBox from also processing Return.
                e.Handled = true;
            }
        }

        private void LoadVolTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            CloseDelay.Trigger();
            OKBtn.IsEnabled = false;
            // OK is enabled only when the text is non-empty and the box has no validation error,
            // so an empty box leaves it disabled.
            if (!Validation.GetHasError(LoadVolTB) && LoadVolEdit.Length > 0)
            {
                OKBtn.IsEnabled = true;
            }
        }

        private void DelayedClose()
        {
            // Disconnects the throttle before closing so the callback holds no further reference
            // to this control.
            CloseDelay.DereferenceAndDisconnect();
            Globals.RunEx.MainEx.CloseLoadVolume();
            _close();
        }

        private void _close()
        {
            // Undoes the IsCancel set in Initialize, so Escape no longer targets this hidden
            // Cancel button.
            CancelBtn.IsCancel = false;
            CloseDelay.DereferenceAndDisconnect();
            Globals.RunEx.MainEx.CloseLoadVolume();
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            _set_and_close();
        }

        private void _set_and_close()
        {
            if (Validation.GetHasError(LoadVolTB))
            {
                return;
            }

            if (Utils.ParseDouble(LoadVolEdit,
                out var d, out var valid, true, false, false) || !valid)
            {
                // SPECIAL CASE: this should not actually happen, because the validation rule and the
                // OKAY button enable mechanism should prevent users from getting to this point when it's bad.
                return;
            }

            // The number is typed in LargeVolumeUnit, as shown in VolUnitTB, so it is converted
            // before it is stored.
            var val = Units.ToDefaultUnits(d, Units.LargeVolumeUnit);
            if (SingleSplit)
            {
                // current split
                Split.TotalLoadVolume = val;
            }
            else
            {
                // current cassette
                foreach (var s in SplitList)
                {
                    // Each split gets at least its own MinLoadVolume. For example, a value of 5
                    // with a minimum of 8 stores 8, and a value of 12 stores 12.
                    s.TotalLoadVolume = val > s.MinLoadVolume ? val : s.MinLoadVolume;
                }
            }

            _close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            _close();
        }

        /// <summary>
        /// Initialize for the manual-loading case; split is the <see cref="Split"/> to load.
        /// If split is null, initialize for the load all split-quantile volumes case
        /// </summary>
        public void Initialize(Split split)
        {
            Split = split;
            // A null split selects cassette-wide mode, which applies to every split returned by
            // CurrentCassetteSplits.
            SingleSplit = (split != null);
            VolUnitTB.Text = Units.LargeVolumeUnit.Name;

            if (SingleSplit)
            {
                FluidGrid.Fluid = split.Fluid;
                LoadVolTB.Text = "";
                var minString = Utils.FormatLoadVolume(split.Cassette, split.MinLoadVolume);
                // The formatted string is parsed so the validator minimum equals the number the
                // user is shown, not the unformatted double.
                LowVolEditValidator.Min = double.Parse(minString);
                LowVolEditValidator.ExclusiveMin = false;
                // Pushes the cleared text to the binding now, so it is checked against the new
                // minimum before any typing.
                LoadVolTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();

                Prompt1.Text =
                    UILocalization.GetStringWithParameter("S.Run.LoadVolPrompt1", split.LoadVolumeString);
                Prompt2.Text =
                    UILocalization.GetStringWithParameter("S.Run.LoadVolPrompt2", split.MinLoadVolumeString);
            }
            else
            {
                SplitList = RunUX.CurrentCassetteSplits();
                // An empty split list passes a null cassette to the formatter. The starting text
                // is the run's MaxLoadVolume.
                LoadVolTB.Text = Utils.FormatLoadVolume(SplitList.Count < 1 ? null : SplitList[0].Cassette,
                    RunUX.Singleton.MaxLoadVolume);
                LowVolEditValidator.Min = 0;
                // With Min 0 and ExclusiveMin true, only values above zero pass. Zero is rejected.
                LowVolEditValidator.ExclusiveMin = true;
                LoadVolTB.GetBindingExpression(TextBox.TextProperty).UpdateSource();

                // The localized text holds literal backslash-n pairs, which are turned into real
                // line breaks here.
                Prompt1.Text = UILocalization.GetString("S.Run.LoadAllPrompt1").Replace("\\n", "\n");
            }

            // Background priority runs the focus after pending higher-priority work, such as
            // layout, has been processed.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(_InitializeFocus));
            // Makes Escape press Cancel while the control is shown.
            CancelBtn.IsCancel = true;
            CloseDelay.Trigger();
        }

        private void _InitializeFocus()
        {
            LoadVolTB.Focus();
        }
    }
}
