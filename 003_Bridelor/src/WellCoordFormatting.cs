namespace Bridelor
{
	/// <summary>
	/// How Utils.WellCoord writes a well: "A1", or "A-1" with row and column separated.
	/// </summary>
	public enum WellCoordFormatting
	{
		TEXT_A1 = 0,
		ROW_COLUMN_SEPARATED
	}
}
