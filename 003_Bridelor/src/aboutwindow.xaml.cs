using System;
using System.Data;
using System.Windows;

using System.IO;
using Microsoft.Win32;

using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Static loggers, so the static Zip_Logs can use them without a window instance.
        /// </summary>
        private static log4net.ILog debug_logger = log4net.LogManager.GetLogger("Debug");
        private static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");   

        public AboutWindow()
        {
            InitializeComponent();

            Copyright.Text = Globals.Copyright;

            if (!string.IsNullOrWhiteSpace(Globals.DLLVersion))
            {
                DLLVersion.Text = UILocalization.GetString("S.About.DLLVersion") + ": " + Globals.DLLVersion;
                DLLVersion.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrWhiteSpace(Globals.CustomAboutMessage))
            {
                CustomMessage1.Text = Globals.CustomAboutMessage;
                ExtraItems.Visibility = Visibility.Visible;

                // The second custom message is only considered when the first one is set.
                if (!string.IsNullOrWhiteSpace(Globals.CustomAboutMessage2))
                {
                    CustomMessage2.Text = Globals.CustomAboutMessage2;
                    if (Globals.CustomAboutMessage2.StartsWith("www."))
                    {
                        CustomButtonTB.Text = Globals.CustomAboutMessage2;
                        CustomButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        CustomMessage2.Text = Globals.CustomAboutMessage2;
                        CustomMessage2.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private void EULABtn_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenDocumentUsingStart("EULA.rtf",Obscure);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LowerLeft_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Mouse handler and static routed handler both lead to the same Zip_Logs.
        /// </summary>
        public void ZipLogs_Click(object sender, MouseButtonEventArgs e)
        {
            Zip_Logs();
        }

        public static void ZipLogs_Click(object sender, RoutedEventArgs e)
        {
            Zip_Logs();
        }

        public static void Zip_Logs()
        {
            string FromFolder = Utils.GetLogFileFolder();
            // With no log folder there is nothing to zip, so the method returns before any prompt
            // is shown.
            if (string.IsNullOrWhiteSpace(FromFolder))
                return;
            try
            {
                
                Results T = Message.Show( "S.About.Zip", Message.ButtonSet.ContinueCancel);
                if (T != Results.Continue)
                    return;

                SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                // With EnableGxP the save dialog starts in the shared public Documents folder,
                // otherwise in the user's own Documents.
                if (Globals.EnableGxP)
                {
                    sfd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
                }
                else
                {
                    sfd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }
                // The default name is the app abbreviation, " logs " and a sortable timestamp, and
                // DefaultExt supplies ".zip".
                sfd.FileName = Globals.ThisAppAbbreviation + " logs " + Utils.FormatSortableDateAndTime(DateTime.Now);
                sfd.DefaultExt = ".zip";
                sfd.Filter = "ZIP files|*.zip";               
                // ShowDialog returns a nullable bool, so both cancel and null end the method here.
                if (sfd.ShowDialog() != true)
                    return;

                string TempFolder = Utils.CreateTemporaryFolder();
                debug_logger.Info("Preparing to ZIP log files using temp folder:\n" + TempFolder);
                
                Utils.CopyAFile(Globals.ThisAppAbbreviation + ".config", FromFolder, TempFolder);
                
                DirectoryInfo di = new DirectoryInfo(FromFolder);
                // The trailing wildcard also picks up files with further suffixes after
                // ".out.xml".
                FileInfo[] rgFiles = di.GetFiles("*.out.xml*");
                foreach (FileInfo fi in rgFiles)
                {
                    Utils.CopyAFile(fi.Name, FromFolder, TempFolder);
                }
                rgFiles = di.GetFiles("*.hw*");
                foreach (FileInfo fi in rgFiles)
                {
                    Utils.CopyAFile(fi.Name, FromFolder, TempFolder);
                }

                // ZipFile.CreateFromDirectory throws if the target exists, so an overwrite
                // confirmed in the dialog must delete the old file first.
                if (File.Exists(sfd.FileName))
                    File.Delete(sfd.FileName);
                
                ZipFile.CreateFromDirectory(TempFolder, sfd.FileName);

                // Reached only on success. An exception skips this cleanup.
                Utils.ClearAndRemoveTemporaryFolder();

                Message.Show("S.About.ZipOK", new object[] { sfd.FileName }, Message.ButtonSet.Close);
                return;           
            }
            catch (Exception ex)
            {
                debug_logger.Error("Exception writing log files to ZIP:\n" + Utils.ExceptionString(ex));
            }
            // Only reached after an exception, because every other path returns earlier.
            Message.Show("S.About.Ex", Message.ButtonSet.Close);
            Process.Start(FromFolder);
        }

        public static void ShowBlocking()
        {
            Utils.ShowBlockingWithObscureHelper(new AboutWindow());
        }

        private void CustomButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Globals.CustomAboutMessage2.Trim());
        }
    }
}
