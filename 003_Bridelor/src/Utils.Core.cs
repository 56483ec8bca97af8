using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Bridelor
{
	/// <summary>
	/// Helpers used all over the program: formatting and parsing, well coordinates, limits.
	/// </summary>
	public static partial class Utils
	{
		#region Numbers

		/// <summary>
		/// Rounds to Digits significant digits (13 keeps all that matters and drops float noise).
		/// </summary>
		public static double Round(double Value, int Digits = 13)
		{
			if (Value == 0 || Digits < 1 || double.IsNaN(Value) || double.IsInfinity(Value))
			{
				return Value;
			}

			// Decimals to keep: 1234.5 with 3 digits keeps -1 (1230), 0.012345 with 3 keeps 4 (0.0123).
			int decimals = Digits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(Value)));

			if (decimals < 0)
			{
				double scale = Math.Pow(10, -decimals);
				return Math.Round(Value / scale) * scale;
			}
			if (decimals > 15)
			{
				double scale = Math.Pow(10, decimals);
				return Math.Round(Value * scale) / scale;
			}
			return Math.Round(Value, decimals);
		}

		public static int Round(int Value, int Digits)
		{
			return (int)Round((double)Value, Digits);
		}

		/// <summary>
		/// Relative change from Old to New as a fraction (0.001 is 0.1%); 1 when Old is 0 and New is not.
		/// </summary>
		public static double ChangePctAbs(double Old, double New)
		{
			if (Old == New)
			{
				return 0.0;
			}
			if (Old == 0)
			{
				return 1.0;
			}
			return Math.Abs((New - Old) / Old);
		}

		/// <summary>
		/// A fraction as a percentage: 0.125 gives "12.5%".
		/// </summary>
		public static string PercentString(double Fraction, bool NoDecimals = false)
		{
			double pct = Fraction * 100.0;

			if (NoDecimals)
			{
				return Math.Round(pct).ToString("0") + "%";
			}
			return Math.Round(pct, 2).ToString("0.##") + "%";
		}

		public static string PercentStringNoDecimals(double Fraction)
		{
			return PercentString(Fraction, true);
		}

		public static int EnforceLimit(int Value, int Min, int Max)
		{
			return Math.Min(Math.Max(Value, Min), Max);
		}

		/// <summary>
		/// Brings Value into Min..Max; true when it was outside.
		/// </summary>
		public static bool EnforceLimitRef(ref int Value, int Min, int Max)
		{
			int limited = EnforceLimit(Value, Min, Max);
			bool changed = limited != Value;
			Value = limited;
			return changed;
		}

		public static int EnforceMinimum(int Value, int Min)
		{
			return Math.Max(Value, Min);
		}

		public static double EnforceMinimum(double Value, double Min)
		{
			return Math.Max(Value, Min);
		}

		public static void EnforceMinimumRef(ref double Value, double Min)
		{
			Value = Math.Max(Value, Min);
		}

		public static int EnforceMaximum(int Value, int Max)
		{
			return Math.Min(Value, Max);
		}

		public static void EnforceMaximumRef(ref double Value, double Max)
		{
			Value = Math.Min(Value, Max);
		}

		#endregion

		#region Parsing

		/// <summary>
		/// Parses a double in the user's culture, or the invariant one.
		/// </summary>
		public static bool DoubleTryParse(string Text, out double Value, bool invariant = false)
		{
			return double.TryParse(Text, NumberStyles.Float | NumberStyles.AllowThousands,
				invariant ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture, out Value);
		}

		/// <summary>
		/// Parses a whole number ("1.5" fails) in the user's culture, or the invariant one.
		/// </summary>
		public static bool IntTryParse(string Text, out int Value, bool invariant = false)
		{
			return int.TryParse(Text, NumberStyles.Integer | NumberStyles.AllowThousands,
				invariant ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture, out Value);
		}

		/// <summary>
		/// Parses Text into Value; Parsed tells whether a number was read. Returns true on an error:
		/// no number, empty text unless EmptyOK, a negative number unless NegativeOK.
		/// </summary>
		public static bool ParseDouble(string Text, out double Value, out bool Parsed,
										bool EmptyOK = false, bool NegativeOK = true, bool invariant = false)
		{
			Value = 0.0;
			Parsed = false;

			if (string.IsNullOrWhiteSpace(Text))
			{
				return !EmptyOK;
			}

			Parsed = DoubleTryParse(Text.Trim(), out Value, invariant);

			if (!Parsed)
			{
				return true;
			}
			return Value < 0.0 && !NegativeOK;
		}

		/// <summary>
		/// The number in Text, or Default when Text holds none.
		/// </summary>
		public static int Parse(string Text, int Default)
		{
			return IntTryParse(NotNullTrimmed(Text), out int value) ? value : Default;
		}

		/// <summary>
		/// The number in Text, or Default when Text holds none (or holds 0 and NonZero is set).
		/// </summary>
		public static double Parse(string Text, double Default, bool NonZero = false)
		{
			if (!DoubleTryParse(NotNullTrimmed(Text), out double value) || (NonZero && value == 0))
			{
				return Default;
			}
			return value;
		}

		/// <summary>
		/// The enum value named by Value (any case), or Default.
		/// </summary>
		public static T ParseEnum<T>(string Value, T Default) where T : struct
		{
			return Enum.TryParse(NotNullTrimmed(Value), true, out T result) ? result : Default;
		}

		/// <summary>
		/// The enum value named by Value (any case); throws when there is none.
		/// </summary>
		public static T ParseEnum<T>(string Value)
		{
			return (T)Enum.Parse(typeof(T), NotNullTrimmed(Value), true);
		}

		/// <summary>
		/// "3.8" gives 3.8; of "3.8.1" only major and minor count. 0 when unreadable.
		/// </summary>
		public static double ParseVersion(string Version)
		{
			string[] parts = NotNullTrimmed(Version).Split('.');
			string majorminor = parts.Length > 1 ? parts[0] + "." + parts[1] : parts[0];

			return DoubleTryParse(majorminor, out double value, true) ? value : 0.0;
		}

		#endregion

		#region Strings

		public static string NotNull(string Text)
		{
			return Text ?? "";
		}

		public static string NotNullTrimmed(string Text)
		{
			return NotNull(Text).Trim();
		}

		/// <summary>
		/// Text trimmed, or null when it is blank.
		/// </summary>
		public static string TrimmedOrNull(string Text)
		{
			return string.IsNullOrWhiteSpace(Text) ? null : Text.Trim();
		}

		/// <summary>
		/// Turns every line break into the system's newline and return.
		/// </summary>
		public static string TranslateNewlineAndReturn(string Text)
		{
			return NotNull(Text).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
		}

		/// <summary>
		/// Drops accents and any other character outside ASCII: "Zürich" gives "Zurich".
		/// </summary>
		public static string UnicodeToASCIIString(string Text)
		{
			var ascii = new StringBuilder();

			foreach (char ch in NotNull(Text).Normalize(NormalizationForm.FormD))
			{
				if (ch < 128)
				{
					ascii.Append(ch);
				}
			}
			return ascii.ToString();
		}

		public static string Base64Encode(string Text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(Text));
		}

		public static string Base64Decode(string Base64Text)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(Base64Text));
		}

		public static bool IsBase64String(string Text)
		{
			if (string.IsNullOrEmpty(Text) || Text.Length % 4 != 0)
			{
				return false;
			}
			try
			{
				Convert.FromBase64String(Text);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		/// <summary>
		/// Type, message and stack of an exception and of its inner exceptions, each one indented further.
		/// </summary>
		public static string ExceptionString(Exception ex, string Indent = "")
		{
			if (ex == null)
			{
				return Indent + "(no exception)";
			}

			string text = Indent + ex.GetType().FullName + ": " + ex.Message;

			if (ex.StackTrace != null)
			{
				text += "\n" + Indent + ex.StackTrace.Replace("\n", "\n" + Indent);
			}
			if (ex.InnerException != null)
			{
				text += "\n" + Indent + "Inner exception:\n" + ExceptionString(ex.InnerException, Indent + "    ");
			}
			return text;
		}

		/// <summary>
		/// Writes Msg to the console and returns it, so it can be logged too.
		/// </summary>
		public static string WriteToConsole(string Msg)
		{
			Console.WriteLine(Msg);
			return Msg;
		}

		/// <summary>
		/// Localized text of the entry whose Ob is Ob, or "".
		/// </summary>
		public static string StringFromOb(TextObjectTip[] InList, object Ob)
		{
			TextObjectTip found = InList.FirstOrDefault(tot => Equals(tot.Ob, Ob));

			return found == null ? "" : UILocalization.GetString(found.Text);
		}

		/// <summary>
		/// Key of the entry whose Value is Value, or "".
		/// </summary>
		public static string StringFromValue(KeyValue[] InList, int Value)
		{
			int idx = KeyValue.FindByValue(InList, Value);

			return idx < 0 ? "" : InList[idx].StringKey;
		}

		#endregion

		#region Lists

		/// <summary>
		/// Adds Item unless InList holds it already; true when it was added.
		/// </summary>
		public static bool EnsureInList<T>(List<T> InList, T Item)
		{
			if (InList.Contains(Item))
			{
				return false;
			}
			InList.Add(Item);
			return true;
		}

		/// <summary>
		/// As EnsureInList, making the list first when it is null.
		/// </summary>
		public static bool EnsureInList<T>(ref List<T> InList, T Item)
		{
			if (InList == null)
			{
				InList = new List<T>();
			}
			return EnsureInList(InList, Item);
		}

		public static void EnsureInList<T>(List<T> InList, List<T> Items)
		{
			foreach (T item in Items)
			{
				EnsureInList(InList, item);
			}
		}

		/// <summary>
		/// True when InList holds Fluid or a fluid of its dilution family.
		/// </summary>
		public static bool ContainsRelated(List<Fluid> InList, Fluid Fluid)
		{
			return InList != null && InList.Any(f => f.IsRelated(Fluid));
		}

		/// <summary>
		/// "1,2,3" (as saved in files) to a list; null when blank or not all numbers.
		/// </summary>
		public static List<int> StringToIntList(string Text)
		{
			if (string.IsNullOrWhiteSpace(Text))
			{
				return null;
			}

			var list = new List<int>();

			foreach (string item in Text.Split(','))
			{
				if (!IntTryParse(item.Trim(), out int value, true))
				{
					return null;
				}
				list.Add(value);
			}
			return list;
		}

		public static string IntListToString(List<int> InList)
		{
			return InList == null ? "" : string.Join(",", InList.Select(i => i.ToString(CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// A list for reading: "1, 2, 3".
		/// </summary>
		public static string FormatAsString(List<int> InList)
		{
			return InList == null ? "" : string.Join(", ", InList);
		}

		#endregion

		#region Coordinates

		/// <summary>
		/// Row name from a 0-based row: 0 is "A", 25 "Z", 26 "AA", 31 "AF".
		/// </summary>
		public static string RowLetters(int Row)
		{
			string letters = "";

			do
			{
				letters = (char)('A' + Row % 26) + letters;
				Row = Row / 26 - 1;
			} while (Row >= 0);

			return letters;
		}

		/// <summary>
		/// Well name from 0-based row and column: "A1", or "A-1" for ROW_COLUMN_SEPARATED.
		/// </summary>
		public static string WellCoord(int Row, int Col, WellCoordFormatting Format = WellCoordFormatting.TEXT_A1)
		{
			string separator = Format == WellCoordFormatting.ROW_COLUMN_SEPARATED ? "-" : "";

			return RowLetters(Row) + separator + (Col + 1).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Plate (1-based) and well for debug output: "P1:A1".
		/// </summary>
		public static string DebugPlateWellCoord(int Plate, int Row, int Col)
		{
			return "P" + (Plate + 1) + ":" + WellCoord(Row, Col);
		}

		/// <summary>
		/// A pair for log output: "8, 12".
		/// </summary>
		public static string Coord(double X, double Y)
		{
			return X + ", " + Y;
		}

		public static string RC(int Row, int Col)
		{
			return "R" + Row + "C" + Col;
		}

		public static string PRC(int Plate, int Row, int Col)
		{
			return "P" + Plate + RC(Row, Col);
		}

		/// <summary>
		/// Plate, row and column packed in one int (a byte each for row and column); sorts by plate, row, column.
		/// </summary>
		public static int MakePRC(int Plate, int Row, int Col)
		{
			return (Plate << 16) | MakeRC(Row, Col);
		}

		public static void SplitPRC(int PRC, out int Plate, out int Row, out int Col)
		{
			Plate = GetP(PRC);
			SplitRC(PRC & 0xFFFF, out Row, out Col);
		}

		public static int GetP(int PRC)
		{
			return PRC >> 16;
		}

		public static int MakeRC(int Row, int Col)
		{
			return (Row << 8) | Col;
		}

		public static void SplitRC(int RC, out int Row, out int Col)
		{
			Row = (RC >> 8) & 0xFF;
			Col = RC & 0xFF;
		}

		#endregion

		#region Dates

		/// <summary>
		/// "2012-05-18T16:49:30.525", with the offset from UTC when WithTimeZone.
		/// </summary>
		public static string FormatXMLDateAndTime(DateTime Time, bool WithTimeZone)
		{
			return Time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff" + (WithTimeZone ? "zzz" : ""), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "2012-05-18 16.49.30": sorts by time and can stand in a file name.
		/// </summary>
		public static string FormatSortableDateAndTime(DateTime Time)
		{
			return Time.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "2012-05-18 16:49:30.525".
		/// </summary>
		public static string FormatGeekDateAndTime(DateTime Time)
		{
			return Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}

		public static string TimeZone()
		{
			return TimeZoneInfo.Local.DisplayName;
		}

		#endregion
	}
}
