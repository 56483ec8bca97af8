using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// The wizard's last choices: backfilling the new wells with a fluid class, and randomizing
    /// them.
    /// </summary>
    public partial class WizardBackfillRandomize : UserControl
    {
        public WizardBackfillRandomize()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The wizard's fluids; their classes are offered for backfill (counted cells excepted,
        /// and every class allowed for backfill when none of theirs is).
        /// </summary>
        public List<Fluid> Fluids
        {
            set
            {
                List<FluidClass> classes = value.Select(f => FluidClass.GetClass(f.ClassID))
                    .Where(fc => fc != null && !fc.IsCountedCells).Distinct().ToList();
                if (classes.Count == 0) classes = FluidClass.GetAllClassesForBackfill();
                BackfillClassCB.ItemsSource = classes;
                BackfillClassCB.SelectedIndex = 0;
            }
        }
    }
}
