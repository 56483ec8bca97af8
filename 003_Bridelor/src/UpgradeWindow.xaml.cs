/*
 * A WPF dialog that calls Utils.CenterRelative on itself when loaded and again after rendering,
 * and closes with a true result when OK is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor {
    public partial class UpgradeWindow : Window {

        public UpgradeWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(Object sender, RoutedEventArgs e) {
            Utils.CenterRelative(this);
        }

        /// <summary>
        /// Repeats the centering once the content has been rendered.
        /// </summary>
        private void Window_ContentRendered(Object sender, EventArgs e) {
            Utils.CenterRelative(this);
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        public static void CheckUpgrade() {
        }
    }
}
