/*
 * Code-behind for the main window. The constructor publishes the plate, left-column and run-view
 * controls to Globals, restores saved window geometry, subscribes to the global event stream and
 * prepares the splash overlay's storyboards and timer. MainWindow_Loaded then captures the two
 * plate-view panels and the backfill panel, and GlobalEventReceived depends on those references.
 * When a ProtocolChange event arrives, every panel is bound to Globals.CurrentProtocol and the
 * visual plates are rebuilt behind an Obscure overlay, finishing in
 * RebuildingVisualPlatesCallback. Other handlers cover plate paging by key, zoom by mouse wheel,
 * protocol file drops, closing, and the tray and menu items.
 */
using CsvHelper.Configuration;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Bridelor;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Xml.XPath;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DragEventArgs = System.Windows.DragEventArgs;
using Grid = System.Windows.Controls.Grid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Bridelor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Diagnostic messages go to the "Debug" logger and records of user actions go to "User".
        /// </summary>
        private static ILog logger = LogManager.GetLogger("Debug");
        private static ILog user_logger = LogManager.GetLogger("User");

        /// <summary>
        /// Assigned in MainWindow_Loaded: the first comes from the left column and the second from
        /// PlateViewContainer. Most global events update both panels so they stay in step.
        /// </summary>
        public PlateViewContent PlateViewContent1, PlateViewContent2;

        public BackfillContent TheBackfillContent;

        public MainWindow()
        {
            InitializeComponent();
            // These Globals are set right after InitializeComponent so that any code reading them
            // later finds the live controls.
            Globals.MultiPlate = TheVisualMultiPlate;
            Globals.LeftCol = MainLeftCol;
            Globals.RunEx = RunView;

            CreateCommandBindings();
            Utils.RestoreWindowSizeAndLocation(this);

            // Every global event raised through Globals.EventHandlers reaches GlobalEventReceived
            // from here on.
            Globals.EventHandlers += GlobalEventReceived;

            // --------------- startup splash screen code
            ShowSplashSB = Resources["ShowSplashSB"] as Storyboard;
            HideSplashSB = Resources["HideSplashSB"] as Storyboard;
            // The returned ID is the key used later with AnimationHelper.Begin, Cancel, Complete
            // and IsActive. OnHideSplashStoryboard_Complete is the callback tied to it.
            HideSplashAnimationID = AnimationHelper.RegisterAnimation(
                "Hide Splash", OnHideSplashStoryboard_Complete);

            SplashTimer = new System.Windows.Threading.DispatcherTimer();
            // With SplashTimeMS at 0 there is no hold time, so the hide starts on the first tick
            // after the splash is shown.
            SplashTimer.Interval = TimeSpan.FromMilliseconds(SplashTimeMS);
            SplashTimer.Tick += SplashTimerTick;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.UpdateWindowTitle();
            Utils.RestoreAndRationalizeWindowState(this);
            
            // If the ribbon's first visual child is a Grid, its top row is collapsed to zero
            // height. For any other child type the ribbon is left unchanged.
            if (System.Windows.Media.VisualTreeHelper.GetChild(TheRibbon.Ribbon, 0) is Grid ribbon_grid)
            {
                ribbon_grid.RowDefinitions[0].Height = new GridLength(0);
            }

            // These are read at Loaded because the hosted content exists by then. The as-casts
            // leave a field null if a container holds a different type.
            PlateViewContent1 = MainLeftCol.PlateViewContent;
            PlateViewContent2 = PlateViewContainer.Content as PlateViewContent;
            TheBackfillContent = BackfillContainer.Content as BackfillContent;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            Utils.WindowStateChanged(this);
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            Utils.WindowLocationChanged(this);
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Utils.WindowSizeChanged(this);
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while a protocol is running: the close is cancelled and an error
            // is shown.
            if (RunUX.RunningProtocol)
            {
                e.Cancel = true;
                logger.Error("Errors.ExitWhileRunning");
                Message.ShowError(Errors.ExitWhileRunning);

                return;
            }
            // The exit request is logged before the save prompt, so it is recorded even when the
            // user then cancels.
            Event.LogGxP("APPLICATION", "REQUEST EXIT", "", "User has requested to close application");

            // A true result means the close must not go ahead, which is the same convention the
            // file-drop handler uses.
            if (Protocol.PromptAndSaveIfNeeded(false, true, "on closing application"))
            {
                e.Cancel = true;
                return;
            }
        }

        private void EditPlatesButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Clicking on the grid moves keyboard focus to it, taking focus away from the control that
        /// held it.
        /// </summary>
        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MainWindowGrid.Focus();
        }

        private void MainGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // While the run view is shown, the wheel is left alone and does not zoom the plate.
            if (RunViewIsActive()) return;

            Zoomer.HandleMouseWheel(e);
        }

        private void PlateRegion_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (RunViewIsActive()) return;

          // Only PageDown and PageUp are acted on. Any other key returns before Handled is set, so
          // it keeps routing normally.
          switch (e.Key)
            {
            case Key.PageDown: // next page
                if (Utils.AtDebugLevel1)
                {
                    user_logger.Debug("Next Plate (user)");
                }
                Globals.MultiPlate.NextPlate();
                break;

            case Key.PageUp: // prev page
                if (Utils.AtDebugLevel1)
                {
                    user_logger.Debug("Previous Plate (user)");
                }
                Globals.MultiPlate.PrevPlate();
                break;

            default: return;
            }
            e.Handled = true;
        }

        private void PlateRegion_ProtocolFileDrop(object sender, DragEventArgs e)
        {
            user_logger.Debug("Open (user)");
            // If the drop carries no file list, nothing happens.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] FileNames = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                // Two or more files reject the whole drop, so the code that follows only ever sees
                // exactly one name.
                if (FileNames.Length >= 2)
                {
                    Message.ShowError(Errors.NoMultipleFile);
                    return;
                }

                // prevent loss of pct file
                if (Protocol.PromptAndSaveIfNeeded(false, false, "on opening protocol"))
                {
                    return;
                }

                // The save check has passed, so the single dropped file replaces the current
                // protocol.
                Protocol.OpenProtocol(FileNames[0]);
            }
        }

        private void SplashGrid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click during the hide animation is ignored and the storyboard finishes normally.
            if (AnimationHelper.IsActive(HideSplashAnimationID)) return;
            
            // The timer is stopped first so that a later tick cannot start a hide after the
            // overlay is already collapsed.
            SplashTimer.Stop();
            Utils.WriteToConsole("Immediate Splash hide");
            // Calls the completion callback directly, which collapses the overlay at once without
            // animating.
            OnHideSplashStoryboard_Complete(HideSplashAnimationID);
        }

        private void HideSplash_Completed(object sender, EventArgs e)
        {
            // Reports the end of the hide storyboard to AnimationHelper under the ID registered in
            // the constructor.
            AnimationHelper.Complete(HideSplashAnimationID);
        }

        private void OnHideSplashStoryboard_Complete(int ID)
        {
            SplashOverlay.Visibility = Visibility.Collapsed;
            Utils.WriteToConsole("Splash hidden (Collapsed)");
        }

        #region  ====== PlateScroller ======
        private void PlateScroller_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// LayoutUpdated fires after every layout pass, so the plate is resized to the scroller's
        /// current viewport each time. The null check covers passes that run before the plate
        /// exists.
        /// </summary>
        private void PlateScroller_LayoutUpdated(object sender, EventArgs e)
        {
            if (TheVisualMultiPlate == null) return;

            TheVisualMultiPlate.SizeToThis(PlateScroller.ViewportWidth, PlateScroller.ViewportHeight);
        }
        #endregion

        private void PrevPlate_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The tooltip is built each time it opens, so it always describes the plate that is
            // current at that moment.
            PrevPlate.ToolTip = TheVisualMultiPlate.MakePrevPlateToolTip();
        }

        private void NextPlate_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            NextPlate.ToolTip = TheVisualMultiPlate.MakeNextPlateToolTip();
        }

        private void CurrentPlateSP_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (!(sender is FrameworkElement frameworkElement)) return;
            // Only a FrameworkElement sender can carry the tooltip. The text comes from the static
            // CurrentVPlate rather than from this window's instance.
            frameworkElement.ToolTip = VisualMultiPlate.CurrentVPlate.MakeToolTip(true);
        }

        private void ZoomCluster_ValueChanged(object sender, RoutedEventArgs e)
        {
            Globals.MainWindow.TheVisualMultiPlate.Resize(true);
        }


        #region ====== Utility methods

        /// <summary>
        /// The run view and the normal view are mutually exclusive, and keyboard focus follows
        /// whichever one is made visible.
        /// </summary>
        public void ShowRunView(bool ShowIt)
        {
            RunView.Visibility = ShowIt ? Visibility.Visible : Visibility.Collapsed;
            NormalView.Visibility = ShowIt ? Visibility.Collapsed : Visibility.Visible;
            if (ShowIt)
            {
                RunView.Focus();
            }
            else
            {
                MainWindowGrid.Focus();
            }
        }

        /// <summary>
        /// The wheel and paging handlers use this check to leave the plate alone while a run is
        /// displayed.
        /// </summary>
        public bool RunViewIsActive()
        {
            return RunView.Visibility == Visibility.Visible;
        }
        #endregion

        /// <summary>
        /// Both properties are derived from ObscureGrid alone. A Hidden grid counts as not obscured
        /// for both.
        /// </summary>
        public bool IsObscured { get => ObscureGrid.Visibility == Visibility.Visible; }
        public bool NotObscured { get => ObscureGrid.Visibility != Visibility.Visible; }

        #region ====== Animated (or not) Splash Screens ======
        private Storyboard ShowSplashSB, HideSplashSB;
        private int HideSplashAnimationID;
        private System.Windows.Threading.DispatcherTimer SplashTimer;
        private const int SplashTimeMS = 0;

        public void ShowSplashMessage(string Message, System.Windows.Media.Brush TextBrush = null)
        {
            // Any hide animation in progress is cancelled before the overlay is shown again.
            AnimationHelper.Cancel(HideSplashAnimationID);

            SplashTB.Text = Message;
            // A null brush falls back to Globals.TextNormalBrush.
            SplashTB.Foreground = TextBrush ?? Globals.TextNormalBrush;

            Utils.WriteToConsole("Starting Splash show");
            // Note that on the usual startup, nothing else is happening so the thread (Dispatcher) is available
            //  to handle the work associated with the solid splash screen.

            SplashOverlay.Visibility = Visibility.Visible;
            ShowSplashSB.Begin(this);

            // The timer starts after the show storyboard begins, and its first tick triggers the
            // hide.
            SplashTimer.Start();
        }

        private void SplashTimerTick(object sender, EventArgs e)
        {
            // Stopping the timer on its first tick makes it one-shot; it fires again only after
            // ShowSplashMessage restarts it.
            SplashTimer.Stop();

            Utils.WriteToConsole("Starting Splash hide");
            AnimationHelper.Begin(HideSplashAnimationID, 3);
            HideSplashSB.Begin(this);
        }
        #endregion

        #region  ====== Window message handling ======

        private IntPtr _handle;
        /// <summary>
        /// The handle is fetched lazily and cached. WindowInteropHelper returns IntPtr.Zero until
        /// the window's native handle exists, and in that case it is fetched again on the next
        /// read.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                if (_handle == IntPtr.Zero)
                {
                    _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                }
                return _handle;
            }
        }

        #endregion

        #region ====== Global event loopback

        private void GlobalEventReceived(GlobalEvents Event, object Param)
        {
            switch (Event)
            {
            case GlobalEvents.ProtocolChange:
                // A bool Param sets the flag. Any other Param, including null, leaves it false.
                bool AllWellsOnAllFluids = false;
                if (Param is bool)
                {
                    AllWellsOnAllFluids = (bool)Param;
                }

                // With no protocol, the area below the ribbon is hidden, the three ribbon areas
                // are disabled, the title is updated, and nothing else runs.
                if (Globals.CurrentProtocol == null)
                {
                    NormalViewBelowRibbon.Visibility = Visibility.Hidden;
                    TheRibbon.HomeTab.IsEnabled = TheRibbon.ProtocolOptions.IsEnabled = TheRibbon.AdvancedTab.IsEnabled = false;
                    Utils.UpdateWindowTitle();
                    break;
                }

                NormalViewBelowRibbon.Visibility = Visibility.Visible;
                TheRibbon.HomeTab.IsEnabled = TheRibbon.ProtocolOptions.IsEnabled = TheRibbon.AdvancedTab.IsEnabled = true;
                TheRibbon.ProtocolOptions.DataContext = Globals.CurrentProtocol;

                // Every panel is bound to the same protocol object so that their bindings all
                // reflect one source.
                MainLeftCol.PlateViewInclBorder.DataContext =
                PlateViewContent1.DataContext =
                PlateViewContent2.DataContext = Globals.CurrentProtocol;
                MainLeftCol.FluidList.ItemsSource = Globals.CurrentProtocol.Fluids;
                TheBackfillContent.DataContext = MainLeftCol.BackfillRegion.DataContext = Globals.CurrentProtocol;

                // The plate stays hidden during the rebuild and is made visible again in the init
                // branch of RebuildingVisualPlatesCallback.
                TheVisualMultiPlate.Visibility = Visibility.Hidden;
                Zoomer.ZoomToDefault();
                TheVisualMultiPlate.ViewFluids(-1, false);

                // Well warnings are recalculated for the new protocol before the plates are
                // rebuilt.
                PCR.UpdateWellWarnings(null, null, true);    // recalculate and find problems

                // Only a protocol that is not new shows the Obscure overlay with the file name.
                if (!Globals.CurrentProtocol.IsNew)
                {
                    var OB_FileDisplayName = Path.GetFileName(Globals.CurrentProtocol.FilePath);

                    Obscure.Begin(OBID.REBUILD_VP, UILocalization.GetStringWithParameter("S.Open.CreatingPlates", OB_FileDisplayName));
                }

                // When BeginRebuildVisualPlates returns true, the init step is run here directly
                // and the overlay is ended. Otherwise the rebuild goes through the callback that
                // was passed in.
                if (TheVisualMultiPlate.BeginRebuildVisualPlates(RebuildingVisualPlatesCallback,
                    AllWellsOnAllFluids))
                {   // do init
                    RebuildingVisualPlatesCallback(-1);
                    Obscure.End(OBID.REBUILD_VP);
                }
                break;

            case GlobalEvents.UnitsChange:
                if (Globals.CurrentProtocol == null) break;

                // Every fluid of the current protocol is told to refresh its units. With no
                // protocol, the event is ignored.
                foreach (Fluid F in Globals.CurrentProtocol.Fluids)
                {
                    F.RefreshUnits();
                }
                break;

            case GlobalEvents.AccessLevelChange:
                Utils.UpdateWindowTitle();
                break;

            case GlobalEvents.FluidListChange:
                PlateViewContent1.RebuildViewFluidsList();
                PlateViewContent2.RebuildViewFluidsList();
                break;

            case GlobalEvents.NoDispenseChange:
                // If the ViewFluid is selected, and is no longer available, then we need to set it to none
                //   otherwise there will be no wells visible
                int ViewL = PlateViewContent1.GetViewFluidID();
                int ViewR = PlateViewContent2.GetViewFluidID();

                // A redraw happens only when either panel reports -2. It uses the right panel's
                // ID, with the flag set to true.
                if (ViewL == -2 || ViewR == -2)
                {
                    TheVisualMultiPlate.ViewFluids(ViewR, true);    // draws
                }
                break;

            case GlobalEvents.RandomizeViewChange:
                // A selection that includes partially randomized wells is cleared. ClearSelection
                // does its own redraw, and another redraw still follows below.
                if (Select.SelectionIncludesPartialRandomized)
                {   // clear the selection, don't want to let the user select non-displayed wells
                    Select.ClearSelection();  // this does a redraw
                }

                // Both panels' check boxes are brought back in line with the new view state before
                // the plate is redrawn.
                PlateViewContent1.FixCheckBoxes();
                PlateViewContent2.FixCheckBoxes();

                TheVisualMultiPlate.Redraw();

                break;

            case GlobalEvents.BackfillViewChange:
                PlateViewContent1.FixCheckBoxes();
                PlateViewContent2.FixCheckBoxes();
                TheVisualMultiPlate.Redraw();
                break;

            case GlobalEvents.ViewFluidChange:
                // sync the buttons in each place to the value the VP has
                PlateViewContent1.SetViewFluid(TheVisualMultiPlate.ViewFluidID);
                PlateViewContent2.SetViewFluid(TheVisualMultiPlate.ViewFluidID);
                break;

            // These events are accepted but need no action in this window.
            case GlobalEvents.FluidModeChange:
                break;

            case GlobalEvents.LanguageChange:
                break;

            case GlobalEvents.SelectionChange:
                break;

            case GlobalEvents.SelectedWellsChange:
                break;

            case GlobalEvents.CurrentPlateAttributeChange:
                break;

            case GlobalEvents.FluidCountsChange:
                break;
            }
        }

        /// <summary>
        /// Only a negative idx does any work here. Any other value passes through without effect,
        /// although the file name is still computed on each call.
        /// </summary>
        public void RebuildingVisualPlatesCallback(int idx)
        {   // idx = -1 -> initialize, idx is plate # being built, idx = maxplate, then done
            var OB_FileDisplayName = Path.GetFileName(Globals.CurrentProtocol.FilePath);
            if (idx < 0) // init
            {
                Obscure.SetMessage(OBID.REBUILD_VP, UILocalization.GetStringWithParameter("S.Open.CalculatingPlates", OB_FileDisplayName));
                // With -1 and true, the protocol is recalculated across all plates before they are
                // shown.
                Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges(-1, true);  // init recalculate, all plates
                TheVisualMultiPlate.Visibility = Visibility.Visible;

                // The overlay message is cleared once the calculation is done.
                Obscure.SetMessage(OBID.REBUILD_VP, null);
                PlateViewContent1.RebuildViewFluidsList();
                PlateViewContent2.RebuildViewFluidsList();
                Utils.UpdateWindowTitle();
                // Plate 0 becomes current and is then sized and centred with -1.
                TheVisualMultiPlate.SetCurrentPlate(0);
                TheVisualMultiPlate.SizeAndCenterPlate(-1);

                // Protocol errors are shown only after the plates are ready and visible.
                Globals.CurrentProtocol.ShowProtocolErrors();

                Obscure.End(OBID.REBUILD_VP);
            }
        }
        #endregion

        #region ====== Command Bindings
        private void CreateCommandBindings()
        {
            // All main command bindings are set up in Commands, with this window as their owner.
            Commands.CreateMainCommandBindings(this);
        }

        #endregion

        #region ====== Serialize to/from XML and Default

        /// <summary>
        /// Default values for window state are set by Utils, and this window class only passes the
        /// call on.
        /// </summary>
        public static void SetDefaults()
        {
            Utils.SetWindowStateDefaults();
        }

        public static void ReadFromXML(XPathNavigator nav)
        {
            // Window state is read from the navigator's current position by Utils.
            Utils.ReadWindowStateFromXML(nav);
        }

        public static void WriteToXML(System.Xml.XmlWriter writer)
        {
            // Window state is written to the given writer by Utils.
            Utils.WriteWindowStateToXML(writer);
        }

        #endregion

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The command handler is called directly with a null sender and null arguments.
            Commands.SettingsCommand_Executed(null, null);
        }

        private void taskbarAppName_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            // The tray double-click shows the window if it is hidden and turns a minimized window
            // into a maximized one rather than a normal one. It then activates the window and
            // gives it focus.
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Maximized;
            }
            Activate();
            Focus();
        }

        private void AppExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Ends the application through Application.Shutdown.
            Application.Current.Shutdown();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Commands.AboutCommand_Executed(null, null);
        }

        private void ServiceSupportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Open Document (user)");
            // The request is logged as a user action before the "Support" document is opened.
            Utils.OpenStandardDocument("Support");
        }  
    }
}
