/*
 * Dialog that reads the connected device's ID into an edit field and writes a replacement.
 * Window_Loaded opens the device and fills the field, and OK writes the edited value back. Every
 * exit calls Close, and Window_Closing then closes the device; any device failure shows an error
 * and closes the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class DeviceIDWindow : Window
    {
        private string IDEdit { get { return (string)GetValue(IDEditProperty); } set { SetValue(IDEditProperty, value); } }

        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        private static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

        public DeviceIDWindow()
        {
            InitializeComponent();

            LayoutRoot.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 40.0);

            Device.ClearDeviceInfo();

            // Any result other than 1000 is treated as a failure to open.
            if (Device.Open(false) != 1000)
                ShowError();
            else
            {
                Device.GetDeviceInfo();
                IDEdit = Device.ID;
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Utils.CenterRelative(this, 40.0);
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // The ID is converted to ASCII and cut to 32 characters; for example, a 40-character
            // entry keeps its first 32.
            string NewID = Utils.UnicodeToASCIIString(IDEdit);

            if (NewID.Length > 32)      // Max 32 char proper name
                NewID = NewID.Substring(0, 32);

            // Any nonzero result is a write failure; on success the device info is reread before
            // the confirmation is shown.
            if (Device.Singleton.Hw.Rom.SetMCID(false, NewID) != 0)
                ShowError();
            else
            {
                Device.GetDeviceInfo();
                Message.Show("S.DeviceID.Set", new object[] { NewID }, Message.ButtonSet.Close);
                Close();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Device.Close();
        }

        private void ShowError()
        {
            logger.Error("Errors.Device");
            Message.ShowError(Errors.Device, Obscure);
            Close();
        }

        public static readonly DependencyProperty IDEditProperty = DependencyProperty.Register("IDEdit", typeof(string), typeof(DeviceIDWindow));

        /// <summary>
        /// Returns without showing the dialog when either check returns true.
        /// </summary>
        public static void ShowBlocking()
        {
            if (Device.CheckDeviceOEMWithMessage())
                return;
            if (Device.InitializeHWOnlyWithUI())      // Return true iff error => no need to open the below modal window
                return;

            Utils.ShowBlockingHelper(new DeviceIDWindow());
        }
    }
}
