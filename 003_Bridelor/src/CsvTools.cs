using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Bridelor
{
	public class Cell : IComparable<Cell>
	{
		public int Row, Col;
		public bool Ignore;

		public Cell(int r, int c)
		{
			Row = r;
			Col = c;
		}
		/// <summary>
		/// Orders cells row first, then column; null sorts before any cell.
		/// </summary>
		public int CompareTo( Cell other )
		{
			if (other == null) return 1;
			if (this.Row != other.Row)
				return this.Row.CompareTo( other.Row );
			return this.Col.CompareTo( other.Col );
		}
	}
	public class StringCell : Cell
	{
		public string Data;
		public StringCell( int r, int c, string data ) : base( r, c )
		{
			Data = data;
		}
		public override string ToString()
		{
			return Data;
		}

	}
	public class NumberCell : Cell
	{
		public double Data;
		public NumberCell( int r, int c, double data ) : base( r, c )
		{
			this.Data = data;
		}
		public override string ToString()
		{
			return Data.ToString();
		}
	}


	public class RowColRange
	{
		public int LowRow, HighRow, LowCol, HighCol;
		public int Rows
		{
			// Bounds are inclusive, e.g. LowRow 2 and HighRow 5 give 4 rows.
			get { return HighRow - LowRow + 1; }
		}
		public int Cols
		{
			get { return HighCol - LowCol + 1;}
		}
		public RowColRange() { }
		public RowColRange( int lowrow, int highrow, int lowcol, int highcol )
		{
			this.LowRow = lowrow;
			this.HighRow = highrow;
			this.LowCol = lowcol;
			this.HighCol = highcol;
		}
	}


	/// <summary>
	/// Column state is static and shared, so only one table can be written at a time.
	/// </summary>
	public static class CSV
	{
		private static int ColumnIdx;
		private static int ColumnQty = 0;

		/// <summary>
		/// Begins a section with 3 blank lines and a label.
		/// </summary>
		public static void BeginSection(TextWriter writer, string Label, bool SuppressAllSpace = false)
		{
			if (!SuppressAllSpace)
				for (int i = 0; i < 3; i++)
					BlankLine(writer);

			// Quote the label, in case it has a comma in it
			writer.WriteLine("\"" + Label + "\"");
		}


		/// <summary>
		/// Writes a blank line immediately.
		/// </summary>
		/// <param name="writer"></param>
		public static void BlankLine(TextWriter writer)
		{
			writer.WriteLine();
		}


		/// <summary>
		/// Mark a good spot to break a oversized raw data table
		/// </summary>
		/// <param name="writer"></param>
		public static void Break(TextWriter writer)
		{
			BlankLine(writer);
		}

		/// <summary>
		/// Not needed except for raw data tables. Initialize the fact that we are about to "Add" column definition items
		/// </summary>
		public static void ColumnDefsBegin()
		{
			ColumnIdx = 0;
		}

		/// <summary>
		/// Increment the column count. The column data is accumulated outside this module.
		/// </summary>
		public static void ColumnDef()
		{
			ColumnIdx++;
		}

		/// <summary>
		/// Request a report of the total column definitions
		/// </summary>
		public static void ColumnDefsEnd()
		{
			 ColumnQty = ColumnIdx;
		}

		/// <summary>
		/// Prepare to emit row data.
		/// </summary>
		public static void RowBegin()
		{
			ColumnIdx = 0;
		}

		/// <summary>
		/// Add row data. You must call either RowBegin or set non-negative colIdx.
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="data">The value of the cell, written as given.</param>
		/// <param name="col">Column to insert the value into. -1 automatically increments from RowBegin</param>
		private static void AddRowData(TextWriter writer, string data, int col = -1)
		{
			data = Utils.NotNull(data);
			// A negative col means append at the current cursor, so no padding cells are emitted.
			if (col < 0)
				col = ColumnIdx;

			// Pads with empty cells up to the requested column; a col already behind the cursor is
			// not rewound and the value is written at the cursor.
			while (ColumnIdx < col)
				AddRowData(writer, null); // Skip missing cells in CSV file format


			// The separator goes before every cell but the first, so a row never ends with a
			// trailing separator.
			if (ColumnIdx > 0)
				writer.Write(Globals.ListSeparator);
			writer.Write(data);

			ColumnIdx++;
		}
		public static void AddNumberRowData(TextWriter writer, string data, int col = -1)
		{
			AddRowData(writer, data, col);
		}

		public static void AddStringRowData( TextWriter writer, string data, int col = -1, bool Quant = false )
		{
			//Add quotes for strings, as they most likely contain commas
			bool bQuotes = !Quant;
			if (data != null)
			{
				// Replaces the two-character escape text backslash-n and backslash-r, not real
				// line breaks, which are handled below.
				data = data.Replace("\\n", " ").Replace("\\r", " ");   // This is a minor gimmick to allow my stringbuilders to emit cr/lfs as desired in 1 string.
				data = data.Replace('\"', ' ');
				// Unquoted Quant values keep list separators, so those are only stripped when the
				// value will be quoted anyway.
				if (!Quant) data = data.Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, " ");
				data = data.Replace('\t', ' ');   //stupid alt-744
				data = data.Replace('\n', ' ');   //stupid alt-744
				data = data.Replace('\r', ' ');   //stupid alt-744
				data = data.Replace('µ', 'u');

				// A Quant value containing a comma is quoted after all so the comma does not split
				// the cell.
				if (Quant && data.Contains(","))
				{ 
					bQuotes = true;
				}



				if (bQuotes)
					data = "\"" + data + "\"";
			}

			AddRowData(writer, data, col);
		}

		public static void RowEnd(TextWriter writer)
		{
			// Pads short rows to the width counted by ColumnDefsEnd so every row has the same
			// number of fields; with no column defs ColumnQty is 0 and nothing is padded.
			while ( ColumnIdx < ColumnQty )
				AddRowData(writer, null); // Skip missing cells in CSV file format

			writer.WriteLine();
		}
	}
}
