/*
 * Fills six grids on MainForm through small helper classes that take their inputs from public
 * fields instead of parameters. Each initializer clears its grid, adds RowCount rows, and sets
 * each row's header text and tooltip from StringTable.akg. Each writer turns one boxed CellValue
 * into a string and stores it in the cell at RowIndex, using column 0 or, in the two writers that
 * have one, ColumnIndex. A caller sets Owner, RowIndex and CellValue, and ColumnIndex where
 * present, and then calls a Write method. Writers index rows directly, so the rows must already
 * exist, for example from the matching initializer's Rows.Add.
 */
using System.Windows.Forms;

public sealed partial class MainForm : Form
{
	private sealed partial class LoCellWriter
	{
		/// <summary>
		/// Writes to column 0 of dispParamsGrid at RowIndex, using the Owner, RowIndex and
		/// CellValue that the caller set beforehand. The (int) cast unboxes, so CellValue must hold
		/// a boxed int exactly. A boxed long or double throws InvalidCastException, and null throws
		/// NullReferenceException. A boxed 42 becomes "42".
		/// </summary>
		internal void WriteIntCell()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		/// <summary>
		/// double.ToString follows the current culture, so 2.5 is stored as "2.5", or as "2,5"
		/// under a culture whose decimal separator is a comma. A boxed float or int fails the cast.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		/// <summary>
		/// Has the same body as WriteDoubleCell. The Write methods of this class differ only in the
		/// type they unbox, so any row that holds a double can use any of the double variants.
		/// </summary>
		internal void WriteDoubleCell2()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteIntCell2()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell3()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		/// <summary>
		/// bool.ToString produces the capitalised "True" or "False", and that text is what the cell
		/// holds.
		/// </summary>
		internal void WriteBoolCell()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell4()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell5()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell6()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		/// <summary>
		/// Unboxes to int like WriteIntCell. A negative value keeps its sign, so -3 becomes "-3".
		/// </summary>
		internal void WriteIntCell4()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell5()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		/// <summary>
		/// Uses the same culture-dependent double formatting as the other double writers in this
		/// class.
		/// </summary>
		internal void WriteDoubleCell7()
		{
			Owner.dispParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}
	}

	/// <summary>
	/// This class carries one value into one cell of column 0 of dpfsParamsGrid. Owner, RowIndex and
	/// CellValue must all be set before any Write method is called.
	/// </summary>
	private sealed class PrimaryCellWriter
	{
		/// <summary>
		/// CaptureRowCount fills this field. It is a snapshot and does not follow rows that are
		/// added or removed later.
		/// </summary>
		public int RowCount;

		public MainForm Owner;

		/// <summary>
		/// Must lie between 0 and the grid's Rows.Count minus 1, or the [0, RowIndex] indexer
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public int RowIndex;

		public object CellValue;

		/// <summary>
		/// Rows.Count includes the blank new-row placeholder when the grid's AllowUserToAddRows is
		/// true. After Rows.Add(14), for example, it can read 15.
		/// </summary>
		internal void CaptureRowCount()
		{
			RowCount = Owner.dpfsParamsGrid.Rows.Count;
		}

		/// <summary>
		/// Stores the culture-formatted double in column 0 at RowIndex. The grid therefore needs at
		/// least one column, and CellValue must be a boxed double.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell4()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell5()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell6()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell7()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		/// <summary>
		/// Has the same body as the other double writers in this class, so only the cast type
		/// matters to the result.
		/// </summary>
		internal void WriteDoubleCell8()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell9()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		/// <summary>
		/// Unboxes to bool and stores "True" or "False". A boxed int such as 1 is not accepted and
		/// throws InvalidCastException.
		/// </summary>
		internal void WriteBoolCell()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		/// <summary>
		/// Unboxes to int. A boxed short or byte also fails here, because unboxing needs the exact
		/// type.
		/// </summary>
		internal void WriteIntCell()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteBoolCell2()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteIntCell2()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteBoolCell3()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteIntCell3()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		/// <summary>
		/// Has the same body as WriteDoubleCell. It sits among the int writers but still requires a
		/// boxed double.
		/// </summary>
		internal void WriteDoubleCell10()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell11()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteIntCell4()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell5()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell6()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell7()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell8()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell9()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell10()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell11()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell12()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell13()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell14()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell15()
		{
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell16()
		{
			// Like every int writer in this class, it writes column 0 of dpfsParamsGrid at
			// RowIndex.
			Owner.dpfsParamsGrid[0, RowIndex].Value = ((int)CellValue).ToString();
		}
	}

