/*
 * Displays one Split, with the split itself as DataContext for the XAML bindings. IsCurrent
 * enlarges its fonts, the tooltip is built from the split's fluid plus MoreToolTip, and the
 * load-volume button hands the split to the MainEx panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for SplitVisual.xaml
    /// </summary>
    public partial class SplitVisual : UserControl
    {
        private bool _IsCurrent;

        public Split Split { get; set; }
        public string MoreToolTip { get; set; }
        public string GetFluidMessage { get; set; }
        public bool IsCurrent
        {
            get { return _IsCurrent; }
            set
            {
                _IsCurrent = value;
                // When current, the control uses S.FontSizeLarge and the secondary text
                // S.FontSize; otherwise they use S.FontSize and S.FontSizeSmall.
                SetValue(FontSizeProperty, Globals.ThisApp.FindResource(value ? "S.FontSizeLarge" : "S.FontSize"));
                SecondaryTB.FontSize = (double)Globals.ThisApp.FindResource(value ? "S.FontSize" : "S.FontSizeSmall");
            }
        }

        public SplitVisual(Split split)
        {
            InitializeComponent();

            Split = split;
            DataContext = split;

            // A single-head cassette needs no head number, so it is hidden.
            if (split.Cassette.Heads == 1)
            {
                Number.Visibility = Visibility.Hidden;
            }
        }
        private void LayoutRoot_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Utils.SetFluidToolTip(e, Split.Fluid, null, false, false, MoreToolTip);
        }

        private void LoadVolumeBtn_Click(object sender, RoutedEventArgs e)
        {           
            // The button is passed along with the split.
            Globals.RunEx.MainEx.OpenLoadVolumeRelative(Split, LoadVolumeBtn);
        }
    }
}
