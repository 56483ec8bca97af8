/*
 * Runs a two-page plate height dialog: a preparation page, then an adjust page that homes the
 * stage and moves it to the plate height position. SelectPage keeps the current page index and
 * uses it to pick which chevron is highlighted and which page grid is shown. Every close goes
 * through BeginClose, which obscures the window and turns the LED off. It then either closes at
 * once or first moves the device to its completion states, and EndClose finishes the close.
 * ShowBlocking is the static entry point, and it can open and close the device around the dialog.
 */
using Bridelor.Properties;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class PlateHeightWindow : DraggableWindow
    {
        private int Page;

        private const int PrepPage = 0;
        private const int AdjustPage = 1;

        /// <summary>
        /// Set by the first BeginClose call, so later calls from Cancel, Next or the error path
        /// return at once.
        /// </summary>
        private bool IsClosing;

        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

        public PlateHeightWindow()
        {
            InitializeComponent();
        }

        protected void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this);
        }

        protected void Window_ContentRendered(object sender, EventArgs e)
        {
            SelectPage(PrepPage);
        }

        protected void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            BeginClose();
        }

        protected void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Page == AdjustPage)
                BeginClose();
            else
                SelectPage(Page + 1);
        }

        /// <summary>
        /// ShowErrorAndClose passes true, so after a device error the window closes without the
        /// move to completion states.
        /// </summary>
        private void BeginClose(bool DontMove = false)
        {
            if (IsClosing)
                return;

            IsClosing = true;
            Obscure.Begin(OBID.ALIGN, null, ObscureGrid);
            Device.LEDOff();
            if (DontMove)
                EndClose();
            else
                Device.MoveToCompletionStates(EndClose);
        }

        private void EndClose()
        {
            Device.BypassAll = false;
            Obscure.End(OBID.ALIGN);
            Event.LogGxP("DISPENSING", "MODIFY", "PLATE HEIGHT", "User has adjusted plate height");
            Close();
        }

        private void ShowErrorAndClose(bool DontClose = false)
        {
            Message.ShowError(Errors.Device, ObscureGrid);
            if (!DontClose)
                BeginClose(true);
        }

        private void SelectPage(int page)
        {
            Page = page;

            // A page index is used directly as a child index in Chevrons and Pages. Children of
            // another type are skipped but still use up an index.
            for (int i = 0; i < Chevrons.Children.Count; i++)
            {
                ChevronSegment Chevron = Chevrons.Children[i] as ChevronSegment;
                if (Chevron != null)
                    Chevron.Highlighted = i == Page;
            }

            for (int i = 0; i < Pages.Children.Count; i++)
            {
                Grid g = Pages.Children[i] as Grid;
                if (g != null)
                    g.Visibility = (i == Page) ? Visibility.Visible : Visibility.Hidden;
            }

            CancelBtnTB.Text = UILocalization.GetString("S.Cancel");

            switch (Page)
            {
                case PrepPage:
                    break;
                case AdjustPage:
                    AdjustPageSetup();
                    break;
            }
        }

        private void AdjustPageSetup()
        {
            CancelBtn.Visibility = Visibility.Hidden;
            NextBtnTB.Text = UILocalization.GetString("S.Close");
            // Next stays disabled until the homing callback finds the device OK, so the user
            // cannot close while the stage is homing.
            NextBtn.IsEnabled = false;

            Device.HomeStage(AdjustPageSetup_continue);
        }

        private void AdjustPageSetup_continue()
        {
            // Any state other than OK shows the device error and closes without moving the device.
            if (Device.State != Device.DeviceStates.OK)
            {
                ShowErrorAndClose();
                return;
            }

            NextBtn.IsEnabled = true;
            Device.GotoPlateHeightPosition();
        }

        public static void ShowBlocking(FrameworkElement Parent = null, bool OpenAndCloseDevice = false, bool SimMode = false)
        {
            int TopObscureID = Obscure.Begin(null, Parent);

            // Sim mode only shows the device error and removes its obscure layer; the dialog never
            // opens.
            if (SimMode)
            {
                Message.ShowError(Errors.Device, Parent);
                Obscure.End(TopObscureID);
                return;
            }

            try
            {
                if (OpenAndCloseDevice)
                {
                    if (Device.CheckDeviceOEMWithMessage())
                        return;

                    // If either check returns true, or Open returns anything other than 1000, the
                    // dialog is not shown. The finally block still closes the device and ends the
                    // obscure.
                    if (Device.InitializeHWOnlyWithUI() || Device.Open() != 1000)
                        return;
                }

                Utils.ShowBlockingWithObscureHelper(new PlateHeightWindow());
            }
            catch { }
            finally
            {
                if (OpenAndCloseDevice)
                    Device.Close();
                Obscure.End(TopObscureID);
            }
        }
    }
}
