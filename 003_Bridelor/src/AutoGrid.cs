using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A Grid that lays its children in rows: a child added without a row of its own goes to the
    /// row of its place among the children, and rows and columns (sized to content) are added as
    /// the children need them.
    /// </summary>
    public class AutoGrid : Grid
    {
        /// <summary>
        /// The least number of rows; more are added when a child asks for a later row.
        /// </summary>
        public int Rows
        {
            get { return RowDefinitions.Count; }
            set { AddDefinitions(value, 0); }
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);

            UIElement added = visualAdded as UIElement;
            if (added == null) return;

            // A row set by the caller is kept; otherwise the child takes the next row.
            if (added.ReadLocalValue(RowProperty) == DependencyProperty.UnsetValue)
                SetRow(added, Children.IndexOf(added));
            AddDefinitions(GetRow(added) + 1, GetColumn(added) + 1);
        }

        private void AddDefinitions(int RowCount, int ColCount)
        {
            while (RowDefinitions.Count < RowCount)
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // One column needs no definition; a second one makes every column fit its content.
            while (ColCount > 1 && ColumnDefinitions.Count < ColCount)
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
    }
}
