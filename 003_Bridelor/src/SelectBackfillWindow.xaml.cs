/*
 * A modal chooser among the backfill groups of the current protocol that returns the chosen
 * group's ID or -1. ShowBlocking adds one button per ID, labelled from
 * Globals.CurrentProtocol.BackfillGroups and tagged with that ID, plus a Cancel button tagged -1.
 * Every button shares Button_Click, which stores the button's tag in ReturnBackfillID and closes
 * the window with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class SelectBackfillWindow : Window
    {
        const double ButtonHeight = 40;
        const double ButtonMargin = 4;

        /// <summary>
        /// -1 means no choice, and the value stays -1 when the window is closed without pressing a
        /// button.
        /// </summary>
        int ReturnBackfillID = -1;

        //--------------------------------------------------------------------------------------------
        public static int ShowBlocking(List<int> BackfillIDList)
        {
            // An empty list returns -1 without showing anything.
            if (BackfillIDList.Count < 1)
                return -1;

            // By this time we've already constructed and stored any Backfill Groups in the protocol; 
            //  so it now available in Globals.CurrentProtocol.BackfillGroups[].
            var window = new SelectBackfillWindow();
            foreach (int ID in BackfillIDList)
            {
                // Each ID must name an existing group, because it is looked up directly.
                BackfillGroup group = Globals.CurrentProtocol.BackfillGroups[ID];
                window.ThePanel.Children.Add(window.CreateButton(ID, group.Label));
            }

            // The cancel button carries tag -1, so choosing it yields -1 whatever dialog result
            // the window ends with.
            var cancelBtn = window.CreateButton(-1, UILocalization.GetString("S.Cancel"), true);
            cancelBtn.Margin = new Thickness(ButtonMargin, 20, ButtonMargin, ButtonMargin);
            cancelBtn.HorizontalAlignment = HorizontalAlignment.Center;
            cancelBtn.MinWidth = 100;
            window.ThePanel.Children.Add(cancelBtn);

            var ret = Utils.ShowBlockingHelper(window);
            // A false or null result, such as from the window's close box, returns -1.
            if (ret != true)            
                return -1;            

            return window.ReturnBackfillID;
        }

        //--------------------------------------------------------------------------------------------
        private Button CreateButton(int ID, string Label, bool IsCancel = false)
        {
            var newBtn = new Button();
            newBtn.SetResourceReference(StyleProperty, "ModernButton");
            newBtn.Height = ButtonHeight;
            newBtn.Background = IsCancel ? Globals.AccentBrushPale : Globals.AccentBrushLight;
            // The tag holds the group ID, which Button_Click reads back with an int cast.
            newBtn.Tag = ID;
            newBtn.Margin = new Thickness(ButtonMargin);

            var textBlock = Message.CreateTextBlockFromString(Label, false, false, true);
            textBlock.Margin = new Thickness(8, 0, 8, 0);  // LR
            newBtn.Content = textBlock;

            newBtn.Click += Button_Click;

            if (IsCancel)
                newBtn.IsCancel = true;

            return newBtn;
        }

        //--------------------------------------------------------------------------------------------
        public SelectBackfillWindow()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
        }

        //--------------------------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, ButtonHeight);
        }

        //--------------------------------------------------------------------------------------------
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            Utils.CenterRelative(this, ButtonHeight);
        }

        //--------------------------------------------------------------------------------------------
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            ReturnBackfillID = (int)button.Tag;
            DialogResult = true;
            Close();
        }
    }
}
