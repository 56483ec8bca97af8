/*
 * Hosts the busy animation and exposes its fill as the FillBrush dependency property, defaulting
 * to a fixed RGB brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for BusyAnimation.xaml
    /// </summary>
    public partial class BusyAnimation : UserControl
    {
        /// <summary>
        /// This single instance is the default value for every BusyAnimation that does not set
        /// FillBrush.
        /// </summary>
        static SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x94, 0xEE));
        public static readonly DependencyProperty FillBrushProperty = DependencyProperty.Register("FillBrush", typeof(Brush), typeof(BusyAnimation),
            new PropertyMetadata(DefaultBrush));
        public Brush FillBrush
        {
            get { return (Brush)GetValue(FillBrushProperty); }
            set { SetValue(FillBrushProperty, value); }
        }
        
        public BusyAnimation()
        {
            InitializeComponent();
            // Bindings inside TheDoughnut then resolve against this control, including FillBrush.
            TheDoughnut.DataContext = this;
        }
    }

}
