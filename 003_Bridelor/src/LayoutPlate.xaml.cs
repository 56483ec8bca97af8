using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bridelor
{
    /// <summary quality = "Final">
    /// Derived from VisualPlateRoot, this flavor shows the plate layout with row and column labels
    /// </summary>
    public partial class LayoutPlate : VisualPlateRoot
    {
        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(LayoutPlate), new PropertyMetadata(VisualPlateRoot.NormalBG));

        public Brush BackgroundBrush
        {
            get { return (Brush)GetValue(BackgroundBrushProperty); }
            set { SetValue(BackgroundBrushProperty, value); }
        }

        private void Row_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Grid clickedItem = sender as Grid;
            if (clickedItem == null)
                return;

            int row = (int)clickedItem.GetValue(Grid.RowProperty);   // 1-based row for clickable grid

            e.Handled = true;
        }

        private void Column_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Grid clickedItem = sender as Grid;
            if (clickedItem == null)
                return;

            int column = (int)clickedItem.GetValue(Grid.ColumnProperty);   // 1-based column for clickable grid

            e.Handled = true;
        }

        public LayoutPlate(WellPlate plate)
        {
            Utils.WriteToConsole("LayoutPlate");
            InitializeComponent();

            PlateGrid = PlateGridLP;
            PlateGrid.DataContext = this;

            // Plate template
            PlateType = plate;

#if true
            FrameworkElement LabelledColumn = null;

            for (int col = 0; col < PlateType.Cols; col++)
            {
                // Column labels 
                Grid GridColLabel = new Grid();
                GridColLabel.Background = Brushes.Transparent;   // left so we can capture mouse events
                GridColLabel.MouseDown += new MouseButtonEventHandler(Column_MouseDown);
                Viewbox vbColLabel = new Viewbox();
                TextBlock txtColLabel = new TextBlock();

                vbColLabel.VerticalAlignment = VerticalAlignment.Bottom;
                vbColLabel.HorizontalAlignment = HorizontalAlignment.Center;

                txtColLabel.Text = (col + 1).ToString();
                txtColLabel.VerticalAlignment = VerticalAlignment.Bottom;
                txtColLabel.HorizontalAlignment = HorizontalAlignment.Center;
                txtColLabel.Margin = new Thickness(6, 4, 6, 4);

                vbColLabel.Child = txtColLabel;

                GridColLabel.Children.Add(vbColLabel);
                GridColLabel.SetValue(Grid.ColumnProperty, col + 1);
                PlateGrid.Children.Add(GridColLabel);
                if (col == 0)
                {
                    LabelledColumn = GridColLabel;   // use this to set up height binding for row labels
                }
            }

            // Set up height binding here so it doesn't get into XML version

            Binding hghtBind = new Binding("ActualHeight");
            hghtBind.Source = LabelledColumn;

            for (int row = 0; row < PlateType.Rows; row++)
            {
                // Row labels 
                Grid GridRowLabel = new Grid();
                GridRowLabel.Background = Brushes.Transparent;   // left so we can capture mouse events
                GridRowLabel.MouseDown += new MouseButtonEventHandler(Row_MouseDown);

                GridRowLabel.SetBinding(Grid.MaxHeightProperty, hghtBind);

                Viewbox vbrowLabel = new Viewbox();
                TextBlock txtRowLabel = new TextBlock();

                vbrowLabel.VerticalAlignment = VerticalAlignment.Center;
                vbrowLabel.HorizontalAlignment = HorizontalAlignment.Right;

                txtRowLabel.Text = Utils.RowLetters(row);
                txtRowLabel.VerticalAlignment = VerticalAlignment.Center;
                txtRowLabel.HorizontalAlignment = HorizontalAlignment.Right;
                txtRowLabel.Margin = new Thickness(6, 4, 6, 4);

                vbrowLabel.Child = txtRowLabel;

                GridRowLabel.Children.Add(vbrowLabel);
                GridRowLabel.SetValue(Grid.ColumnProperty, 0);
                GridRowLabel.SetValue(Grid.RowProperty, row + 1);
                PlateGrid.Children.Add(GridRowLabel);
            }
#endif
            Wells = new Rectangle[PlateType.Rows, PlateType.Cols];

            for (int row = 0; row < PlateType.Rows; row++)
                for (int col = 0; col < PlateType.Cols; col++)
                {
                    Rectangle rect = Wells[row, col] = new Rectangle();
                    rect.Fill = Brushes.WhiteSmoke;
                    rect.SetValue(Grid.RowProperty, row + 1);
                    rect.SetValue(Grid.ColumnProperty, col + 1);
                    PlateGrid.Children.Add(rect);
                }

            Resize();

        }

        public void SizeToThis(double width, double height)
        {
            Utils.WriteToConsole("LayoutPlate: SizeToThis(" + width.ToString() + ", " + height.ToString());
            PlateSpaceWidth = width;
            PlateSpaceHeight = height;
            Resize();
        }

        public string InfoString()
        {
            string S = this.PlateType.FullName + "  " + Utils.RC(PlateType.Rows, PlateType.Cols) + "\n";
            return S;
        }
    }
}
