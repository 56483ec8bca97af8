/*
 * Picks one data template for the closed combo box's selection box and another for entries in its
 * drop-down list. It decides by whether the container sits inside a ComboBoxItem.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public class ComboBoxTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            // With no item or no element to search resources from, the default template is used.
            if (item == null || element == null) return null;

            ComboBoxItem parent = container.TryFindParent<ComboBoxItem>();

            // No ComboBoxItem ancestor means the item is shown in the selection box. FindResource
            // throws if the key is missing.
            if (parent == null)
            {
                return element.FindResource("SelectedItemTemplate") as DataTemplate;
            }
            else
            {
                return element.FindResource("ListItemTemplate") as DataTemplate;
            }
        }
    }
}
