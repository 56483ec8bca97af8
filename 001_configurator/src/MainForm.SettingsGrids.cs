using System.Windows.Forms;

public sealed partial class MainForm : Form
{
	private sealed partial class LoCellWriter
	{
		/// <summary>
		/// The DataGridView indexer takes the column first, then the row. Every writer in this
		/// class fills column 0 of the row chosen by RowIndex. Set Owner, RowIndex and CellValue
		/// before calling.
		/// </summary>
		internal void WriteIntCell()
		{
			// The unboxing cast needs CellValue to hold a boxed int exactly. A boxed long, short
			// or double throws InvalidCastException, and null throws NullReferenceException. This
			// applies to every int writer in this file.
			Owner.lo[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteDoubleCell()
		{
			// The unboxing cast needs a boxed double exactly; a boxed float or int throws.
			// ToString() uses the current culture, so 1.5 shows as "1,5" on a comma-decimal
			// system. Any code that parses these cells back must use the same culture. This
			// applies to every double writer in this file.
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteIntCell2()
		{
			Owner.lo[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell3()
		{
			Owner.lo[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteBoolCell()
		{
			// bool.ToString() always gives "True" or "False", whatever the culture, so this text
			// is safe to compare against those literals.
			Owner.lo[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell4()
		{
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell5()
		{
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell6()
		{
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteIntCell4()
		{
			Owner.lo[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell5()
		{
			Owner.lo[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteDoubleCell7()
		{
			Owner.lo[0, RowIndex].Value = ((double)CellValue).ToString();
		}
	}

	/// <summary>
	/// This class carries one value into one cell of column 0 of pc. Owner, RowIndex and CellValue
	/// must all be set before any Write method is called.
	/// </summary>
	private sealed class PrimaryCellWriter
	{
		public int RowCount;

		public MainForm Owner;

		public int RowIndex;

		public object CellValue;

		/// <summary>
		/// This takes a snapshot of the row count at the time of the call. Rows added or cleared
		/// later are not reflected until it is called again.
		/// </summary>
		internal void CaptureRowCount()
		{
			RowCount = Owner.pc.Rows.Count;
		}

		internal void WriteDoubleCell()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell4()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell5()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell6()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell7()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell8()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell9()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteBoolCell()
		{
			Owner.pc[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteIntCell()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteBoolCell2()
		{
			Owner.pc[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteIntCell2()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteBoolCell3()
		{
			Owner.pc[0, RowIndex].Value = ((bool)CellValue).ToString();
		}

		internal void WriteIntCell3()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteDoubleCell10()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell11()
		{
			Owner.pc[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteIntCell4()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell5()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell6()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell7()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell8()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell9()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell10()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell11()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell12()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell13()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell14()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell15()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}

		internal void WriteIntCell16()
		{
			Owner.pc[0, RowIndex].Value = ((int)CellValue).ToString();
		}
	}

	/// <summary>
	/// Fields are set by the caller: Owner and RowCount before PopulatePrimaryGridHeaders runs.
	/// RowIndex is only a cursor used while the method runs.
	/// </summary>
	private sealed class PrimaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		/// <summary>
		/// Set RowCount before calling. Without IsReady, rows 0 to 13 are written, so RowCount must
		/// be at least 14. With IsReady, rows up to 29 are written, so it must be at least 30. A
		/// smaller count throws ArgumentOutOfRangeException on the first missing row, after the
		/// grid has already been cleared.
		/// </summary>
		internal void PopulatePrimaryGridHeaders()
		{
			// The grid is cleared first so that calling this again replaces the rows instead of
			// appending a second set behind the old ones.
			Owner.pc.Rows.Clear();
			// Rows.Add(int) throws ArgumentOutOfRangeException when the count is below 1, so a
			// RowCount of zero fails here.
			Owner.pc.Rows.Add(RowCount);
			RowIndex = 0;
			// Each header and its tooltip come from a pair of StringTable keys. Moving a row means
			// moving both keys together, or the label and the tooltip will no longer match.
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250621);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250511);
			RowIndex = 1;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250528);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250554);
			RowIndex = 2;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250474);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250370);
			RowIndex = 3;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250417);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250313);
			RowIndex = 4;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250257);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250276);
			RowIndex = 5;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250198);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250226);
			RowIndex = 6;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250145);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250168);
			RowIndex = 7;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251114);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251015);
			RowIndex = 8;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251067);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250963);
			RowIndex = 9;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250882);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250915);
			RowIndex = 10;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250867);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250770);
			RowIndex = 11;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250705);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250745);
			RowIndex = 12;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251596);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251625);
			RowIndex = 13;
			Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251458);
			Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251483);
			// The extended rows get headers only when IsReady holds. If RowCount covers them but
			// IsReady is false, rows 14 and up still exist, with blank headers. Changing IsReady
			// afterwards has no effect until this method runs again.
			if (configurator.@global.IsReady)
			{
				RowIndex = 14;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251210);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251230);
				RowIndex = 15;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251151);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251184);
				RowIndex = 16;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248048);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247966);
				RowIndex = 17;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247891);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247810);
				RowIndex = 18;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247748);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247796);
				RowIndex = 19;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247628);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247677);
				RowIndex = 20;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247608);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248548);
				RowIndex = 21;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248487);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248401);
				RowIndex = 22;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248342);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248263);
				RowIndex = 23;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248316);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248233);
				RowIndex = 24;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248173);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248094);
				RowIndex = 25;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249058);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248975);
				RowIndex = 26;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248915);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248956);
				RowIndex = 27;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248768);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248813);
				RowIndex = 28;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248753);
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612248674);
				RowIndex = 29;
				Owner.pc.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248614);
				// RowIndex keeps the last index written (13 or 29) after the method returns. Do
				// not read it expecting the row count.
				Owner.pc.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249555);
			}
		}
	}

	private sealed class SecondaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		/// <summary>
		/// Rows 0 and 1 are written, so RowCount must be at least 2. Rows beyond 1 are created with
		/// no header text.
		/// </summary>
		internal void PopulateSecondaryGridHeaders()
		{
			// The grid is cleared first so that a repeat call rebuilds the rows instead of adding
			// to them.
			Owner.oz.Rows.Clear();
			Owner.oz.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.oz.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249510);
			Owner.oz.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249414);
			RowIndex = 1;
			Owner.oz.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249398);
			Owner.oz.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249300);
		}
	}

	/// <summary>
	/// This class fills column 0 of oz. The same casting rules apply as in the other writers.
	/// </summary>
	private sealed class SecondaryCellWriter
	{
		public int RowCount;

		public MainForm Owner;

		public int RowIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			RowCount = Owner.oz.Rows.Count;
		}

		internal void WriteDoubleCell()
		{
			Owner.oz[0, RowIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteBoolCell()
		{
			Owner.oz[0, RowIndex].Value = ((bool)CellValue).ToString();
		}
	}

	private sealed class TertiaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		/// <summary>
		/// Rows 0 to 4 are written, so RowCount must be at least 5.
		/// </summary>
		internal void PopulateTertiaryGridHeaders()
		{
			Owner.qg.Rows.Clear();
			Owner.qg.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.qg.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612249265);
			Owner.qg.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612249166);
			RowIndex = 1;
			Owner.qg.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245960);
			Owner.qg.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245987);
			RowIndex = 2;
			Owner.qg.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245833);
			Owner.qg.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245856);
			RowIndex = 3;
			Owner.qg.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245710);
			Owner.qg.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245734);
			RowIndex = 4;
			Owner.qg.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245581);
			Owner.qg.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612245596);
		}
	}

	/// <summary>
	/// This class fills column 0 of qg. Rows that hold nozzle numbers go through the nozzle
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
			RowCount = Owner.qg.Rows.Count;
		}

		/// <summary>
		/// CellValue must be a boxed int, because the nozzle number is unboxed before conversion.
		/// The text shown comes from NozzleInt2Str, not from the raw number.
		/// </summary>
		internal void WriteNozzleCell()
		{
			Owner.qg[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		internal void WriteNozzleCell2()
		{
			Owner.qg[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		internal void WriteNozzleCell3()
		{
			Owner.qg[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		internal void WriteNozzleCell4()
		{
			Owner.qg[0, RowIndex].Value = HPD.Common.NozzleInt2Str((int)CellValue).ToString();
		}

		/// <summary>
		/// Only this member of the class writes a plain number instead of a nozzle string.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.qg[0, RowIndex].Value = ((double)CellValue).ToString();
		}
	}

	private sealed class QuaternaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		/// <summary>
		/// Rows 0 to 2 are written, so RowCount must be at least 3.
		/// </summary>
		internal void PopulateQuaternaryGridHeaders()
		{
			Owner.qn.Rows.Clear();
			Owner.qn.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.qn.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612245543);
			Owner.qn.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246466);
			RowIndex = 1;
			Owner.qn.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246527);
			Owner.qn.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246432);
			RowIndex = 2;
			Owner.qn.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246397);
			Owner.qn.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246314);
		}
	}

	private sealed class QuinaryGridInitializer
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		/// <summary>
		/// Rows 0 to 3 are written, so RowCount must be at least 4.
		/// </summary>
		internal void PopulateQuinaryGridHeaders()
		{
			Owner.lr.Rows.Clear();
			Owner.lr.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.lr.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246152);
			Owner.lr.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246174);
			RowIndex = 1;
			Owner.lr.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246082);
			Owner.lr.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246141);
			RowIndex = 2;
			Owner.lr.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246062);
			Owner.lr.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247023);
			RowIndex = 3;
			Owner.lr.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246947);
			Owner.lr.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246855);
		}
	}

	private sealed class QuaternaryCellWriter
	{
		public int RowCount;

		public MainForm Owner;

		public int RowIndex;

		public int ColumnIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			RowCount = Owner.qn.Rows.Count;
		}

		/// <summary>
		/// The DataGridView indexer is [column, row], so RowIndex is passed as the column argument
		/// and ColumnIndex as the row argument. Both must be within the grid's column and row
		/// counts, or the indexer throws ArgumentOutOfRangeException.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.qn[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.qn[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.qn[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}
	}

	private sealed class QuinaryCellWriter
	{
		public int RowCount;

		public MainForm Owner;

		public int RowIndex;

		public int ColumnIndex;

		public object CellValue;

		internal void CaptureRowCount()
		{
			RowCount = Owner.lr.Rows.Count;
		}

		/// <summary>
		/// The DataGridView indexer is [column, row], so RowIndex supplies the column and
		/// ColumnIndex the row. Both must be within range of lr, or the indexer throws.
		/// </summary>
		internal void WriteDoubleCell()
		{
			Owner.lr[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell2()
		{
			Owner.lr[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell3()
		{
			Owner.lr[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}

		internal void WriteDoubleCell4()
		{
			Owner.lr[RowIndex, ColumnIndex].Value = ((double)CellValue).ToString();
		}
	}
}
