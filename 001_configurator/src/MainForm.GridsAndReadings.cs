/*
 * Nested helper classes that each hold a reference to the owning form and carry the fields one
 * small UI update needs. A caller sets the fields first (Owner, RowIndex, Value and the like) and
 * then calls a method, which reads only those fields. The updates rebuild the row headers of four
 * grids from StringTable text, write values into grid cells as strings, colour or show indicator
 * labels, fill reading and count boxes, reset channel inputs and load a list. Each header setup
 * needs RowCount to cover the highest row it labels, or the row indexing throws.
 */
using System.Windows.Forms;
using System;
using System.Drawing;

public sealed partial class MainForm : Form
{
	/// <summary>
	/// Clears dvpConstantsGrid, adds RowCount rows, then sets header text and tooltip for rows 0 to
	/// 2. RowCount below 3 makes Rows[2] throw, and Rows.Add rejects a count below 1.
	/// </summary>
	private sealed class FirstGridHeaderSetup
	{
		/// <summary>
		/// The form whose controls the method changes; it must be set before Populate, or the first
		/// access throws NullReferenceException.
		/// </summary>
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void Populate()
		{
			// Clearing first means the grid ends with exactly RowCount rows; without it each call
			// would append more rows, and the headers would land on the old ones.
			Owner.dvpConstantsGrid.Rows.Clear();
			Owner.dvpConstantsGrid.Rows.Add(RowCount);
			// RowIndex keeps its final value, 2, after the method returns.
			RowIndex = 0;
			Owner.dvpConstantsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246790);
			Owner.dvpConstantsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246814);
			RowIndex = 1;
			Owner.dvpConstantsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246730);
			Owner.dvpConstantsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246749);
			RowIndex = 2;
			Owner.dvpConstantsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246672);
			Owner.dvpConstantsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246699);
		}
	}

	/// <summary>
	/// Writes one value into column 0 of row RowIndex of dvpConstantsGrid. Its three write methods
	/// have the same effect, and CaptureItemCount stores the row count at the moment of the call;
	/// later changes to the grid do not update ItemCount.
	/// </summary>
	private sealed class FirstGridValueWriter
	{
		public int ItemCount;

		public MainForm Owner;

		public int RowIndex;

		/// <summary>
		/// Boxed value read by the write methods; unboxing with (double) needs exactly a boxed
		/// double, so a boxed int throws InvalidCastException and null throws
		/// NullReferenceException.
		/// </summary>
		public object Value;

		internal void CaptureItemCount()
		{
			ItemCount = Owner.dvpConstantsGrid.Rows.Count;
		}

		internal void WriteFirstValue()
		{
			double value;
			// The indexer takes column first, then row; an index out of range for either throws.
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpConstantsGrid[0, RowIndex];

            value = (double)Value;

            // ToString uses the current culture, so 1.5 can appear as "1,5" under a culture with a
            // decimal comma.
            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteSecondValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpConstantsGrid[0, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteThirdValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpConstantsGrid[0, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}
	}

	/// <summary>
	/// Same rebuild as the first header setup, but for dvpFreqGrid and four rows, so RowCount must
	/// be at least 4 and RowIndex ends at 3.
	/// </summary>
	private sealed class SecondGridHeaderSetup
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void Populate()
		{
			Owner.dvpFreqGrid.Rows.Clear();
			Owner.dvpFreqGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246622);
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246634);
			RowIndex = 1;
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612246563);
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612246574);
			RowIndex = 2;
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247517);
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247528);
			RowIndex = 3;
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247452);
			Owner.dvpFreqGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247465);
		}
	}

	/// <summary>
	/// Writes a boxed double from Value into dvpFreqGrid at row RowIndex. The odd-numbered methods
	/// write column 0 and the even-numbered ones write column 1, so the grid needs two columns for
	/// the even ones.
	/// </summary>
	private sealed class SecondGridValueWriter
	{
		public int ItemCount;

		public MainForm Owner;

		public int RowIndex;

		public object Value;

		internal void CaptureItemCount()
		{
			ItemCount = Owner.dvpFreqGrid.Rows.Count;
		}

		internal void WriteFirstValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[0, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteSecondValue()
		{
			double value;
			// Column 1 here, unlike WriteFirstValue.
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[1, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteThirdValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[0, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteFourthValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[1, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteFifthValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[0, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteSixthValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[1, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteSeventhValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[0, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteEighthValue()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.dvpFreqGrid[1, RowIndex];

            value = (double)Value;

            dataGridViewCell.Value = value.ToString();
		}
	}

	/// <summary>
	/// Changes one entry of the form's indicatorLabels, chosen by LabelIndex: PaintGreen and
	/// PaintGray set its background, and the three Show methods each make it visible.
	/// </summary>
	private sealed class IndicatorLabelPainter
	{
		public MainForm Owner;

		public int LabelIndex;

		internal void PaintGreen()
		{
            // LabelIndex must be a valid index into indicatorLabels.
            Owner.indicatorLabels[LabelIndex].BackColor = Color.LightGreen;
		}

		internal void PaintGray()
		{
            // Same index rule as PaintGreen.
            Owner.indicatorLabels[LabelIndex].BackColor = Color.LightGray;
		}

		internal void ShowLabelOne()
		{
			Owner.indicatorLabels[LabelIndex].Visible = true;
		}

		internal void ShowLabelTwo()
		{
			Owner.indicatorLabels[LabelIndex].Visible = true;
		}

		internal void ShowLabelThree()
		{
			Owner.indicatorLabels[LabelIndex].Visible = true;
		}
	}

	/// <summary>
	/// Fills the reading and count boxes from fields set by the caller. IsSet 0 means the readings
	/// are formatted and shown; any other value writes one fixed StringTable string instead.
	/// </summary>
	private sealed class ReadingTextUpdater
	{
		public MainForm Owner;

		public object Value;

		public int IsSet;

		public double First;

		public double Second;

		public bool HasThird;

		public double Third;

		internal void ResetCalculation()
		{
			// Forwards to the form's ClearReadings and uses no field of this class.
			Owner.ClearReadings();
		}

		internal void EnableControls()
		{
			// Enables hp, hu, hx and mm together; no method here disables them.
			Owner.hp.Enabled = true;
			Owner.hu.Enabled = true;
			Owner.hx.Enabled = true;
			Owner.mm.Enabled = true;
		}

		internal void WriteText()
		{
            // Value must hold a boxed int; a boxed long or double throws InvalidCastException.
            Owner.countBox.Text = ((int)Value).ToString();
		}

		internal void UpdateDisplay()
		{
			if (IsSet == 0)
			{
				// The same StringTable format string is used for First, Second and Third, so all
				// readings share one layout.
				Owner.firstReadingBox.Text = First.ToString(StringTable.akg(612247301));
			}
			else
			{
				Owner.firstReadingBox.Text = StringTable.akg(612247314);
			}
		}

		internal void UpdateSummary()
		{
			// Unlike UpdateDisplay this writes both boxes. With IsSet 0 and HasThird false,
			// firstReadingBox holds only First; a nonzero IsSet overwrites both boxes with the
			// fixed string and ignores HasThird.
			if (IsSet == 0)
			{
				Owner.secondReadingBox.Text = Second.ToString(StringTable.akg(612247301));
				Owner.firstReadingBox.Text = First.ToString(StringTable.akg(612247301));
				// The third value is appended after First has been written, so firstReadingBox then
				// holds First, a separator and Third. The order of these steps matters.
				if (HasThird)
				{
					Owner.firstReadingBox.Text += StringTable.akg(612244011) + Third.ToString(StringTable.akg(612247301));
				}
			}
			else
			{
				Owner.secondReadingBox.Text = StringTable.akg(612247314);
				Owner.firstReadingBox.Text = StringTable.akg(612247314);
			}
		}
	}

	/// <summary>
	/// Writes one value followed by a fixed StringTable suffix into the label at Index.
	/// </summary>
	private sealed class LabelTextUpdater
	{
		public MainForm Owner;

		public int Index;

		/// <summary>
		/// The array is held by reference, so changes the caller makes before SetLabelText are what
		/// gets shown; null throws.
		/// </summary>
		public double[] Values;

		internal void SetLabelText()
		{
			// Index selects both the label and its value, so valueLabels and Values must be aligned
			// and Index must be in range for both.
			Owner.valueLabels[Index].Text = Values[Index].ToString() + StringTable.akg(612247320);
		}
	}

	/// <summary>
	/// Resets or sets channelCodeBox and channelChooser from Number and SelectedIndex.
	/// WriteNumberToInput and ResetNumberInput write the same text.
	/// </summary>
	private sealed class InputFieldResetter
	{
		public MainForm Owner;

		public int Number;

		public int SelectedIndex;

		internal void ClearInput()
		{
			// Leaves the box empty instead of showing a number.
			Owner.channelCodeBox.Text = string.Empty;
		}

		internal void SelectFirstItem()
		{
			// This throws if channelChooser has no items.
			Owner.channelChooser.SelectedIndex = 0;
		}

		internal void WriteNumberToInput()
		{
			// Current-culture integer text, for example -5 gives "-5".
			Owner.channelCodeBox.Text = Number.ToString();
		}

		internal void SelectItemAt()
		{
			// SelectedIndex must be -1 or below the item count of channelChooser, or the setter throws.
			Owner.channelChooser.SelectedIndex = SelectedIndex;
		}

		internal void ResetNumberInput()
		{
			Owner.channelCodeBox.Text = Number.ToString();
		}
	}

	private sealed class ThirdGridHeaderSetup
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void Populate()
		{
			Owner.fsParamsGrid.Rows.Clear();
			Owner.fsParamsGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250621);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250511);
			RowIndex = 1;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250474);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250370);
			RowIndex = 2;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250417);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250313);
			RowIndex = 3;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250257);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250276);
			RowIndex = 4;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250528);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250554);
			RowIndex = 5;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612250867);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612250770);
			RowIndex = 6;
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251596);
			Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251625);
			// If IsReady is false and RowCount is 10, rows 7 to 9 exist but keep blank headers,
			// and RowIndex ends at 6 rather than 9.
			if (configurator.@global.IsReady)
			{
				RowIndex = 7;
				Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251210);
				Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251230);
				RowIndex = 8;
				Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612251151);
				Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612251184);
				RowIndex = 9;
				Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612248048);
				Owner.fsParamsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247966);
			}
		}
	}

	/// <summary>
	/// Writes into column 0 of row RowIndex of fsParamsGrid. WriteCellSix to WriteCellEight write
	/// the int SecondValue, and the other write methods write the double FirstValue. The fields are
	/// typed, so no unboxing can fail here.
	/// </summary>
	private sealed class ThirdGridValueWriter
	{
		public MainForm Owner;

		public int RowIndex;

		public double FirstValue;

		public int SecondValue;

		internal void WriteCellOne()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}

		internal void WriteCellTwo()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}

		internal void WriteCellThree()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}

		internal void WriteCellFour()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}

		internal void WriteCellFive()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}

		internal void WriteCellSix()
		{
			// An int of 12 becomes "12", with no decimal part.
			Owner.fsParamsGrid[0, RowIndex].Value = SecondValue.ToString();
		}

		internal void WriteCellSeven()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = SecondValue.ToString();
		}

		internal void WriteCellEight()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = SecondValue.ToString();
		}

		internal void WriteCellNine()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}

		internal void WriteCellTen()
		{
			Owner.fsParamsGrid[0, RowIndex].Value = FirstValue.ToString();
		}
	}

	/// <summary>
	/// Fills statusCountBox from Value or with the fixed string, and storedCountBox from
	/// StoredValue.
	/// </summary>
	private sealed class StatusTextUpdater
	{
		public MainForm Owner;

		public int Value;

		public object StoredValue;

		internal void RefreshView()
		{
			// Forwards to the form's RefreshView.
			Owner.RefreshView();
		}

		internal void WriteValueText()
		{
			Owner.statusCountBox.Text = Value.ToString();
		}

		internal void ClearStatusText()
		{
			Owner.statusCountBox.Text = StringTable.akg(612247314);
		}

		internal void WriteStoredText()
		{
            // StoredValue must hold a boxed int, or the cast throws.
            Owner.storedCountBox.Text = ((int)StoredValue).ToString();
		}
	}

	/// <summary>
	/// Rebuilds plateSettingsGrid with headers and tooltips on rows 0 to 9, so RowCount must be at
	/// least 10. Rows 4, 5 and 6 also get a Thistle background and a Purple selection colour, which
	/// sets them apart from the other rows.
	/// </summary>
	private sealed class FourthGridHeaderSetup
	{
		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		internal void Populate()
		{
			Owner.plateSettingsGrid.Rows.Clear();
			Owner.plateSettingsGrid.Rows.Add(RowCount);
			RowIndex = 0;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247335);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247357);
			RowIndex = 1;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247277);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247179);
			RowIndex = 2;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247227);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247127);
			RowIndex = 3;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612247044);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612247085);
			RowIndex = 4;
			// A row's DefaultCellStyle applies to every cell in that row unless a cell sets its
			// own style.
			Owner.plateSettingsGrid.Rows[RowIndex].DefaultCellStyle.BackColor = Color.Thistle;
			Owner.plateSettingsGrid.Rows[RowIndex].DefaultCellStyle.SelectionBackColor = Color.Purple;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612260336);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612260243);
			RowIndex = 5;
			Owner.plateSettingsGrid.Rows[RowIndex].DefaultCellStyle.BackColor = Color.Thistle;
			Owner.plateSettingsGrid.Rows[RowIndex].DefaultCellStyle.SelectionBackColor = Color.Purple;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612260168);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612260203);
			RowIndex = 6;
			Owner.plateSettingsGrid.Rows[RowIndex].DefaultCellStyle.BackColor = Color.Thistle;
			Owner.plateSettingsGrid.Rows[RowIndex].DefaultCellStyle.SelectionBackColor = Color.Purple;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612260055);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612260082);
			RowIndex = 7;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612259939);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612259966);
			RowIndex = 8;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612260801);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612260835);
			RowIndex = 9;
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.Value = StringTable.akg(612260779);
			Owner.plateSettingsGrid.Rows[RowIndex].HeaderCell.ToolTipText = StringTable.akg(612260681);
		}
	}

	/// <summary>
	/// Loads channelNameList: ClearItems empties it, AddItem adds the current Item and is called
	/// once per item, and SelectDefault picks the first entry.
	/// </summary>
	private sealed class ComboItemsLoader
	{
		public MainForm Owner;

		public string Item;

		public int[] Codes;

		public MethodInvoker Callback;

		internal void ClearItems()
		{
			Owner.channelNameList.Items.Clear();
		}

		internal void AddItem()
		{
			Owner.channelNameList.Items.Add(Item);
		}

		internal void SelectDefault()
		{
			// A null Codes throws here. With three codes and no selection (-1), index 0 is chosen;
			// if index 2 is already selected it stays. Setting index 0 throws if the list is
			// empty.
			if (Codes.Length != 0 && Owner.channelNameList.SelectedIndex < 0)
			{
				Owner.channelNameList.SelectedIndex = 0;
			}
		}
	}

	private sealed partial class CellWriter
	{
		/// <summary>
		/// Filled by CaptureState from the form's SelectedIndexOf for channelNameList.
		/// </summary>
		public int ComboIndex;

		public MainForm Owner;

		public int RowCount;

		public int RowIndex;

		public object PendingValue;

		public double First;

		public double RatioB;

		/// <summary>
		/// Takes a snapshot of the selected index and of the plateSettingsGrid row count into
		/// fields, which later calls can read.
		/// </summary>
		internal void CaptureState()
		{
			ComboIndex = Owner.SelectedIndexOf(Owner.channelNameList);
			RowCount = Owner.plateSettingsGrid.Rows.Count;
		}

		/// <summary>
		/// The cell writers all target column 0 of row RowIndex of plateSettingsGrid. The first
		/// three unbox PendingValue as a double.
		/// </summary>
		internal void WriteFirstCell()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.plateSettingsGrid[0, RowIndex];

            value = (double)PendingValue;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteSecondCell()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.plateSettingsGrid[0, RowIndex];

            value = (double)PendingValue;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteThirdCell()
		{
			double value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.plateSettingsGrid[0, RowIndex];

            value = (double)PendingValue;

            dataGridViewCell.Value = value.ToString();
		}

		internal void WriteFourthCell()
		{
			int value;
			System.Windows.Forms.DataGridViewCell dataGridViewCell = Owner.plateSettingsGrid[0, RowIndex];

			// This writer needs a boxed int; a boxed double throws InvalidCastException.
			value = (int)PendingValue;

			dataGridViewCell.Value = value.ToString();
		}

		internal void WriteSummaryCell()
		{
			// Because the middle operand is a string, both doubles are joined as text: First 2.5
			// and RatioB 4 give "2.5", the separator, then "4".
			Owner.plateSettingsGrid[0, RowIndex].Value = First + StringTable.akg(612244011) + RatioB;
		}
	}
}
