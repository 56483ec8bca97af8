/*
 * Builds report output for a run from static state held by the partial class Reports: run settings
 * such as protocol path, label, device details and notes, and collected contents such as fluids,
 * cassettes, dispensed heads and events. The row helpers switch on the current RType, so one call
 * writes an Excel XML cell, a CSV or QUANT field, a PDF cell or an XPS print cell. The print
 * helpers act only for PDF and PRINT. WriteSummary_start and WriteSummary_end bracket the summary
 * sheet. The WriteDataReport_ methods emit the data XML piece by piece inside a Report element
 * that they open but never close, so the caller must call them in order and finish the document.
 * GenerateCountedCellSamplesZip bundles the reports and cell sample files into one archive.
 */
using System;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Media.Media3D;
using System.Security;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Windows.Documents;
using System.Linq;
using log4net;
using System.Security.Cryptography;

namespace Bridelor
{
    public static partial class Reports
    {
        static private List<ReportPlateInfo> PlateInfo = new List<ReportPlateInfo>();
        static private Dictionary<int, int> OriginalRC = new Dictionary<int, int>();
        static private Dictionary<int, List<int>> MetaIDs = new Dictionary<int, List<int>>();
        static int last_PRC = -1;
        static private WellMetaDataInfo last_wmdi = null;

        static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        
        /// <summary>
        /// Holds every report type except PRINT.
        /// </summary>
        static ReportTypes[] FilterTypes = { ReportTypes.EXCEL_XML, ReportTypes.CSV, ReportTypes.PDF, ReportTypes.QUANT, ReportTypes.DATA_XML };
        // Report creation or update settings
        static string ProtocolPath = "";
        static bool ModifiedProtocol = false;
        static string Label = "";
        static bool Simulated = false;
        static string DeviceType = "";
        static string DeviceSN = "";
        static string DeviceID = "";
        public static string Notes = "";
        // Report contents
        static bool IncludesBulkCells = false;
        static bool IncludesCountedCells = false;
        static bool IncludesCounts = false;
        public static List<Fluid> ReportFluidsByListOrder = null;
        /// <summary>
        /// Fluids placed by dispense index. FindHeadData and the data XML writer index into this
        /// list directly, so it must be set before they run.
        /// </summary>
        public static List<Fluid> ReportFluidsByDispenseIdx = null;
        static Dictionary<int, string> FluidNotesByDispenseIdx = new Dictionary<int, string>();
        public static List<int> BackfillDispenseIdxList = null;
        /// <summary>
        /// Parallel to ReportFluidsByDispenseIdx: entry i holds the load and dispense volumes for
        /// the fluid with dispense index i.
        /// </summary>
        static FluidReportData[] FluidDataByDispenseIdx = null;
        static Dictionary<long, WellReportData> WellData = new Dictionary<long, WellReportData>();
        static List<ReportEvent> Events = new List<ReportEvent>();
        /// <summary>
        /// One entry per head fill. The data XML writes these in list order, and FindHeadReportData
        /// searches them.
        /// </summary>
        public static List<HeadReportData> DispensedHeads = new List<HeadReportData>();
        public static List<HeadReportDataEx> HeadData = new List<HeadReportDataEx>();

        /// <summary>
        /// Keyed by cassette index. That key becomes the Index attribute of each Cassette element
        /// in the data XML.
        /// </summary>
        public static Dictionary<int, CassetteReportData> CassetteData = new Dictionary<int, CassetteReportData>();
        static List<Revision> Revisions = new List<Revision>();
        static Dictionary<int, Meta> MetaData = new Dictionary<int, Meta>();

        #region internal classes
        /// <summary>
        /// Metadata gathered for one well. The flags at the end mark conditions found while merging
        /// the well's entries.
        /// </summary>
        private class WellMetaDataInfo
        {
            public string sample;
            public BridelorColor sample_color;
            public string biogroup;
            public double sample_qty;
            public string comment;
            public string pcr_comment;
            public List<string> targets = new List<string>();
            public List<BridelorColor> target_colors = new List<BridelorColor>();
            public List<PCRReporters> reporters = new List<PCRReporters>();
            public List<PCRQuenchers> quenchers = new List<PCRQuenchers>();
            public PCRTasks pcr_task;
            public bool multiple_samples = false;
            public bool duplicate_reporter = false;
            public bool no_target = false;
            public bool no_sample_in_std = false;
        };
        /// <summary>
        /// A row model with loaded and dispensed volumes as display strings and a head count.
        /// </summary>
        public class UsedFluid { public Fluid f { get; set; } public string loaded { get; set; } public string dispensed { get; set; } public int heads { get; set; } }
        #endregion

