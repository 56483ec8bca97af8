/*
 * Shows a modal picker with one expander per template category, each holding a list box of that
 * category's templates, all placed in TheAccordion. ShowBlocking resets the static lists and
 * counter, builds the window and blocks in ShowDialog, then returns whatever SelectedTemplate
 * holds after close. Each expander's Tag is its index in CategoryListBoxes, so LastExpanded always
 * names the list box of the open section. Opening a section clears selections elsewhere, and OK is
 * enabled only while that section's list has a selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// Lets the user pick a template. It is dynamically sized to fit on the screen.
    /// </summary>
    public partial class TemplateWindow : Window
    {
        private const int MaxSectionHeight = 290;

        /// <summary>
        /// Filled by FindResources before any section is built; a failed lookup leaves this and
        /// later fields at default (0 or null).
        /// </summary>
        private double NormalFontSize;
        private Style ExpanderStyle;
        private double XLFontSize;
        private Style ListStyle;
        private DataTemplate ListItemTemplate;

        /// <summary>
        /// Static and reset by ShowBlocking before each window is built; CreateSection appends to
        /// both lists in step, so a list box's index equals its expander's Tag.
        /// </summary>
        private static int ExpanderQty;
        private static List<Expander> CategoryExpanders;
        private static List<ListBox> CategoryListBoxes;

        private static Template SelectedTemplate = null;
        /// <summary>
        /// Not reset by ShowBlocking, so Window_ContentRendered reopens the section last opened in
        /// an earlier showing; it starts at 0, the first section.
        /// </summary>
        private static int LastExpanded;

        /// <summary>
        /// C'tor.
        /// </summary>
        public TemplateWindow()
        {
            InitializeComponent();

            LayoutRoot.DataContext = this;

            // Must precede CreateSection, which copies the style, template and font fields into
            // each new control.
            FindResources();

            foreach (var tc in Templates.TemplateCategories)
            {
                CreateSection(tc);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Utils.CenterRelative(this);

            // Sometimes it does not get sized properly whent created, so resize it here when it is loaded.
            double remain = TheAccordion.ActualHeight;
            foreach (Expander exp in CategoryExpanders)
            {
                remain -= exp.ActualHeight;
            }

            if (remain <= 0)
            {
                // List boxes keep their previous MaxHeight and no section is opened.
                return;         // no Room for the ListBoxes
            }

            foreach (ListBox lb in CategoryListBoxes)
            {
                lb.MaxHeight = remain;
            }

            // Runs after MaxHeight is set; setting IsExpanded true raises Expander_Expanded, which
            // updates LastExpanded, clears other selections and re-evaluates OK.
            foreach (Expander exp in CategoryExpanders)
            {
                exp.IsExpanded = (int)exp.Tag == LastExpanded;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Utils.CenterRelative(this);
            // Keeps the window from shrinking narrower than the widest it has been.
            MinWidth = ActualWidth;
        }
        
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            Expander exp = sender as Expander;
            
            if (exp == null)
            {
                return;
            }
            
            LastExpanded = (int)exp.Tag;
            
            for (int idx = 0; idx < CategoryListBoxes.Count; idx++)
            {
                // Each clear raises SelectionChanged, so only the open section can hold a
                // selection.
                if (idx != LastExpanded)
                {
                    CategoryListBoxes[idx].SelectedIndex = -1;
                }
            }

            EvaluteOKButton();
        }
        
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            EvaluteOKButton();
        }

        private void ListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RememberSelectionAndClose();
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            RememberSelectionAndClose();
        }

        private void RememberSelectionAndClose()
        {
            // Only the open section's list counts; with nothing selected the window stays open.
            var lb = CategoryListBoxes[LastExpanded];
            
            if (lb.SelectedIndex < 0)
            {
                return;
            }
            
            // Null if the selected item is not a Template.
            SelectedTemplate = lb.SelectedItem as Template;
            
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            SelectedTemplate = null;
            
            Close();
        }

        /// <summary>
        /// Fonts and styles come from application resources, the item template from this window's
        /// own; any exception stops the lookups silently.
        /// </summary>
        private void FindResources()
        {
            try
            {
                NormalFontSize = (double)Application.Current.FindResource("S.FontSize");
                XLFontSize = (double)Application.Current.FindResource("S.FontSizeXL");
                ExpanderStyle = Application.Current.FindResource("ModernExpander") as Style;
                ListStyle = Application.Current.FindResource("ModernListBoxLarge") as Style;
                ListItemTemplate = this.FindResource("TemplateTemplate") as DataTemplate;
            }
            catch (Exception) { }
        }

        private void CreateSection(TemplateCategory tc)
        {
            Expander newExpander = new Expander();

            newExpander.Style = ExpanderStyle;
            newExpander.Header = tc.Name;
            newExpander.FontSize = XLFontSize;
            newExpander.HorizontalAlignment = HorizontalAlignment.Stretch;

            var lb = new ListBox();

            lb.Style = ListStyle;
            lb.ItemTemplate = ListItemTemplate;
            lb.FontSize = NormalFontSize;
            lb.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            lb.SelectionChanged += ListBox_SelectionChanged;
            lb.MouseDoubleClick += ListBox_MouseDoubleClick;

            // Added before the counter increments, keeping list index and Tag equal: the first
            // section gets Tag 0.
            CategoryListBoxes.Add(lb);

            newExpander.Content = lb;
            newExpander.Tag = ExpanderQty++;
            newExpander.Expanded += Expander_Expanded;

            CategoryExpanders.Add(newExpander);

            TheAccordion.Items.Add(newExpander);

            // Items are bound last, after the expander is in the accordion.
            lb.ItemsSource = tc.Templates;
        }

        private void EvaluteOKButton()
        {
            var lb = CategoryListBoxes[LastExpanded];

            OKBtn.IsEnabled = lb.SelectedIndex >= 0;
        }

        /// <summary>
        /// Shows the window modally and returns the chosen template, or null if cancelled.
        /// </summary>
        /// <returns></returns>
        public static Template ShowBlocking()
        {
            // Must run before the constructor, whose CreateSection calls append to these lists and
            // use ExpanderQty as tags.
            ExpanderQty = 0;
            CategoryListBoxes = new List<ListBox>();
            CategoryExpanders = new List<Expander>();
            SelectedTemplate = null;

            TemplateWindow w = new TemplateWindow();
            w.Owner = Globals.MainWindow;
            // Blocks until RememberSelectionAndClose or CancelBtn_Click closes the window.
            w.ShowDialog();

            return SelectedTemplate;
        }
    }
}
