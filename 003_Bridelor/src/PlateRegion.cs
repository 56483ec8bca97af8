using System.Collections.Generic;

namespace Bridelor
{
    /// <summary>
    /// One area of a plate that a wizard layout fills: PlateOffset picks the plate, AvailRows x
    /// AvailCols wells are free, and Row(i) / Col(i) give the plate row and column of the i-th one.
    /// </summary>
    public class PlateRegion
    {
        public int PlateOffset;
        public int AvailRows;
        public int AvailCols;

        /// <summary>
        /// True for an area that is free from row 0 and column 0 on, with nothing excluded in it:
        /// the i-th row or column is i itself. Otherwise RowList and ColList name them in order.
        /// </summary>
        public bool ClearSubRegion;
        public List<int> RowList = new List<int>();
        public List<int> ColList = new List<int>();

        public int Row(int idx)
        {
            return ClearSubRegion ? idx : RowList[idx];
        }

        public int Col(int idx)
        {
            return ClearSubRegion ? idx : ColList[idx];
        }
    }
}