        /// <summary>
        /// One report to produce or copy: its type, its file path and an optional extra object.
        /// GenerateCountedCellSamplesZip copies the file named by ReportPath into the sample
        /// archive.
        /// </summary>
        public class ReportInfo
        {
            public ReportTypes RType;
            public string ReportPath;
            public object Extra;

            public ReportInfo(ReportTypes RType, string ReportPath, object Extra = null)
            {
                this.RType = RType;
                this.ReportPath = ReportPath;
                this.Extra = Extra;
            }
        }

        enum DateTimeFormat { TimeWithFractionalSec, TimeWithTenths, DateOnly, TimeOnly, DateAndTime }
        public enum ReportTypes { EXCEL_XML, CSV, PDF, QUANT, DATA_XML, PRINT };
        enum StandardSheets
        {
            Concentration, Volume, Time, DispTime, DispErr, MinTemp, MaxTemp,
            Pulses, Drops, NoDispConcentration, NoDispVolume, TargetVol, Mask,
            PulsesPerBurst, PeaksPerBurst, CellsPerBurst, QualityPerBurst,
            TotalPeaks, TotalCellsDesired, TotalCellsDispensed, TotalCellQuality
        };

        public enum StyleHAlign { Center, Left, Right };
        public enum StyleVAlign { Top, Center, Bottom };


        #region Top Level Report Methods

        /// <summary>
        /// pct is a fraction. Excel receives it unscaled with a percent style so the spreadsheet
        /// scales it. CSV and QUANT write it rounded to 3 places. PDF and PRINT multiply by 100
        /// before rounding, so 0.12345 goes to Excel as 0.12345 and is rounded from 12.345 for PDF.
        /// Only QUANT formats with the invariant culture, so CSV uses the machine's decimal
        /// separator.
        /// </summary>
        static void PercentRowCell(int col, double pct)
        {
            switch(RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelNumberCell(xwriter, col, pct.ToString(CultureInfo.InvariantCulture), (int)PDF.Style.Percent);
                    break;
                case ReportTypes.CSV:
                    CSV.AddNumberRowData(swriter, Utils.Round(pct, 3).ToString(), col);
                    break;
                case ReportTypes.QUANT: 
                    CSV.AddNumberRowData(swriter, Utils.Round(pct, 3).ToString(CultureInfo.InvariantCulture), col);
                    break;
                case ReportTypes.PDF: 
                    PDF.AddNumberRowData(col, Utils.Round(pct * 100.0, 3).ToString(), (int)PDF.Style.Percent);
                    break;
                case ReportTypes.PRINT: 
                    XPS.AddNumberRowData(col, Utils.Round(pct * 100.0, 3).ToString(), (int)XPS.Style.Percent);
                    break;
            }
        }

