/*
 * A general modal viewer that places any FrameworkElement in a scrolling area under a given title,
 * with a single Close button. ShowBlocking creates the window and waits until it closes, ignoring
 * the dialog result.
 */
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class ScrollingContentWindow : DraggableWindow
    {
        //--------------------------------------------------------------------------------------------
        public ScrollingContentWindow(string title, FrameworkElement fe)
        {
            InitializeComponent();

            Title = title;
            // A WPF element can have only one logical parent, so fe must not already sit in
            // another tree.
            Viewer.Content = fe;
        }

        //--------------------------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this);
        }

        //--------------------------------------------------------------------------------------------
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            // The same centring runs again after the first render, once the content has been laid
            // out.
            Utils.CenterRelative(this);
        }

        //--------------------------------------------------------------------------------------------
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //--------------------------------------------------------------------------------
        public static void ShowBlocking(string title, FrameworkElement fe)
        {
            var window = new ScrollingContentWindow(title, fe);
            Utils.ShowBlockingHelper(window);
        }

        private static ILog logger = LogManager.GetLogger("Debug");
    }
}
