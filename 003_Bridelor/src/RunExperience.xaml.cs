/*
 * WPF user control code-behind whose constructor only builds the markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Bridelor
{
    public partial class RunExperience : UserControl
    {
        public RunExperience() : base()
        {
            // Loads the XAML-declared elements; without it the control renders empty.
            InitializeComponent();
        }
    }
}
