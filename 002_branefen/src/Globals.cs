using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace branefen
{
    /// <summary>
    /// The program's shared state: settings that Persist saves, the parse state, the data read from
    /// the reader and from the dispenser's report, and the working state of the merge.
    /// </summary>
    public static class Globals
    {
        #region Persisted settings

        public static string DataFolder = "";
        public static string OutputFolder = "";
        public static string ALDANIXFolder = "";
        public static LayoutOpts LayoutType = LayoutOpts.Grid;
        public static DelimOpts DelimiterType = DelimOpts.Regional;
        /// <summary>
        /// Never null: the options and the save call ToString on it.
        /// </summary>
        public static string CustomDelimiter = "";
        public static FormatOpts NumberFormatType = FormatOpts.Regional;
        /// <summary>
        /// Never null: the options read its list separator and the save writes its name.
        /// </summary>
        public static CultureInfo CustomCulture = CultureInfo.CurrentCulture;
        public static int PlateRows, PlateCols, HeaderRows, HeaderCols, GapRows;
        public static OutFormatOpts OutFormat = OutFormatOpts.Table;
        public static OutByRowsOrColsOpts OutByRowsOrCols = OutByRowsOrColsOpts.Rows;
        public static bool DeRandomize, Condense;
        public static bool ConcentrationOut = true, VolumeOut = true;

        #endregion

        #region Parse state

        public static char ReaderDelimiter = ',', RegionalDelimiter = ',', ParseDelimiter = ',';
        public static CultureInfo ReaderCulture = CultureInfo.CurrentCulture;
        public static CultureInfo ParseCulture = CultureInfo.CurrentCulture;
        public static IEnumerable<CultureInfo> Cultures;

        #endregion

        #region App info

        public static string SoftwareVersion = "";
        public static string Copyright = "";

        #endregion

        #region Data

        /// <summary>
        /// Reader cells by MakeWideRC(row, col), 0-based data coordinates.
        /// </summary>
        public static Dictionary<int, ReaderTokenData> ReaderData = new Dictionary<int, ReaderTokenData>();
        public static Dictionary<int, Fluid> Fluids = new Dictionary<int, Fluid>();
        public static ObservableCollection<Plate> Plates = new ObservableCollection<Plate>();
        /// <summary>
        /// Wells of the report by MakePRC(plate, row, col), all 0-based.
        /// </summary>
        public static Dictionary<int, Detail> ProtocolData = new Dictionary<int, Detail>();
        public static string ProtocolSWVersion = "";
        public static int ProtocolSWVersionNumber;
        public static Plate ProtocolPlate;

        #endregion

        #region Working state

        public static bool HighlightValid;
        public static int SelectRows, SelectCols;
        public static List<Detail> PlateDetail = new List<Detail>();
        public static List<int> PlateFluidIDs = new List<int>();
        public static bool Randomized;
        public static int ReaderDataCount, BackfillCount;

        #endregion

        #region Settings parsers (read back what Persist writes with ToString)

        public static LayoutOpts ParseLayoutOpt(string Value)
        {
            return ParseOpt(Value, LayoutOpts.Grid);
        }

        public static DelimOpts ParseDelimOpt(string Value)
        {
            return ParseOpt(Value, DelimOpts.Regional);
        }

        public static FormatOpts ParseFormatOpt(string Value)
        {
            return ParseOpt(Value, FormatOpts.Regional);
        }

        public static OutFormatOpts ParseOutFormatOpt(string Value)
        {
            return ParseOpt(Value, OutFormatOpts.Table);
        }

        public static OutByRowsOrColsOpts ParseOutByRowsOrColsOpt(string Value)
        {
            return ParseOpt(Value, OutByRowsOrColsOpts.Rows);
        }

        /// <summary>
        /// The culture named by Value; the current culture when the name is unknown.
        /// </summary>
        public static CultureInfo ParseCultureOpt(string Value)
        {
            try
            {
                return CultureInfo.GetCultureInfo(Value.Trim());
            }
            catch (ArgumentException)
            {
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// The member named by Value (any case); Default for text that names none.
        /// </summary>
        private static T ParseOpt<T>(string Value, T Default) where T : struct
        {
            T result;
            return Enum.TryParse(Value.Trim(), true, out result) ? result : Default;
        }

        #endregion

        /// <summary>
        /// The specific cultures, by display name, for the region choices.
        /// </summary>
        public static void CreateCultureList()
        {
            Cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures).OrderBy(ci => ci.DisplayName).ToList();
        }

        public static void GetAssemblyVersionInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            SoftwareVersion = "Version " + version.Major + "." + version.Minor + "." + version.Build;
            Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        }

        /// <summary>
        /// Key of a reader cell; rows and columns may each run past 255.
        /// </summary>
        public static int MakeWideRC(int Row, int Col)
        {
            return (Row << 16) | Col;
        }

        public static int MakePRC(int Plate, int Row, int Col)
        {
            return Bridelor.Utils.MakePRC(Plate, Row, Col);
        }

        public static bool HasConc(int FluidID)
        {
            return Fluids[FluidID].HasConc;
        }

        public static bool IsBackfill(int FluidID)
        {
            return Fluids[FluidID].IsBackfill;
        }

        /// <summary>
        /// "A1" from a 0-based row and column.
        /// </summary>
        public static string WellCoord(int Row, int Col)
        {
            return Bridelor.Utils.WellCoord(Row, Col);
        }

        public static string RowLetter(int Row)
        {
            return Bridelor.Utils.RowLetters(Row);
        }

        /// <summary>
        /// "#RRGGBB" for a spreadsheet style.
        /// </summary>
        public static string RGBString(Color Color)
        {
            return "#" + Color.R.ToString("X2") + Color.G.ToString("X2") + Color.B.ToString("X2");
        }

        /// <summary>
        /// Opens a document from the user's program folder with the program Windows assigns to it.
        /// </summary>
        public static void OpenDocumentUsingStart(string FileName)
        {
            string path = MainWindow.UserApplicationFolder + "\\" + FileName;
            try
            {
                Process.Start(path);
            }
            catch
            {
                MessageBox.Show("Cannot open document:\n" + path, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
