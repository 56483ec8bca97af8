using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A label and a value on one line; the value goes after the label, or before it with
    /// ValueOnLeft. Other elements can be added to LayoutRoot, a two-column grid.
    /// </summary>
    public partial class LabeledValue : UserControl
    {
        public LabeledValue()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The string key of the label; setting it sets LabelText.
        /// </summary>
        public string LabelKey
        {
            set { LabelText = UILocalization.GetString(value); }
        }

        public string LabelText
        {
            get { return LabelTB.Text; }
            set { LabelTB.Text = value; }
        }

        public string Value
        {
            get { return ValueTB.Text; }
            set { ValueTB.Text = value; }
        }

        public bool BoldLabel
        {
            set { LabelTB.FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
        }

        public bool LargeLabel
        {
            set
            {
                if (value) LabelTB.SetResourceReference(TextBlock.FontSizeProperty, "S.FontSizeLarge");
                else LabelTB.ClearValue(TextBlock.FontSizeProperty);
            }
        }

        public HorizontalAlignment ValueAlignment
        {
            set { ValueTB.HorizontalAlignment = value; }
        }

        public bool ValueOnLeft
        {
            set
            {
                Grid.SetColumn(ValueTB, value ? 0 : 1);
                Grid.SetColumn(LabelTB, value ? 1 : 0);
                ValueTB.Margin = value ? new Thickness(0, 0, 8, 0) : new Thickness(8, 0, 0, 0);
            }
        }
    }
}
