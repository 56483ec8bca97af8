/*
 * Modal dialog that picks a randomized source plate and a destination for copying its
 * randomization: another plate with the same rows and columns, all such plates, or the clipboard.
 * Each combo box is backed by a pair of parallel lists, display names and plate indexes.
 * RebuildPlateLists refills these lists, and CurrentSrcIdx and CurrentDestIdx read the selection
 * back through them. A source change rebuilds the destination list, and a destination change may
 * move the source to a plate of matching shape. ShowBlocking builds the source list first because
 * destination filtering reads the chosen source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    public partial class CopyRandomWindow : Window
    {
        /// <summary>
        /// Internal sentinel indexes for the two non-plate destination entries; they lie outside
        /// any plate list range, so FindPlate returns null for them.
        /// </summary>
        private const int ALL_PLATES = int.MaxValue;
        private const int CLIPBOARD = int.MaxValue - 1;

        /// <summary>
        /// Values ShowBlocking hands back in place of the internal sentinels.
        /// </summary>
        public const int COPYTO_ALLPLATES = -1;
        public const int COPYTO_CLIPBOARD = -2;

        public bool ShowSrcWarning { get { return (bool)GetValue(ShowSrcWarningProperty); } set { SetValue(ShowSrcWarningProperty, value); } }
        public bool ShowDestWarning { get { return (bool)GetValue(ShowDestWarningProperty); } set { SetValue(ShowDestWarningProperty, value); } }

        public CopyRandomWindow()
        {
            InitializeComponent();

            LayoutRoot.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 40.0);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Utils.CenterRelative(this, 40.0);
        }

        private void SrcPlate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RebuildPlateLists();
        }

        private void DestPlate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EvaluateSrcSelection();
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CheckWarningsAndOK()
        {
            ShowSrcWarning = SrcPlateCB.SelectedIndex < 0;
            ShowDestWarning = DestPlateCB.SelectedIndex < 0;

            OKBtn.IsEnabled = (SrcPlateCB.SelectedIndex >= 0 && DestPlateCB.SelectedIndex >= 0 && !ShowSrcWarning && !ShowDestWarning);
        }

        /// <summary>
        /// Refills one combo box and its parallel lists; the default rebuilds the destination list.
        /// Source entries are the randomized plates. Destination entries are the other plates with
        /// the source's row and column counts, plus the All Plates and Clipboard entries. With no
        /// source chosen, every plate is listed as a destination.
        /// </summary>
        private void RebuildPlateLists(bool IsSrcList = false)
        {
            bool IsDestList = !IsSrcList;
            ComboBox ComboBox = IsDestList ? DestPlateCB : SrcPlateCB;
            List<string> Names = IsDestList ? DestNames : SrcNames;
            List<int> Indexes = IsDestList ? DestIndexes : SrcIndexes;
            Plate SrcPlate = FindPlate(CurrentSrcIdx);

            // Remember the selected plate index rather than the combo position, so the selection
            // survives a rebuild that shifts positions.
            int OldSelIdx = ComboBox.SelectedIndex < 0 ? -1 : Indexes[ComboBox.SelectedIndex];

            Names.Clear();
            Indexes.Clear();

            if (IsDestList)
            {
                Names.Add(UILocalization.GetString("S.CopyRand.AllPlates"));
                Indexes.Add(ALL_PLATES);
            }

            foreach (Plate p in Globals.CurrentPlates)
            {
                if (IsSrcList && !p.IsRandomized)
                    continue;
                if (!IsSrcList && SrcPlate != null && (p.Idx == SrcPlate.Idx || p.Rows != SrcPlate.Rows || p.Cols != SrcPlate.Cols))
                    continue;

                Names.Add(p.LabelAndType);
                Indexes.Add(p.Idx);
            }

            // For example, an 8x12 source with matching plates A and B gives All, A, B, Clipboard;
            // one match gives A, Clipboard; none gives only Clipboard.
            if (IsDestList && Names.Count == 1)     // No matching plates, so "Copy to All" is pointless
            {
                Names.Clear();
                Indexes.Clear();
            }
            else if (IsDestList && Names.Count == 2)     // Only one plate, so just list it
            {
                Names.RemoveAt(0);
                Indexes.RemoveAt(0);
            }

            // Clipboard is always appended, so the destination list is never empty and the
            // fallback to position 0 below is valid.
            if (IsDestList)
            {
                Names.Add(UILocalization.GetString("S.CopyRand.Clipboard"));
                Indexes.Add(CLIPBOARD);
            }

            ComboBox.Items.Clear();
            foreach (string s in Names)
                ComboBox.Items.Add(s);

            int NewSelIdx = -1;

            // Restore order: the previously selected plate, then the currently displayed plate,
            // then the first entry for destinations; a source may stay unselected, which shows its
            // warning.
            NewSelIdx = FindOffset(Indexes, OldSelIdx);
            if (NewSelIdx < 0)
                NewSelIdx = FindOffset(Indexes, VisualMultiPlate.CurrentVPlateIdx);
            if (IsDestList && NewSelIdx < 0)
                NewSelIdx = 0;

            ComboBox.SelectedIndex = NewSelIdx;

            CheckWarningsAndOK();
        }

        /// <summary>
        /// Runs on destination change. When the destination is a real plate whose shape differs
        /// from the source, it selects the first other source plate with that shape, or leaves the
        /// source alone if none qualifies. For All Plates or Clipboard, FindPlate yields null, so
        /// only the warnings refresh.
        /// </summary>
        private void EvaluateSrcSelection()
        {
            if (SrcPlateCB.Items.Count < 1)
                return;

            Plate SrcPlate = FindPlate(CurrentSrcIdx);
            Plate DestPlate = FindPlate(CurrentDestIdx);

            if (AreSimilar(SrcPlate, DestPlate))
                return;

            if (DestPlate != null)
            {
                for (int i = 0; i < SrcIndexes.Count; i++)
                {
                    Plate p = FindPlate(SrcIndexes[i]);
                    if (AreSimilar(p, DestPlate) && p.Idx != DestPlate.Idx)
                    {
                        SrcPlateCB.SelectedIndex = i;
                        break;
                    }
                }
            }

            CheckWarningsAndOK();
        }

        private int FindOffset(List<int> Indexes, int FindIdx)
        {
            for (int i = 0; i < Indexes.Count; i++)
                if (Indexes[i] == FindIdx)
                    return i;

            return -1;
        }

        /// <summary>
        /// Treats Idx as a position in Globals.CurrentPlates; negative or out-of-range values,
        /// including the sentinels, give null.
        /// </summary>
        private Plate FindPlate(int Idx)
        {
            if (Idx < 0 || Idx >= Globals.CurrentPlates.Count)
                return null;

            return Globals.CurrentPlates[Idx];
        }

        private bool AreSimilar(Plate p1, Plate p2)
        {
            if (p1 == null || p2 == null)       // If p2 is null (Clipboard), we can go with whatever p1 is (null or not)
                return false;

            return (p1.Rows == p2.Rows && p1.Cols == p2.Cols);
        }

        List<string> SrcNames = new List<string>();
        List<string> DestNames = new List<string>();
        List<int> SrcIndexes = new List<int>();
        List<int> DestIndexes = new List<int>();

        /// <summary>
        /// Map the combo position to the plate index through the parallel lists; -1 when nothing is
        /// selected.
        /// </summary>
        int CurrentSrcIdx { get { return SrcPlateCB.SelectedIndex >= 0 ? SrcIndexes[SrcPlateCB.SelectedIndex] : -1; } }
        int CurrentDestIdx { get { return DestPlateCB.SelectedIndex >= 0 ? DestIndexes[DestPlateCB.SelectedIndex] : -1; } }

        public static readonly DependencyProperty ShowSrcWarningProperty = DependencyProperty.Register("ShowSrcWarning", typeof(bool), typeof(CopyRandomWindow));
        public static readonly DependencyProperty ShowDestWarningProperty = DependencyProperty.Register("ShowDestWarning", typeof(bool), typeof(CopyRandomWindow));

        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

        /// <summary>
        /// Returns true with both indexes when the user confirms with both selected, otherwise
        /// false with both -1. With no randomized plate, it reports an error without showing the
        /// dialog.
        /// </summary>
        public static bool ShowBlocking(out int SrcPlateIdx, out int DestPlateIdx)
        {
            SrcPlateIdx = DestPlateIdx = -1;

            CopyRandomWindow Window = new CopyRandomWindow();
            Window.RebuildPlateLists(true);

            if (Window.SrcNames.Count < 1)     // No plates are randomized
            {
                logger.Error("Errors.NoRandPlates");
                Message.ShowError(Errors.NoRandPlates);
                return false;
            }

            Window.RebuildPlateLists(false);

            if (Utils.ShowBlockingHelper(Window) != true)
                return false;

            SrcPlateIdx = Window.CurrentSrcIdx;
            DestPlateIdx = Window.CurrentDestIdx;

            if (SrcPlateIdx < 0 || DestPlateIdx < 0)
            {
                SrcPlateIdx = DestPlateIdx = -1;
                return false;
            }

            // Sanitize these values for caller
            if (DestPlateIdx == ALL_PLATES)
                DestPlateIdx = COPYTO_ALLPLATES;
            if (DestPlateIdx == CLIPBOARD)
                DestPlateIdx = COPYTO_CLIPBOARD;

            return true;      // true => in WPF, the modal window was not canceled
        }
    }
}
