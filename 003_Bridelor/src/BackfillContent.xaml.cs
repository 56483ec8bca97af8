using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// The protocol's backfill in brief: the total backfill volume of each class and the backfill
    /// order. Its DataContext is the protocol.
    /// </summary>
    public partial class BackfillContent : UserControl
    {
        public BackfillContent()
        {
            InitializeComponent();
        }
    }
}
