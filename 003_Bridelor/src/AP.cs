/*
 * Declares dependency properties owned by AP that can be stored on any UIElement: two fill
 * brushes, border and dimming switches, scroll-bar visibility for each axis, and a
 * hide-disabled-content switch. Each property is a private static field with a public static
 * getter and setter that call GetValue and SetValue on the element passed in. The values therefore
 * live on that element, and AP itself keeps no per-element state; being abstract, it is only used
 * through these static members.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary>
    /// This is a static class storing all of the Attached Properties for the base Bridelor
    /// framework.
    /// </summary>
    public abstract class AP : DependencyObject
    {
        /// <summary>
        /// Registered with null metadata, so an element that never had the brush set reads back
        /// null, and callers of GetFillBrush must allow for that.
        /// </summary>
        private static readonly DependencyProperty FillBrushProperty =
            DependencyProperty.Register("FillBrush", typeof(Brush), typeof(AP), null);
        public static Brush GetFillBrush(UIElement element)
        {
            return (Brush) element.GetValue(FillBrushProperty);
        }
        public static void SetFillBrush(UIElement element, Brush value)
        {
            element.SetValue(FillBrushProperty, value);
        }

        /// <summary>
        /// A second brush slot, kept separately from FillBrush, with the same null default when
        /// unset.
        /// </summary>
        private static readonly DependencyProperty FillBrush2Property =
            DependencyProperty.Register("FillBrush2", typeof(Brush), typeof(AP), null);
        public static Brush GetFillBrush2(UIElement element)
        {
            return (Brush) element.GetValue(FillBrush2Property);
        }
        public static void SetFillBrush2(UIElement element, Brush value)
        {
            element.SetValue(FillBrush2Property, value);
        }

        /// <summary>
        /// With no metadata, the default is the bool default, so an unset element reads false and
        /// the (bool) cast in GetNoBorder has a value to unbox.
        /// </summary>
        private static readonly DependencyProperty NoBorderProperty =
            DependencyProperty.Register("NoBorder", typeof(bool), typeof(AP), null);
        public static bool GetNoBorder(UIElement element)
        {
            return (bool) element.GetValue(NoBorderProperty);
        }
        public static void SetNoBorder(UIElement element, bool value)
        {
            element.SetValue(NoBorderProperty, value);
        }

        /// <summary>
        /// Defaults to ScrollBarVisibility.Auto, so an element that was never given a setting reads
        /// back Auto.
        /// </summary>
        private static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
            DependencyProperty.Register("HorizontalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(AP),
                new PropertyMetadata(ScrollBarVisibility.Auto));
        public static ScrollBarVisibility GetHorizontalScrollBarVisibility(UIElement element)
        {
            return (ScrollBarVisibility) element.GetValue(HorizontalScrollBarVisibilityProperty);
        }
        public static void SetHorizontalScrollBarVisibility(UIElement element, ScrollBarVisibility value)
        {
            element.SetValue(HorizontalScrollBarVisibilityProperty, value);
        }

        /// <summary>
        /// Same Auto default as the horizontal setting; the two axes are stored separately and
        /// setting one leaves the other unchanged.
        /// </summary>
        private static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
            DependencyProperty.Register("VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(AP),
                new PropertyMetadata(ScrollBarVisibility.Auto));
        public static ScrollBarVisibility GetVerticalScrollBarVisibility(UIElement element)
        {
            return (ScrollBarVisibility) element.GetValue(VerticalScrollBarVisibilityProperty);
        }
        public static void SetVerticalScrollBarVisibility(UIElement element, ScrollBarVisibility value)
        {
            element.SetValue(VerticalScrollBarVisibilityProperty, value);
        }

        /// <summary>
        /// The false default is given explicitly here and matches what the bool properties
        /// registered without metadata produce on their own.
        /// </summary>
        private static readonly DependencyProperty HideDisabledContentProperty =
            DependencyProperty.Register("HideDisabledContent", typeof(bool), typeof(AP), new PropertyMetadata(false));
        public static bool GetHideDisabledContent(UIElement element)
        {
            return (bool) element.GetValue(HideDisabledContentProperty);
        }
        public static void SetHideDisabledContent(UIElement element, bool value)
        {
            element.SetValue(HideDisabledContentProperty, value);
        }

        /// <summary>
        /// A bool registered without metadata, so an unset element reads false, the same as
        /// NoBorder.
        /// </summary>
        private static readonly DependencyProperty NoDimProperty =
            DependencyProperty.Register("NoDim", typeof(bool), typeof(AP), null);
        public static bool GetNoDim(UIElement element)
        {
            return (bool) element.GetValue(NoDimProperty);
        }
        public static void SetNoDim(UIElement element, bool value)
        {
            element.SetValue(NoDimProperty, value);
        }
    }
}
