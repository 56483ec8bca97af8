using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Bridelor
{
    public partial class StartupStatusWindow : Window
    {
        private const Int32 CloseDelayTime = 500; // In ms, to allow time to render a new status to screen before closing
        private const Int32 FadeTime = 1000;       // In ms

        /// <summary>
        /// Only one splash at a time. OpenYourself does nothing while this is set.
        /// </summary>
        private static StartupStatusWindow ssw;
        private Boolean AlreadyLoaded = false;

        private Int32 TempAnimationID;

        private DispatcherTimer CloseTimer = new DispatcherTimer();

        public StartupStatusWindow()
        {
            InitializeComponent();

            // Display copyright.
            Copyright_Normal.Text = Copyright_Graphic.Text = Globals.Copyright;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded may fire more than once, and without this guard the Tick handler would be
            // attached again and run several times.
            if (AlreadyLoaded == true)
            {
                return; // This is needed because we just turned this from a modal wait dialog to a show-only popup.
            }

            AlreadyLoaded = true;
            CloseTimer.Interval = TimeSpan.FromMilliseconds(CloseDelayTime);
            CloseTimer.Tick += CloseTimerTick;
        }

        #region Startup routines
        public static void OpenYourself()
        {
            if (ssw != null)
            {
                return;
            }
            ssw = new StartupStatusWindow();
            ssw.Owner = Globals.MainWindow;
            ssw.Show();
        }

        public static void UpdateStatus(String Message)
        {
            if (ssw == null)
            {
                return;
            }

            ssw.Status_Normal.Text = ssw.Status_Graphic.Text = Message;
            // Forces the new status onto the screen while the rest of startup keeps the dispatcher
            // busy.
            ssw.LayoutRoot.WaitForRender();   // Important: Forces status to be updated on screen, because the rest of the app will not allow the renderer to do this until finished.
        }

        public static void CloseYourself()
        {
            if (ssw == null)
            {
                return;
            }

            ssw.Close();
            ssw.Owner.Activate();
        }

        /// <summary>
        /// Closes after CloseDelayTime plus FadeTime, 500 + 1000 = 1500 ms, giving the last status
        /// time to render before fading.
        /// </summary>
        public void NonStaticCloseYourself()
        {
            CloseTimer.Start();
        }

        #endregion Startup routines

        #region Fake Animation functions
        private void CloseTimerTick(Object sender, EventArgs e)
        {
            // Don't want to be 'open' any longer, and disappear slowly.
            CloseTimer.Stop();

            // Registers with AnimationHelper. DoneFading completes this ID, which calls
            // OnDoneFading to close the window.
            TempAnimationID = AnimationHelper.Begin("Startup Status Window Close", OnDoneFading, 3.0);
            DoubleAnimation da = new DoubleAnimation();
            da.From = this.Opacity;
            da.To = 0.0;
            da.Duration = TimeSpan.FromMilliseconds(FadeTime);
            // 0.2 of 1000 ms gives 200 ms speeding up, 600 ms at constant rate and 200 ms slowing
            // down.
            da.AccelerationRatio = 0.2;
            da.DecelerationRatio = 0.2;
            da.Completed += DoneFading;
            this.BeginAnimation(Window.OpacityProperty, da);
        }

        public void DoneFading(Object sender, EventArgs e)
        {
            // Self-completion... can't get normal animation to work in this case.
            AnimationHelper.Complete(TempAnimationID);
        }

        /// <summary>
        /// Runs only after the fade completes, so the window is already fully transparent when it
        /// closes.
        /// </summary>
        private void OnDoneFading(Int32 ID)
        {
            Close();
            Owner.Activate();
        }

        #endregion Fake Animation functions
    }
}