	private sealed class PrimaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void PopulatePrimaryGridHeaders()
		{
			// Clearing comes first so the header indices below refer to the freshly added rows.
			// Without it, Add would append after the old rows, and rows 0 to 13 would be the old
			// ones.
			Owner.dpfsParamsGrid.Rows.Clear();
			Owner.dpfsParamsGrid.Rows.Add(RowCount);
			// RowIndex serves as a running cursor in a public field. After the method returns, it
			// holds the last row touched, 13 or 29.
			RowIndex = 0;
			// Each row gets its header text and its tooltip from two separate StringTable.akg
			// calls with integer keys.
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250621);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250511);
			RowIndex = 1;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250528);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250554);
			RowIndex = 2;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250474);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250370);
			RowIndex = 3;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250417);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250313);
			RowIndex = 4;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250257);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250276);
			RowIndex = 5;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250198);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250226);
			RowIndex = 6;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250145);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250168);
			RowIndex = 7;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251114);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251015);
			RowIndex = 8;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251067);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250963);
			RowIndex = 9;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250882);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250915);
			RowIndex = 10;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250867);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250770);
			RowIndex = 11;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250705);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250745);
			RowIndex = 12;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251596);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251625);
			RowIndex = 13;
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251458);
			Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251483);
			// Rows 14 to 29 get headers only when IsReady is true. Any extra rows that RowCount
			// added keep empty headers otherwise. With RowCount 30 and IsReady false, for example,
			// 16 rows stay without header text.
			if (configurator.@global.IsReady)
			{
				RowIndex = 14;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251210);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251230);
				RowIndex = 15;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251151);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251184);
				RowIndex = 16;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248048);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247966);
				RowIndex = 17;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247891);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247810);
				RowIndex = 18;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247748);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247796);
				RowIndex = 19;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247628);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247677);
				RowIndex = 20;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247608);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248548);
				RowIndex = 21;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248487);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248401);
				RowIndex = 22;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248342);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248263);
				RowIndex = 23;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248316);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248233);
				RowIndex = 24;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248173);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248094);
				RowIndex = 25;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249058);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248975);
				RowIndex = 26;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248915);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248956);
				RowIndex = 27;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248768);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248813);
				RowIndex = 28;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248753);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248674);
				RowIndex = 29;
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248614);
				Owner.dpfsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249555);
			}
		}
	}

	/// <summary>
	/// Uses the same clear, add and label pattern on nozParamsGrid with two labelled rows, so
	/// RowCount must be at least 2.
	/// </summary>
	private sealed class SecondaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void PopulateSecondaryGridHeaders()
		{
			// Clears first so rows 0 and 1 are the newly added ones, not leftovers from an earlier
			// fill.
			Owner.nozParamsGrid.Rows.Clear();
			Owner.nozParamsGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.nozParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249510);
			Owner.nozParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249414);
			RowIndex = 1;
			Owner.nozParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249398);
			Owner.nozParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249300);
		}
	}

	/// <summary>
	/// This class fills column 0 of nozParamsGrid. The same casting rules apply as in the other
	/// writers.
	/// </summary>
	private sealed class SecondaryCellWriter
	{
		/// <summary>
		/// CaptureRowCount sets this from nozParamsGrid. It includes the new-row placeholder when
		/// that grid shows one.
		/// </summary>
		public int RowCount;

		public MainForm Owner;

		public int RowIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			RowCount = Owner.nozParamsGrid.Rows.Count;
		}

		/// <summary>
		/// Writes a culture-formatted double into column 0 of nozParamsGrid at RowIndex, and
		/// CellValue must be a boxed double.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.nozParamsGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		/// <summary>
		/// Writes "True" or "False". A CellValue that is not a boxed bool throws on the cast.
		/// </summary>
		internal void WriteBoolCell()
		{
			Owner.nozParamsGrid[0, RowIndex].Value = ((bool)CellValue).ToString();
		}
	}

	/// <summary>
	/// Labels rows 0 to 4 of maskSetGrid, so RowCount must be at least 5.
	/// </summary>
	private sealed class TertiaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void PopulateTertiaryGridHeaders()
		{
			// Clearing before adding keeps the five labelled rows at indices 0 to 4.
			Owner.maskSetGrid.Rows.Clear();
			Owner.maskSetGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249265);
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249166);
			RowIndex = 1;
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245960);
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245987);
			RowIndex = 2;
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245833);
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245856);
			RowIndex = 3;
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245710);
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245734);
			RowIndex = 4;
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245581);
			Owner.maskSetGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245596);
		}
	}

	/// <summary>
	/// This class fills column 0 of maskSetGrid. Rows that hold nozzle numbers go through the nozzle
	/// writers, and the plain numeric row goes through WriteDoubleCell.
	/// </summary>
	private sealed class TertiaryNozzleWriter
	{
		public int RowCount;

		public MainForm Owner;

		public int RowIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			// Rows.Count includes the new-row placeholder when AllowUserToAddRows is true.
			RowCount = Owner.maskSetGrid.Rows.Count;
		}

		/// <summary>
		/// Unboxes CellValue to int, passes it to HPD.Common.NozzleInt2Str, and stores the ToString
		/// of the result. A CellValue that is not a boxed int throws before the call is made.
		/// </summary>
		internal void WriteNozzleCell()
		{
			Owner.maskSetGrid[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		internal void WriteNozzleCell2()
		{
			Owner.maskSetGrid[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		internal void WriteNozzleCell3()
		{
			Owner.maskSetGrid[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		/// <summary>
		/// Has the same body as WriteNozzleCell, so any of the four nozzle writers gives the same
		/// text for the same value.
		/// </summary>
		internal void WriteNozzleCell4()
		{
			Owner.maskSetGrid[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		/// <summary>
		/// Skips NozzleInt2Str and stores the culture-formatted double directly, so CellValue must
		/// be a boxed double here.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.maskSetGrid[0, RowIndex].Value = ((double)CellValue).ToString();
		}
	}

	/// <summary>
	/// Labels rows 0 to 2 of dropVolGrid, so RowCount must be at least 3.
	/// </summary>
	private sealed class QuaternaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void PopulateQuaternaryGridHeaders()
		{
			// Clears first so that the headers set below land on the rows that Rows.Add creates.
			Owner.dropVolGrid.Rows.Clear();
			Owner.dropVolGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.dropVolGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245543);
			Owner.dropVolGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246466);
			RowIndex = 1;
			Owner.dropVolGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246527);
			Owner.dropVolGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246432);
			RowIndex = 2;
			Owner.dropVolGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246397);
			Owner.dropVolGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246314);
		}
	}

	/// <summary>
	/// Labels rows 0 to 3 of stagePosGrid, so RowCount must be at least 4.
	/// </summary>
	private sealed class QuinaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void PopulateQuinaryGridHeaders()
		{
			// Clears first so that indices 0 to 3 refer to the newly added rows.
			Owner.stagePosGrid.Rows.Clear();
			Owner.stagePosGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246152);
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246174);
			RowIndex = 1;
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246082);
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246141);
			RowIndex = 2;
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246062);
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247023);
			RowIndex = 3;
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246947);
			Owner.stagePosGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246855);
		}
	}

	/// <summary>
	/// Unlike the column-0 writers, it also takes ColumnIndex, so one instance can fill any column
	/// of dropVolGrid.
	/// </summary>
	private sealed class QuaternaryCellWriter
	{
		public int RowCount;

		public MainForm Owner;

		/// <summary>
		/// Selects the column. The caller sets it together with RowIndex before each write.
		/// </summary>
		public int ColumnIndex;

		public int RowIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			RowCount = Owner.dropVolGrid.Rows.Count;
		}

		/// <summary>
		/// The DataGridView indexer is [column, row]. ColumnIndex and RowIndex must be within the
		/// grid's column and row counts, or the indexer throws ArgumentOutOfRangeException.
		/// </summary>
		internal void WriteDoubleCell()
		{
			// CellValue must be a boxed double. A value of 0.125 becomes "0.125", with the decimal
			// separator taken from the current culture.
			Owner.dropVolGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.dropVolGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}

		/// <summary>
		/// Has the same body as WriteDoubleCell, so the result depends only on ColumnIndex,
		/// RowIndex and CellValue.
		/// </summary>
		internal void WriteDoubleCell3()
		{
			Owner.dropVolGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}
	}

	/// <summary>
	/// Works like QuaternaryCellWriter but targets stagePosGrid, whose rows come from
	/// QuinaryGridInitializer.
	/// </summary>
	private sealed class QuinaryCellWriter
	{
		public int RowCount;

		public MainForm Owner;

		/// <summary>
		/// Selects the column of stagePosGrid. Together with RowIndex it addresses a single cell.
		/// </summary>
		public int ColumnIndex;

		public int RowIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			RowCount = Owner.stagePosGrid.Rows.Count;
		}

		/// <summary>
		/// The DataGridView indexer is [column, row]. ColumnIndex and RowIndex must be within range
		/// of stagePosGrid, or the indexer throws.
		/// </summary>
		internal void WriteDoubleCell()
		{
			// Stores the culture-formatted double at [ColumnIndex, RowIndex], and a CellValue that
			// is not a boxed double throws InvalidCastException.
			Owner.stagePosGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.stagePosGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.stagePosGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell4()
		{
			// Has the same body as the other three writers in this class, and the same index and
			// cast rules apply.
			Owner.stagePosGrid[ColumnIndex, RowIndex].Value = ((double)CellValue).ToString();
		}
	}
}
