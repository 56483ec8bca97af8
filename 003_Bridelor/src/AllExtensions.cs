/*
 * Extension helpers for WPF elements: climbing the visual or logical tree to the nearest ancestor
 * of a given type or Name, blocking until the dispatcher reaches render priority, and raising a
 * routed event with the element as its source.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bridelor
{
    public static class AllExtensions
    {
        public static T TryFindParent<T>(this DependencyObject source) where T : DependencyObject
        {

            // Anything that is not a Visual gives null, and so does reaching the root, because the
            // null parent is then cast to T.
            if ((source == null) || (!(source is Visual))) return null ;
            DependencyObject parent = VisualTreeHelper.GetParent(source);

            if (!(parent is T) && !(parent is null))
                return parent.TryFindParent<T>();
            return (T)parent;
        }


        public static T TryFindLogicalParent<T>(this DependencyObject source) where T : DependencyObject
        {
            if (source == null) return null;
            DependencyObject parent = source;

            // The search starts from the parent, so the source itself is never returned even when
            // it is a T.
            while (!(parent is null))
            {
                parent = LogicalTreeHelper.GetParent(parent);
                if (parent is T) return (T)parent;
            }

            return null;
        }

        public static FrameworkElement FindParentByName(this FrameworkElement element, string name)
        {
            if (element is null || element == null) return null;
            FrameworkElement parent = VisualTreeHelper.GetParent(element) as FrameworkElement;
            if (parent != null)
            {
                // The Name match is exact, and a parent that is not a FrameworkElement ends the
                // search with null.
                if (parent.Name == name)
                {
                    return parent;
                }
                else
                {
                    return FindParentByName(parent, name);
                }
            }
            else return null;
        }


        private static Action EmptyDelegate = delegate () { };

        public static void WaitForRender(this UIElement uie)
        {
            // Invoke blocks until the dispatcher runs the empty delegate at Render priority, which
            // comes after any work queued at a higher priority.
            uie.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        public static void RaiseRoutedEvent(this UIElement uie, RoutedEvent Event)
        {
            RoutedEventArgs args = new RoutedEventArgs(Event, uie);
            uie.RaiseEvent(args);
        }

    }
}
