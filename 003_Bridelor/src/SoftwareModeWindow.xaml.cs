/*
 * Collects an access key and registers it for beta feature access, closing only when
 * BetaFeatureAccess accepts the key. The key is typed either masked in a PasswordBox or in plain
 * view in a TextBox, and a checkbox swaps between the two. Both change handlers copy their text
 * into AccessKeyVal. Each swap copies that value into the newly visible box, and the OK button
 * sends it for registration.
 */
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class SoftwareModeWindow : Window
    {
        /// <summary>
        /// User actions in this window are logged under the logger named User.
        /// </summary>
        private static readonly ILog user_logger = LogManager.GetLogger("User");

        private string AccessKeyVal { get; set; }
        public SoftwareModeWindow()
        {
            InitializeComponent();
        }       

        private void SoftwareModeCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SoftwareModeOKBtn_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Software mode change button Clicked (user)");
            SoftWareModeAccessKeyRegistrationOperation();
        }


        private void SoftWareModeAccessKeyRegistrationOperation()
        {            
            // A rejected key leaves the window open with its text in place, so the user can
            // correct it and try again, or leave with Cancel.
            bool IsAccessKeyValid = BetaFeatureAccess.BetaFeatAccessRegistration(AccessKeyVal);
            if (IsAccessKeyValid)
            {
                Close();                
            }                       
        }

        private void SoftwareModeAccessKeyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SoftwareModeAccessKeyPB.Visibility = Visibility.Hidden;
            SoftwareModeAccessKeyTB.Visibility = Visibility.Visible;
            // Setting the text raises the box's change handler, which writes the same value back
            // to AccessKeyVal and refreshes the OK button.
            SoftwareModeAccessKeyTB.Text = AccessKeyVal;
            SoftwareModeAccessKeyTB.CaretIndex = SoftwareModeAccessKeyTB.Text.Length;    // EC-892 Fixed move caret to end of text
            SoftwareModeAccessKeyTB.Focus();
            user_logger.Debug("Show access key check box checked (user)");
        }

        private void SoftwareModeAccessKeyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SoftwareModeAccessKeyTB.Visibility = Visibility.Hidden;
            SoftwareModeAccessKeyPB.Visibility = Visibility.Visible;
            SoftwareModeAccessKeyPB.Password = AccessKeyVal;
            SoftwareModeAccessKeyPB.Focus();
            user_logger.Debug("Show access key check box unchecked (user)");
        }

        private void SoftwareModeAccessKeyPB_PasswordChanged(object sender, RoutedEventArgs e)
        {
            AccessKeyVal = ((PasswordBox)sender).Password;
            // Keeps OK disabled whenever the key becomes null or empty, and enables it as soon as
            // it has any text; the TextBox handler below follows the same rule.
            if (string.IsNullOrEmpty(AccessKeyVal))
            {
                SoftwareModeOKBtn.IsEnabled = false;
            }
            else
            {
                SoftwareModeOKBtn.IsEnabled = true;
            }
        }

        private void SoftwareModeAccessKeyTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            AccessKeyVal = ((TextBox)sender).Text;
            if (string.IsNullOrEmpty(AccessKeyVal))
            {
                SoftwareModeOKBtn.IsEnabled = false;
            }
            else
            {
                SoftwareModeOKBtn.IsEnabled = true;
            }
        }
    }
}
