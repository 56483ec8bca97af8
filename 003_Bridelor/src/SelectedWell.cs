/*
 * Keeps a picked well's plate index together with the plate's and the well's visual row and
 * column, and orders selections by those positions. CompareTo makes two passes, rows then columns,
 * or columns then rows when SortIntoColumns is set, and each pass compares plate position before
 * well position. The static flags are shared, so changing them reorders every later sort.
 */
namespace Bridelor {
    using System;

    // A well picked in the plate view, remembered by its position so that selections can be sorted

    [Serializable]
    public class SelectedWell : IComparable<SelectedWell> {

        // Sort order shared by all selections
        public static bool SortIntoColumns;
        public static bool InvertRows;
        public static bool InvertCols;

        public int PlateIdx;
        public int PlateRow;
        public int PlateCol;
        public int Row;
        public int Col;

        /// <summary>
        /// Not serialized, so only the position fields survive a round trip.
        /// </summary>
        [NonSerialized]
        public VisualWell TheVisualWell;

        public SelectedWell(VisualPlate VisualPlate, VisualWell VisualWell) {
            TheVisualWell = VisualWell;
            PlateIdx      = VisualPlate.ThePlate.Idx;
            PlateRow      = VisualPlate.VisualRow;
            PlateCol      = VisualPlate.VisualCol;
            Row           = VisualWell.VisualRow;
            Col           = VisualWell.VisualCol;
        }

        // Rows first, then columns (or the other way around when sorting into columns)
        public int CompareTo(SelectedWell other) {
            // A null other sorts before any well.
            if (other == null)
                return 1;

            for (int pass = 0; pass < 2; ++pass) {
                // With SortIntoColumns false, pass 0 gives true (rows) and pass 1 gives false
                // (columns); setting it swaps the two.
                bool byRows = (pass == 0) != SortIntoColumns;
                int result = byRows ? CompareRows(other) : CompareCols(other);
                if (result != 0)
                    return result;
            }

            return 0;
        }

        int CompareRows(SelectedWell other) {
            // The sign applies to both the plate and the well comparison, so inverting reverses
            // the whole row order.
            int sign = InvertRows ? -1 : 1;

            int result = sign * PlateRow.CompareTo(other.PlateRow);
            if (result != 0)
                return result;

            return sign * Row.CompareTo(other.Row);
        }

        int CompareCols(SelectedWell other) {
            int sign = InvertCols ? -1 : 1;

            int result = sign * PlateCol.CompareTo(other.PlateCol);
            if (result != 0)
                return result;

            return sign * Col.CompareTo(other.Col);
        }
    }
}
