/*
 * Shows an integer in the NumberTB text block, copying Number into it through NumberChanged
 * whenever the value changes, and can optionally size the control as a square.
 */
using System.Windows;
using System.Windows.Controls;


namespace Bridelor
{
    /// <summary>
    /// Interaction logic for CircledNumber.xaml
    /// </summary>
    public partial class CircledNumber : UserControl
    {
        public static readonly DependencyProperty NumberProperty = DependencyProperty.Register(
            "Number", typeof(int), typeof(CircledNumber), new PropertyMetadata(NumberChanged), null);



        public int Number
        {
            get { return (int)GetValue(NumberProperty); }
            set { SetValue(NumberProperty, value); }
        }


        static void NumberChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CircledNumber C = (CircledNumber)o;
            if (C == null)
                return;

            C.NumberTB.Text = C.Number.ToString();
        }

        public CircledNumber()
        {
            InitializeComponent();
        }


        public CircledNumber(int Number, int Size=0)
        {
            InitializeComponent();

            // A Number of 0 equals the default, so no callback runs and NumberTB keeps the text it
            // was given in markup.
            this.Number = Number;

            // A Size of 0 or below leaves sizing to layout; a Size of 30 makes the control 30 by
            // 30.
            if (Size > 0)
                Width = Height = Size;
           
        }

    }
}
