// Stand-in for gong-wpf-dragdrop's attached properties DragDrop.IsDragSource, IsDropTarget and
// DropHandler (not served here). Own code: an item dragged from an ItemsControl is carried with a
// plain WPF drag (System.Windows.DragDrop.DoDragDrop); over and on the target the handler's
// DragOver and Drop are called with an IDropInfo holding the dragged item and the item under the mouse.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
                new UIPropertyMetadata(false, IsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
                new UIPropertyMetadata(false, IsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        public static IDropTarget? GetDropHandler(UIElement target) => (IDropTarget?)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget? value) => target.SetValue(DropHandlerProperty, value);

        // Where the left button went down on the drag source, and the item it went down on.
        private static Point dragStart;
        private static object? dragItem;
        private static InsertAdorner? adorner;

        private static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;
            element.PreviewMouseLeftButtonDown -= Source_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= Source_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += Source_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += Source_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;
            element.AllowDrop = (bool)e.NewValue;
            element.DragOver -= Target_DragOver;
            element.DragLeave -= Target_DragLeave;
            element.Drop -= Target_Drop;
            if ((bool)e.NewValue)
            {
                element.DragOver += Target_DragOver;
                element.DragLeave += Target_DragLeave;
                element.Drop += Target_Drop;
            }
        }

        private static void Source_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            dragStart = e.GetPosition(element);
            // Only the single item under the mouse is taken. Real gong-wpf-dragdrop drags all the
            // selected items of a multi-select list together as a collection.
            dragItem = ItemUnder(sender as ItemsControl, e.OriginalSource as DependencyObject, out _);
        }

        private static void Source_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (dragItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            var element = (UIElement)sender;
            Vector moved = e.GetPosition(element) - dragStart;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            var data = new DataObject(DataFormat, dragItem);
            dragItem = null;
            System.Windows.DragDrop.DoDragDrop(element, data, DragDropEffects.Move | DragDropEffects.Copy);
        }

        private static void Target_DragOver(object sender, DragEventArgs e)
        {
            var info = Offer(sender, e, out UIElement? container);
            e.Effects = info?.Effects ?? DragDropEffects.None;
            // Unlike the library, where DropTargetAdorner holds an adorner Type
            // (DropTargetAdorners.Insert and Highlight are Type values), here it is an enum, and
            // only Insert draws anything. The line is drawn on the item under the mouse, so it
            // always marks "before" that item. The real insertion adorner chooses before or after
            // from where the mouse sits within the item.
            ShowAdorner(info?.DropTargetAdorner == DropTargetAdorners.Insert ? container : null);
            e.Handled = true;
        }

        private static void Target_DragLeave(object sender, DragEventArgs e)
        {
            ShowAdorner(null);
        }

        private static void Target_Drop(object sender, DragEventArgs e)
        {
            ShowAdorner(null);
            var info = Offer(sender, e, out _);
            if (info != null && info.Effects != DragDropEffects.None)
            {
                GetDropHandler((UIElement)sender)!.Drop(info);
                e.Effects = info.Effects;
            }
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Ask the target's handler whether it takes this drop; null when there is no handler or
        /// nothing of ours is dragged.
        /// </summary>
        private static IDropInfo? Offer(object sender, DragEventArgs e, out UIElement? container)
        {
            container = null;
            var handler = GetDropHandler((UIElement)sender);
            // With no DropHandler set, this stub refuses every drop, because Offer returns null
            // and the effect becomes None. Real gong-wpf-dragdrop falls back to its default drop
            // handler, which moves or copies between bound item collections.
            if (handler == null || !e.Data.GetDataPresent(DataFormat))
                return null;
            var target = ItemUnder(sender as ItemsControl, e.OriginalSource as DependencyObject, out container);
            var info = new DropInfo(e.Data.GetData(DataFormat), target);
            handler.DragOver(info);
            return info;
        }

        /// <summary>
        /// The item of the ItemsControl whose container holds the given element, or null.
        /// </summary>
        private static object? ItemUnder(ItemsControl? itemsControl, DependencyObject? element, out UIElement? container)
        {
            container = null;
            if (itemsControl == null || element == null)
                return null;
            if (element is not Visual)      // e.g. a Run inside a TextBlock
                element = (element as FrameworkContentElement)?.Parent;
            if (element == null)
                return null;
            container = ItemsControl.ContainerFromElement(itemsControl, element) as UIElement;
            if (container == null)
                return null;
            return itemsControl.ItemContainerGenerator.ItemFromContainer(container);
        }

        private static void ShowAdorner(UIElement? container)
        {
            if (adorner != null && adorner.AdornedElement == container)
                return;
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(adorner.AdornedElement)?.Remove(adorner);
                adorner = null;
            }
            if (container == null)
                return;
            var layer = AdornerLayer.GetAdornerLayer(container);
            if (layer == null)
                return;
            adorner = new InsertAdorner(container);
            layer.Add(adorner);
        }

        /// <summary>
        /// A line along the top edge of the item the dragged item would be put before.
        /// </summary>
        private class InsertAdorner : Adorner
        {
            private static readonly Pen LinePen = new Pen(Brushes.Gray, 2);

            public InsertAdorner(UIElement adornedElement) : base(adornedElement)
            {
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawLine(LinePen, new Point(0, 0), new Point(AdornedElement.RenderSize.Width, 0));
            }
        }
    }
}
