/*
 * When an Expander item opens, every other Expander in Items is collapsed, so at most one stays
 * open. Handlers are attached once the template is applied, and items that are not Expanders are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public class Accordion: ItemsControl
    {
        public Accordion()
        {
            this.Focusable = false;
        }
        
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Only items present at this point get the handler, so Expanders added to Items later
            // are not wired.
            foreach (var item in this.Items)
            {
                Expander e = item as Expander;
                if (e != null)
                {
                    e.Expanded += new RoutedEventHandler(expander_Expanded);
                }
            }
        }

        private void expander_Expanded(object sender, RoutedEventArgs e)
        {
            //collapse other expanders
            foreach (var item in this.Items)
            {
                Expander currentExpander = item as Expander;
                // Comparing with sender keeps the Expander that just opened expanded.
                if (currentExpander != null && currentExpander != sender)
                {
                    currentExpander.IsExpanded = false;
                }
            }
        }

    }
}