        /// <summary>
        /// For Excel the value is always written as an XML date/time, and the format only picks a
        /// cell style, unless the caller passed style 0 or above. For every other type the format
        /// picks a .NET format string and s carries the text. "d" and "T" are the current culture's
        /// short date and long time patterns. style reaches only the Excel, PDF and PRINT writers.
        /// raw is used only for Excel.
        /// </summary>
        static void DateTimeRowCell(int col, DateTime data, DateTimeFormat format, int style = -1, bool raw = false)
        {
            string s="";
            if ( RType == ReportTypes.EXCEL_XML )
            {
                if ( style < 0 ) switch ( format )
                {
                    case DateTimeFormat.TimeWithFractionalSec:
                    case DateTimeFormat.TimeWithTenths:
                        style = (int)Style.TimeWithMs; break;
                    case DateTimeFormat.DateOnly:
                        style = (int)Style.DateOnly; break;
                    case DateTimeFormat.TimeOnly:
                        style = (int)Style.TimeOnly; break;
                    case DateTimeFormat.DateAndTime:
                        style = (int)Style.DateAndTime; break;
                }
            }
            else switch ( format )
            {
                case DateTimeFormat.TimeWithFractionalSec:
                    s = data.ToString(Globals.TimeWithMsFormat); break;
                case DateTimeFormat.TimeWithTenths:
                    s = data.ToString(Globals.TimeWithTenthsFormat); break;
                case DateTimeFormat.DateOnly:
                    s = data.ToString("d"); break;
                case DateTimeFormat.TimeOnly:
                    s = data.ToString("T"); break;
                case DateTimeFormat.DateAndTime:
                    s = data.ToString(); break;
            }
            switch (RType)
            {
                case ReportTypes.EXCEL_XML:
                    XML.ExcelDateTimeCell(xwriter, col, Utils.FormatXMLDateAndTime(data, false), style, raw); 
                    break;
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                    // The last argument is true only for QUANT, which gives that output its own
                    // field handling.
                    CSV.AddStringRowData(swriter, s, col, RType == ReportTypes.QUANT);
                    break;
                case ReportTypes.PDF: 
                    PDF.AddStringRowData(col, s, style); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.AddStringRowData(col, s, style); 
                    break;
            }
        }

        /// <summary>
        /// Images exist only in PDF and PRINT output. PDF takes a GDI Bitmap and PRINT takes a WPF
        /// BitmapImage, so callers pass both and other report types ignore the call.
        /// </summary>
        static void GraphicRowCell(int col, Bitmap bitmap, BitmapImage bitmapimage, int style = -1)
        {
            switch(RType)
            {
                case ReportTypes.PDF:
                    PDF.AddGraphicRowData(col, bitmap, style);
                    break;
                case ReportTypes.PRINT:
                    XPS.AddGraphicRowData(col, bitmapimage, style);
                    break;
            }
        }
        /// <summary>
        /// Closes the row opened by RowBegin in the current output format. For PDF and PRINT the
        /// argument passed is false.
        /// </summary>
        static void RowEnd()
        {
            switch (RType)
            {
                case ReportTypes.EXCEL_XML: 
                    XML.ExcelRowEnd(xwriter); 
                    break;
                case ReportTypes.CSV:
                case ReportTypes.QUANT:
                    CSV.RowEnd(swriter); 
                    break;
                case ReportTypes.PDF: 
                    PDF.RowEnd(false); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.RowEnd(false);
                    break;
            }

        }

