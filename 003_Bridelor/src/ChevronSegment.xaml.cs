/*
 * Draws a chevron-shaped segment with a text label. Its fill, font size and text colour switch
 * between a normal and a highlighted look, and its label margins widen on any side that has no
 * chevron. Changes to Highlighted run through HighlightedChanged to Colorize. Changes to Text,
 * NoLeftChevron or NoRightChevron run through LayoutChanged to AdjustMargins. The brushes and font
 * sizes are static fields, so all instances share them, and each new instance reloads them from
 * Globals and the application resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;


namespace Bridelor
{
    /// <summary>
    /// Interaction logic for ChevronSegment.xaml
    /// </summary>
    public partial class ChevronSegment : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(ChevronSegment), new PropertyMetadata(LayoutChanged),null);

        /// <summary>
        /// Label margin in pixels on a side that ends in a chevron; WideTextMargin is used instead
        /// on a side whose chevron is turned off.
        /// </summary>
        private const int NormalTextMargin = 8;
        private const int WideTextMargin = 20;


        public static readonly DependencyProperty NoLeftChevronProperty = DependencyProperty.Register(
           "NoLeftChevron", typeof(bool), typeof(ChevronSegment), new PropertyMetadata(LayoutChanged), null);

        public static readonly DependencyProperty NoRightChevronProperty = DependencyProperty.Register(
           "NoRightChevron", typeof(bool), typeof(ChevronSegment), new PropertyMetadata(LayoutChanged), null);

        public static readonly DependencyProperty HighlightedProperty = DependencyProperty.Register(
           "Highlighted", typeof(bool), typeof(ChevronSegment), new PropertyMetadata(HighlightedChanged), null);



        /// <summary>
        /// Shared by every instance: BackgroundBrush is set only while it is still null, while the
        /// other static fields below are overwritten on each constructor call.
        /// </summary>
        static Brush BackgroundBrush;
        static Brush HighlightedBrush;

        static double TextBackgroundSize;
        static double TextHighlightedSize;

        static Brush TextBackgroundBrush;
        static Brush TextHighlightedBrush;



        public ChevronSegment()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;


            // Color Setup
            if (BackgroundBrush==null)
                BackgroundBrush = Globals.WindowDarkerBackgroundBrush;

            HighlightedBrush = Globals.AccentBrushMedium;

            // Text Size Setup
            TextBackgroundSize = (double)Globals.ThisApp.FindResource("S.FontSize");
            TextHighlightedSize = (double)Globals.ThisApp.FindResource("S.FontSizeLarge");

            TextBackgroundBrush = Globals.TextNormalBrush;
            TextHighlightedBrush = Brushes.White;

            // Property callbacks run only when a value changes, so these calls apply the starting
            // look and margins; they must come after InitializeComponent, which creates Label and
            // the paths.
            Colorize();
            AdjustMargins();

            LayoutRoot.DataContext = this;

        }


        void Colorize()
        {
            Brush ShapeBrush;

            if (Highlighted)
                ShapeBrush = HighlightedBrush; 
            else
                ShapeBrush = BackgroundBrush;

            // The two chevron paths and the middle shape take one brush so the segment fills as a
            // single shape.
            LeftChevronPath.Fill = RightChevronPath.Fill = MainBackground.Fill = ShapeBrush;

            if(Highlighted)
            {
                Label.FontSize = TextHighlightedSize;
                Label.Foreground = TextHighlightedBrush;
            }
            else
            {
                Label.FontSize = TextBackgroundSize;
                Label.Foreground = TextBackgroundBrush;
            }
        }


        /// <summary>
        /// For example, NoLeftChevron true and NoRightChevron false give margins of 20 on the left,
        /// 8 on the right and 0 at top and bottom.
        /// </summary>
        void AdjustMargins() => Label.Margin = new Thickness(NoLeftChevron ? WideTextMargin : NormalTextMargin, 0, NoRightChevron ? WideTextMargin : NormalTextMargin, 0);


        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        static void LayoutChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChevronSegment C = (ChevronSegment)o;
            if (C == null)
                return;

            C.AdjustMargins();
        }

        public bool NoLeftChevron
        {
            get { return (bool)GetValue(NoLeftChevronProperty); }
            set { SetValue(NoLeftChevronProperty, value); }
        }


        public bool NoRightChevron
        {
            get { return (bool)GetValue(NoRightChevronProperty); }
            set { SetValue(NoRightChevronProperty, value); }
        }


        public bool Highlighted
        {
            get { return (bool)GetValue(HighlightedProperty); }
            set { SetValue(HighlightedProperty, value); }
        }


        static void HighlightedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChevronSegment C = (ChevronSegment)o;
            if (C == null)
                return;

            C.Colorize();
        }
    }
}