        /// <summary>
        /// Writes the run header. The print path writes label/value lines. The spreadsheet path
        /// writes a three-column table (label, value, and an extra column that the start and end
        /// rows use for the time). The Label, device and notes rows appear only when those strings
        /// are not blank.
        /// </summary>
        static void WriteSummary_start()
        {
            if ( IsPrintOrPDF)
            {
                // Two signature lines and a blank line come before the header, only in printed
                // output and only when the global setting asks for them.
                if ( Globals.ReportPrintSigLines)
                {
                    PrintSignatureLine();
                    PrintSignatureLine();
                    BlankLine();
                }
            }
            else BeginSection(UILocalization.GetString("S.Report.SummarySheet", false), 0, -1, false, true, true);

            // Three column widths: label, value, and the time part of the start and end rows.
            ColumnDefsBegin();
            ColumnDef(100);
            ColumnDef(250);
            ColumnDef(100);
            ColumnDefsEnd();
            if (!IsPrintOrPDF) TableBegin();
            RowBegin();
            String label = UILocalization.GetString("S.Report.Protocol", false);
            if (IsPrintOrPDF) PrintLabeledText(label, ProtocolPath);
            else
            {
                StringRowCell(-1, label, (int)Style.BoldCenter);
                StringRowCell(-1, ProtocolPath, -1);
            }
            RowEnd();
            if (ModifiedProtocol)
            {
                RowBegin();
                label = UILocalization.GetString("S.Report.Modified", false);
                String val = UILocalization.GetString("S.Report.ModifiedDesc", false);

                if (IsPrintOrPDF) PrintLabeledText(label, val, Highlight: true);
                else
                {
                    StringRowCell(-1, label, GOLD_BOLD_CENTER_HEADER);
                    StringRowCell(-1, val, -1);
                }
                RowEnd();
            }

            if (!string.IsNullOrWhiteSpace(Label))
            {
                RowBegin();
                label = UILocalization.GetString("S.Label", false);
                if (IsPrintOrPDF) PrintLabeledText(label, Label);
                else
                {
                    StringRowCell(-1, label, (int)Style.BoldCenter);
                    StringRowCell(-1, Label, -1);
                }
                RowEnd();
            }
            label = UILocalization.GetString("S.Report.User", false);
            RowBegin();
            if (IsPrintOrPDF) PrintLabeledText(label, Environment.UserDomainName + "\\" + Environment.UserName);
            else
            {
                StringRowCell(-1, label, (int)Style.BoldCenter);
                StringRowCell(-1, Environment.UserDomainName + "\\" + Environment.UserName, -1);
            }
            RowEnd();
            RowBegin();
            label = UILocalization.GetString(Simulated ? "S.Report.Simulated" : "S.Report.Started", false);

            // A simulated run swaps the "Started" label for "Simulated" and highlights it in gold
            // in the spreadsheet. The printed line is always highlighted.
            if (IsPrintOrPDF) PrintLabeledText(label, StartTime.ToString(), Highlight: true);
            else
            {
                StringRowCell(-1, label, Simulated ? GOLD_BOLD_CENTER_HEADER : (int)Style.BoldCenter, false);
                DateTimeRowCell(-1, StartTime, DateTimeFormat.DateOnly);
                DateTimeRowCell(-1, StartTime, DateTimeFormat.TimeOnly);
            }
            RowEnd();
            RowBegin();
            // The completion row shows "Aborted" in a red header style when RunWasAborted is set,
            // and otherwise uses the WarningRedder style.
            label = UILocalization.GetString(RunWasAborted ? "S.Report.Aborted" : "S.Report.Completed", false);
            if (IsPrintOrPDF) PrintLabeledText(label, EndTime.ToString());
            else
            {
                StringRowCell(-1, label, RunWasAborted ? RED_BOLD_CENTER_HEADER : (int)Style.WarningRedder, false);
                DateTimeRowCell(-1, EndTime, DateTimeFormat.DateOnly);
                DateTimeRowCell(-1, EndTime, DateTimeFormat.TimeOnly);
            }

            RowEnd();
            TableEnd();
            Break();

            // SUMMARY CONDITIONS
            if (!IsPrintOrPDF) TableBegin();
            RowBegin();
            label = UILocalization.GetString("S.Report.Conditions", false);
            if (IsPrintOrPDF)
            {
                PrintText(label, FontSizes.XL, true);
                PrintSmallGap();
            }
            else
            {
                // The two null cells fill the other columns so the section heading spans a full
                // styled row.
                StringRowCell(-1, label, (int)Style.BoldCenter);
                StringRowCell(-1, null, (int)Style.BoldCenter);
                StringRowCell(-1, null, (int)Style.BoldCenter);
            }
            RowEnd();

            if (!string.IsNullOrWhiteSpace(DeviceType))
            {
                label = UILocalization.GetString("S.Report.DeviceType", false);
                if (IsPrintOrPDF)
                {
                    PrintLabeledText(label, DeviceType);
                }
                else
                {
                    RowBegin();
                    StringRowCell(-1, label, (int)Style.BoldCenter);
                    StringRowCell(-1, DeviceType, -1);
                    RowEnd();
                }
            }

            if (!string.IsNullOrWhiteSpace(DeviceSN))
            {
                label = UILocalization.GetString("S.Report.DeviceSN", false);
                if (IsPrintOrPDF)
                {
                    PrintLabeledText(label, DeviceSN);
                }
                else
                {
                    RowBegin();
                    StringRowCell(-1, label, (int)Style.BoldCenter);
                    StringRowCell(-1, DeviceSN, -1);
                    RowEnd();
                }
            }
            if (!string.IsNullOrWhiteSpace(DeviceID))
            {
                label = UILocalization.GetString("S.Report.DeviceID", false);
                if (IsPrintOrPDF)
                {
                    PrintLabeledText(label, DeviceID);
                }
                else
                {
                    RowBegin();
                    StringRowCell(-1, label, (int)Style.BoldCenter);
                    StringRowCell(-1, DeviceID, -1);
                    RowEnd();
                }
            }

            label = UILocalization.GetString("S.Report.SWVersion", false);
            String label2 = UILocalization.GetString("S.Report.TimeZone", false);
            // The print path returns here, after the software version and time zone lines.
            if (IsPrintOrPDF)
            {
                PrintLabeledText(label, Globals.SoftwareVersion);
                PrintLabeledText(label2, Utils.TimeZone());
                return;
            }

            RowBegin();
            StringRowCell(-1, label, (int)Style.BoldCenter);
            StringRowCell(-1, Globals.SoftwareVersion, -1);
            RowEnd();
            RowBegin();
            StringRowCell(-1, label2, (int)Style.BoldCenter);
            StringRowCell(-1, Utils.TimeZone(), -1);
            RowEnd();
        }
        #region ExportData
        /// <summary>
        /// Collects cell sample files from the report folder whose names start with the stem of the
        /// hardware's sample file name, skipping .zip files so an earlier archive is not packed
        /// again. If any are found, it copies every listed report and each sample into a temporary
        /// folder and zips that folder next to the reports. A failed copy is logged and skipped.
        /// Any other failure is logged and shown in a message box.
        /// </summary>
        public static void GenerateCountedCellSamplesZip()
        {
            string ZipFilePath = FullReportFileName(".zip", " Samples");

            try
            {
                DirectoryInfo sampleDir = new DirectoryInfo(Globals.ReportFolder);
                string fileToFind = Path.GetFileNameWithoutExtension(Device.Singleton.Hw.CountedCellSamplesFileName) + "*";
                FileInfo[] Files = sampleDir.GetFiles(fileToFind);

                int NumSamples = 0;
                foreach (FileInfo Fi in Files)
                    if (Fi.Extension != ".zip") NumSamples++;

                if (NumSamples > 0)
                {
                    string TempSampleFolder = Utils.CreateTemporaryFolder();

                    // copy all the reports with all the samples into a temp folder
                    foreach (ReportInfo RI in Reports.ReportList)
                    {
                        try
                        {
                            logger.Info("Copying cell report " + Path.GetFileName(RI.ReportPath) + " to sample folder");
                            Utils.CopyAFile(Path.GetFileName(RI.ReportPath), Globals.ReportFolder, TempSampleFolder);
                        }
                        catch (Exception exception)
                        {
                            logger.Error("Exception copying cell report file to sample folder");
                            logger.Error(exception.Message);
                        }
                    }

                    foreach (FileInfo Fi in Files)
                    {
                        if (Fi.Extension != ".zip")
                        {
                            try
                            {
                                logger.Info("Copying cell sample file " + Fi.Name + " to sample folder");
                                Utils.CopyAFile(Fi.Name, Globals.ReportFolder, TempSampleFolder);
                                // The original sample is deleted only after its copy returns. A
                                // copy that throws jumps to the catch first, so that sample stays
                                // in the report folder.
                                Fi.Delete();
                            }
                            catch (Exception exception)
                            {
                                logger.Error("Exception copying cell sample file to sample folder");
                                logger.Error(exception.Message);
                            }
                        }
                    }

                    // ZipFile.CreateFromDirectory throws if the target file exists, so an earlier
                    // archive of the same name is removed first.
                    if (File.Exists(ZipFilePath))
                        File.Delete(ZipFilePath);

                    System.IO.Compression.ZipFile.CreateFromDirectory(TempSampleFolder, ZipFilePath);

                    Utils.ClearAndRemoveTemporaryFolder();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception writing Cell Samples files to ZIP:\n" + Utils.ExceptionString(ex, ""));
                MessageBox.Show(ex.Message);
            }
        }
        #endregion
        
        /// <summary>
        /// Adds the free-text notes after the summary, only when Notes is not blank. Printed output
        /// uses a heading plus body text. Spreadsheets use a one-row table with the notes in a
        /// wrapping, top-aligned cell.
        /// </summary>
        static void WriteSummary_end()
        {
            if (!string.IsNullOrWhiteSpace(Notes))
            {
                Break();
                String label = UILocalization.GetString("S.Notes", false);
                if (IsPrintOrPDF)
                {
                    PrintText(label, FontSizes.XL, true);
                    PrintSmallGap();
                    PrintText(Notes, FontSizes.Large);
                }
                else
                {
                    TableBegin();
                    RowBegin();
                    StringRowCell(-1, label, BOLD_CENTERTOP_HEADER);
                    StringRowCell(-1, Notes, (int)Style.WrapTop, true);
                    RowEnd();

                    TableEnd();
                }
            }
        }

        /// <summary>
        /// Sets up the page header from the protocol file name without its extension and the start
        /// time. PDF starts the report here, while PRINT only stores the header, and other report
        /// types do nothing.
        /// </summary>
        static void StartPrintReport()
        {
            String sProtocolName = Path.GetFileNameWithoutExtension(ProtocolPath);
            String sDate = StartTime.ToString();
            switch (RType)
            {
                case ReportTypes.PDF: 
                    PDF.StartReport(sProtocolName, sDate); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.SetHeaderInfo(sProtocolName, sDate); 
                    break;
            }
        }
        static void PrintText(string Text, FontSizes Size = FontSizes.Normal, bool Bold = false)
        {
            switch (RType)
            {
                case ReportTypes.PDF: 
                    PDF.WriteText(Text, Size, Bold); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.WriteText(Text, Size, Bold); 
                    break;
            }
        }
        /// <summary>
        /// Printed labeled lines always use the Large font size, and the optional PreLabel goes
        /// before the label.
        /// </summary>
        static void PrintLabeledText(string Label, string Text, string PreLabel = null, bool Highlight = false)
        {
            switch (RType)
            {
                case ReportTypes.PDF: 
                    PDF.WriteLabeledText(Label, Text, PreLabel, FontSizes.Large, Highlight); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.WriteLabeledText(Label, Text, PreLabel, FontSizes.Large, Highlight);
                    break;
            }
        }
        static void PrintSmallGap()
        {
            switch (RType)
            {
                case ReportTypes.PDF: 
                    PDF.SmallGap(); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.SmallGap(); 
                    break;
            }
        }
        static void PrintSignatureLine()
        {
            switch (RType)
            {
                case ReportTypes.PDF: 
                    PDF.WriteSignatureLine(); 
                    break;
                case ReportTypes.PRINT: 
                    XPS.WriteSignatureLine(FontSizes.Small); 
                    break;
            }
        }
        
        /// <summary>
        /// Starts the XML document and opens the Report element, which is left open for the later
        /// WriteDataReport_ methods and the caller to fill and close. A simulated run writes a
        /// Simulated flag instead of the instrument and device ID.
        /// </summary>
        static void WriteDataReport_start(XmlWriter writer)
        {
            writer.WriteStartDocument();

            writer.WriteStartElement("Report");
            writer.WriteElementString("SWVersion", Globals.SoftwareVersion);
            // 3.0.ToString() yields "3", the format version readers see.
            writer.WriteElementString("FileVersion", 3.0.ToString());
            writer.WriteElementString("Protocol", ProtocolPath);
            writer.WriteElementString("User", Environment.UserDomainName + "\\" + Environment.UserName);
            if ( Simulated )
                writer.WriteElementString("Simulated", true.ToString(CultureInfo.InvariantCulture));
            else
            {
                if (!string.IsNullOrWhiteSpace(DeviceType))
                    writer.WriteElementString("Instrument", DeviceType);
                if (!string.IsNullOrWhiteSpace(DeviceID))
                    writer.WriteElementString("DeviceID", DeviceID);
            }

            writer.WriteElementString("StartTime", Utils.FormatXMLDateAndTime(StartTime, true));
            writer.WriteElementString("EndTime", Utils.FormatXMLDateAndTime(EndTime, true));
            
            // Aborted is written only when true, so a missing element means the run completed.
            if (RunWasAborted)
                writer.WriteElementString("Aborted", true.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Each fluid is written with its position in ReportFluidsByDispenseIdx, so the XML fluid
        /// order and numbering follow dispense index.
        /// </summary>
        static void WriteDataReport_notes_and_fluids(XmlWriter writer)
        {
            if (!string.IsNullOrWhiteSpace(Notes))
                writer.WriteElementString("Notes", Notes);

            writer.WriteStartElement("Fluids");

            for (int f = 0; f < ReportFluidsByDispenseIdx.Count; f++)
                ReportFluidsByDispenseIdx[f].WriteToXML(writer, 0, f, true);

            writer.WriteEndElement();

        }
        /// <summary>
        /// Writes the Cassettes list in dictionary order, then one DispenseHead per entry in
        /// DispensedHeads. Volumes are added only when FindHeadData finds a matching entry, and
        /// Notes only for a note other than None.
        /// </summary>
        static void WriteDataReport_cassettes_and_heads(XmlWriter writer)
        {
            writer.WriteStartElement("Cassettes");
            foreach (KeyValuePair<int, CassetteReportData> kvp in CassetteData)
            {
                writer.WriteStartElement("Cassette");
                writer.WriteAttributeString("Index", kvp.Key.ToString());
                writer.WriteElementString("Type", kvp.Value.CassetteType.DHType.ToString());
                if (!string.IsNullOrEmpty(kvp.Value.ID))
                    writer.WriteElementString("ID", kvp.Value.ID);
                writer.WriteEndElement();          // each cassette
            }

            writer.WriteEndElement();

            writer.WriteStartElement("DispenseHeads");
            foreach (HeadReportData hrd in DispensedHeads)
            {
                writer.WriteStartElement("DispenseHead");
                writer.WriteAttributeString("Type", hrd.CassetteType.DHType.ToString());
                writer.WriteAttributeString("Cassette", hrd.CassetteIdx.ToString());
                writer.WriteAttributeString("Head", hrd.HeadIdx.ToString());
                writer.WriteAttributeString("Fluid", hrd.FluidDispenseIdx.ToString());
                HeadData hd = FindHeadData(hrd);
                if (hd != null)
                {
                    writer.WriteElementString("LoadVolume", hd.VolumeLoaded.ToString());
                    writer.WriteElementString("DispenseVolume", hd.VolumeDispensed.ToString());
                }
                if (hrd.Note != DISPENSE_NOTE.None)
                    writer.WriteElementString("Notes", Note(hrd.Note));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
        #endregion

        /// <summary>
        /// Gives the 1-based number shown in fluid tables: Idx 0 becomes "1".
        /// </summary>
        static string FluidTableIndexAsString(Fluid f)
        {
            return (f.Idx + 1).ToString();
        }
        /// <summary>
        /// Returns the first head record for that cassette and head, or null if none matches.
        /// </summary>
        public static HeadReportData FindHeadReportData(int cassette_idx, int head_idx)
        {
            return DispensedHeads.FirstOrDefault(dh => dh.CassetteIdx == cassette_idx && dh.HeadIdx == head_idx);
        }
        /// <summary>
        /// Looks up a head's volumes for the fluid it dispensed. The key is CassetteIdx * 10 +
        /// HeadIdx, so cassette 2 head 3 gives 23, and Loaded must be filled with keys built the
        /// same way. FluidDispenseIdx must be a valid index into both per-fluid collections. A
        /// missing key returns null.
        /// </summary>
        private static HeadData FindHeadData(HeadReportData hrd)
        {
            Fluid f = ReportFluidsByDispenseIdx[hrd.FluidDispenseIdx];
            Dictionary<int, HeadData> hd = FluidDataByDispenseIdx[hrd.FluidDispenseIdx].Loaded;
            int head_id = hrd.CassetteIdx * 10 + hrd.HeadIdx;
            HeadData dd = null;
            hd.TryGetValue(head_id, out dd);
            return dd;
        }

        /// <summary>
        /// Only UserCancelled has text, and Short selects the short lowercase resource. Every other
        /// note gives an empty string.
        /// </summary>
        private static string Note(DISPENSE_NOTE note, bool Short = false)
        {
            string sresource = null;
            if (note == DISPENSE_NOTE.UserCancelled)
                sresource = Short ? "S.Cancelled_lc" : "S.Report.NoteCancelled";
            if (sresource != null)
                return UILocalization.GetString(sresource, false);
            else return "";
        }
    }
}
