/*
 * Application-wide static state: identity strings, user defaults for fluids, reports, cassettes
 * and colours, references to the main windows, the current protocol and the feature-flag list.
 * InitializeFeatures fills Properties.Features either from the database or from hard-coded
 * defaults, and FeatureEnabled answers later lookups against that list. SetCurrentProtocol is the
 * only writer of CurrentProtocol; it disconnects the old protocol, queues ProtocolChange and
 * FluidModeChange through SendGlobalEvent, and clears undo history. SendGlobalEvent posts to the
 * application dispatcher, so subscribers to EventHandlers run later on that dispatcher's thread.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using System.Windows.Controls;
using log4net.Appender;
using static System.Windows.Clipboard;
using System.Windows.Threading;
using Bridelor.FluidPlateEditor;
using System.Windows.Media.Effects;


namespace Bridelor
{
    /// <summary>
    /// Every member is static and shared by the whole process, and nothing here takes a lock, so a
    /// reader on any thread sees whatever the last writer stored.
    /// </summary>
    public static class Globals
    {
        public static string ThisAppAbbreviation = "dispenser";
        public static string ThisAppDataFolder = "Dispenser";
        public static bool CONSOLE_TRACE = true;
        /// <summary>
        /// InitializeFeatures passes OEM and PLATFORM to the feature database as its keys, so
        /// changing them before that call changes which feature set loads.
        /// </summary>
        public static string PLATFORM = "D100";
        public static string OEM = "GARLARIO";
        public static string ListSeparator = ",";
        /// <summary>
        /// These time formats start empty and stay so until they are assigned.
        /// </summary>
        public static string TimeWithMsFormat = String.Empty;
        public static string TimeWithTenthsFormat = String.Empty;
        public static string ExcelTimeWithTenthsFormat = String.Empty;
        static public bool ForceSimulate = false;
        /// <summary>
        /// Thickness is a struct. A local copied from this field is independent, but writing a
        /// member through Globals.ZeroThickness changes the shared value.
        /// </summary>
        public static Thickness ZeroThickness = new Thickness(0, 0, 0, 0);

        static public VisualMultiPlate MultiPlate;
        static public MainLeftColumn LeftCol;
        static public TitrationWindow TitrationWindow;

        /// <summary>
        /// The setter is private, so other code can change the current protocol only through
        /// SetCurrentProtocol, which also handles the disconnect, the events and the undo history.
        /// </summary>
        static public Protocol CurrentProtocol { get; private set; }

        /// <summary>
        /// Returns null whenever no protocol is current, through the null-conditional access, so
        /// callers must check before iterating.
        /// </summary>
        static public List<Plate> CurrentPlates
        {
            get
            {
                return CurrentProtocol?.PlateList;
            }
        }

        static public FluidPlateEditor.Editor FluidPlateEditorWindow;
        static public WellPlate DefaultWellPlate;

        static public int simcount = 0;


        /// <summary>
        /// A single shared instance created when the type is initialised; InitializeFeatures and
        /// FeatureEnabled both go through it.
        /// </summary>
        static public GlobalProperties Properties = new GlobalProperties();

        public static void Report_Exception(Exception ex, Errors bridelor_error)
        {
        }


        #region debugging mode properties
        static public int DebugLevel = 0;
        static public string DebugSpecial = "";
        static public bool PauseDemoMode = false;//semi-automatic demo
        static public int SecondsForEachStepDemoMode = 3000;//milliseconds
        static public bool ScreenshotMode = false;//screenshot demo
        /// <summary>
        /// InitializeFeatures reads AccessLevel for some hard-coded defaults, so it must be set
        /// before that call. A later change does not update features that were already added.
        /// </summary>
        static public AccessLevels AccessLevel = AccessLevels.Normal;
        static public bool AcumenEnabled = false;
        static public double DefaultDMSOLimit;
        static public bool DefaultShakePerFluid;
        static public int DefaultShakeDuration;
        static public bool DefaultShakePerWell;
        static public double DefaultShakeThreshold;
        static public bool DefaultPrioritizeSurfactantFreeCassettes;

        static public CellDispenseStrategy DefaultCellDispenseStrategy;
        static public bool DefaultDisplayCellPeakVolumeGraph;

        static public double DefaultCellFluidEstMult;
        static public double DefaultPeakConcAllowedVariation;
        static public double MinimumCellDispenseVolume;
        static public double DefaultCellConcentration;

        static public BackfillOrders DefaultBackfillOrder;

        public static double SoftwareVersionNumber = 0;
        public static double LastSoftwareVersionNumber = 0;
        public static string SoftwareVersion = "";
        
        public static string SoftwareVersionPlus => SoftwareVersion + (string.IsNullOrWhiteSpace("")?"":" ");

        public static string BuildVersion = "";
        public static bool IsBeta = false;
        public static bool IsReleaseCandidate = false;
        public static string Copyright = "";
        public static bool AppCompiledDebug = false;
        public static bool UpdateAvailable = false;

        public const string EULAFilename = "EULA.rtf";

        /// <summary>
        /// Each member is spelled the same as one hard-coded feature name below. FeatureEnabled
        /// compares names as exact, case-sensitive strings.
        /// </summary>
        public enum FeatureFlags { CELL_DISPENSE, COUNTED_CELL, BEAD_CELL, BULK_CELL, 
            MULTI_COUNTED_CELL, SHOW_OBSERVED_CELL_CONCENTRATION, CELL_MULTI_PLATE_DISPENSE,
            CELL_MULTI_PLATE_DISPENSE_WITH_PLATE_LIMIT, CELL_DISPENSE_STRATEGY_OVERRIDE,
            BETA_MASTER_MIX, D100_WELL_LIMIT_OVERRIDE, VISUAL_PLATE_NOTCH, 
            DEIONIZE_OPTION_FOR_SUBPLATE, PLATE_CHANGE_OPTION_FOR_SUBPLATE, 
            ONLINE_UPDATE_CHECK, GENERATE_DIAGNOSTIC_REPORT, USER_DEFINED_JUNKWELL, PROTEOMICS_FLUIDS,
            YUKON_SF_CASSETTES, DISABLE_SEFV_1_NL_DISPENSING }
        public static void InitializeFeatures()
        {

            // When the database load returns false, the defaults are appended to Features; when it
            // returns true, only the override flag is set. Nothing clears the list first, so a
            // second call appends again, and FeatureEnabled then answers from the first entry with
            // that name.
            if (dispense_db.LoadFeaturesFromDatabase(OEM, PLATFORM, Globals.Properties.Features) == false)
            {
                //hard code default features
                Globals.Properties.Features.Add(new Feature("YUKON_SF_CASSETTES", "YUKON surfactant free cassettes", (Globals.AccessLevel >= AccessLevels.Beta)));
                Globals.Properties.Features.Add(new Feature("PROTEOMICS_FLUIDS", "Proteomics fluids", true));
                Globals.Properties.Features.Add(new Feature("BETA_MASTER_MIX", "Beta master mix fluids", false));
                Globals.Properties.Features.Add(new Feature("CELL_DISPENSE", "Cell dispensing, General", true));
                Globals.Properties.Features.Add(new Feature("COUNTED_CELL", "Cell dispensing, Counted", true));
                Globals.Properties.Features.Add(new Feature("BEAD_CELL", "Bead dispensing, Counted", (Globals.AccessLevel >= AccessLevels.Service) ? true : false));
                Globals.Properties.Features.Add(new Feature("BULK_CELL", "Cell dispensing, Bulk", false));
                Globals.Properties.Features.Add(new Feature("MULTI_COUNTED_CELL", "Cell dispensing, Multiple cells per well", true));
                Globals.Properties.Features.Add(new Feature("SHOW_OBSERVED_CELL_CONCENTRATION", "Cell dispensing, show observed cell conc. per well", false));
                Globals.Properties.Features.Add(new Feature("CELL_MULTI_PLATE_DISPENSE", "Cell dispensing, Multiple plates per cassette", false));
                Globals.Properties.Features.Add(new Feature("CELL_MULTI_PLATE_DISPENSE_WITH_PLATE_LIMIT", "Cell dispensing, Multiple plates per cassette (limited to how many wells and plates have been used by a cassette", true));
                Globals.Properties.Features.Add(new Feature("CELL_DISPENSE_STRATEGY_OVERRIDE", "Cell dispensing, Strategy override", false));
                Globals.Properties.Features.Add(new Feature("USER_DEFINED_JUNKWELL", "User defined junkwells for counted cell", true));
                Globals.Properties.Features.Add(new Feature("D100_WELL_LIMIT_OVERRIDE", "Use of> 1536 wells with D100", (Globals.AccessLevel >= AccessLevels.Service) ? true : false));
                Globals.Properties.Features.Add(new Feature("DISABLE_SEFV_1_NL_DISPENSING", "Disable 1nl dispensing for SEFV", false));
                Globals.Properties.Features.Add(new Feature("VISUAL_PLATE_NOTCH", "Render plate with notch in upper left", false));
                Globals.Properties.Features.Add(new Feature("DEIONIZE_OPTION_FOR_SUBPLATE", "Toggle deionizing for custom sub-plates", true));
                Globals.Properties.Features.Add(new Feature("PLATE_CHANGE_OPTION_FOR_SUBPLATE", "Toggle plate change prompt for custom sub-plates", true));
                Globals.Properties.Features.Add(new Feature("ONLINE_UPDATE_CHECK", "Check online for software updates", false));
                Globals.Properties.Features.Add(new Feature("GENERATE_DIAGNOSTIC_REPORT", "Generate and save diagnostic report on some errors.", false));
        }
            else
            {
                // Records that the feature list came from the database rather than from the
                // defaults.
                FeatureFlagFileOverrideActivated = true;
            }
        }

        public static bool FeatureEnabled(string name)
        {
            // An unknown name, a null Properties or a null list all give false, so a feature
            // missing from the list counts as disabled. With the defaults loaded,
            // FeatureEnabled("BULK_CELL") also returns false.
            if ((Globals.Properties != null) && (Globals.Properties.Features != null))
            {
                Feature feature = Globals.Properties.Features.Find(f => f.Name == name);
                if (feature != null)
                {
                    return (feature.Enabled);
                }
            }

            return false;
        }

        public static bool FeatureFlagFileOverrideActivated = false;
        public static string FeatureFlagExpDate = "";

        /// <summary>
        /// Created during type initialisation, before InitializeFeatures first uses it.
        /// </summary>
        private static readonly DispenseDb dispense_db = new DispenseDb();


        public static bool AllowGxP = false;
        public static bool EnableHPFeatures = false;
        #endregion debugging mode properties

        #region default values

        //for new fluids
        public static double DefaultStockConcentration;
        public static Unit DefaultStockConcentrationUnit;
        public static bool DefaultDispenseByVol;

        //for conc ladders
        public static int ConcSignificant;
        public static int VolSignificant;
        public static int LgConcDecimals;
        public static int LgVolDecimals;
        public static bool SuppressRunHelpPanel;
        #endregion default values

        #region report properties
        public static bool ReportAutoSave;
        public static bool ReportNoSaveFail;
        public static bool ReportUseFixedName;
        public static string ReportFixedName;
        public static string LastUsedUnique;
        public static bool ReportOverwrite;
        public static ReportOverwriteModes ReportOverwriteMode;
        public static bool ReportExcelXML;
        public static bool ReportCSV;
        public static bool ReportPDF;
        public static bool ReportQuant;
        public static bool ReportDataXML;
        public static bool ReportPrintSigLines;
        public static bool ReportHistory;
        public static int ReportPageSize;
        public static bool ReportRoundData;
        public static int ReportRoundSigDig;
        public static bool ReportInclNoDispense;
        public static bool ReportAllWellsInTabDetail;
        public static string ProtocolFolder;
        public static string ReportFolder;
        #endregion report properties

        #region cassette properties
        public static bool DefaultUseBulkCassettes;
        public static bool DefaultUseSurfactantFreeCassettes;
        #endregion cassette properties

        #region confirmation prompts
        public static bool ShowLidPrompt;
        #endregion confirmation prompts

        #region printing properties
        static public bool ValidatePlateID;
        #endregion printing properties

        #region exporting properties
        static public bool SignPDFReports;
        static public bool AttachResultImage;
        public static bool ZoomCommandExecute;
        public static bool PublishImage;
        static public string PDFSignCertificate;
        #endregion exporting properties

        #region simulation properties
        public const double ShowDispensedBelowX = 20;
        #endregion simulation properties

        #region color properties
        public static Color AccentColor, AccentColorDark, AccentColorMedium, AccentColorLight,
            AccentColorPale, AccentColorPoint5, AccentColorPoint4, AccentColorPoint3,
            AccentColorPoint2, AccentColorPoint1, AccentColorPoint05;
        /// <summary>
        /// One effect object is shared by every element that uses it, so changing its properties
        /// changes them everywhere.
        /// </summary>
        public static DropShadowEffect DropShadow = new DropShadowEffect() { BlurRadius = 12, Opacity = 0.20, ShadowDepth = 4, Direction = 315 };
        //SolidColorBrushes
        public static SolidColorBrush AccentBrush, AccentBrushDark, AccentBrushMedium, AccentBrushLight,
            AccentBrushPale, AccentBrushPoint5, AccentBrushPoint4, AccentBrushPoint3,
            AccentBrushPoint2, AccentBrushPoint1, AccentBrushPoint05;
        public static SolidColorBrush TextLightBrush, TextNormalBrush, TextDimBrush, TextErrorBrush, TextErrorBrushDarker, HPBlueBrush;

        public static Brush WindowBackgroundBrush, WindowDarkerBackgroundBrush, DimmingBrush, OutlineBrush,
            StatusHighlightedBackgroundBrush, WarningBackgroundBrush;
        #endregion color properties

        public static BridelorColor BackfillColor = new BridelorColor(Color.FromRgb(96, 96, 96), true, "");
        public static SolidColorBrush ItemBackgroundBrush = new SolidColorBrush(Color.FromRgb(244, 244, 244));

        public static Dictionary<string, System.IO.MemoryStream> MemoryDetailDispenseSummary = new Dictionary<string, System.IO.MemoryStream>();

        /// <summary>
        /// Each KeyValue pairs a string key with an integer code. KeyValue.FindByValue turns a code
        /// back into an array index; for example, LogLins code 1 is index 1.
        /// </summary>
        public static KeyValue[] LogLins = new KeyValue[] { new KeyValue("S.Logarithmic", 0), new KeyValue("S.Linear", 1) };
        public static KeyValue[] SpacingList = new KeyValue[] { new KeyValue("S.HalfLog", 0), new KeyValue("S.ThirdLog", 1),
            new KeyValue("S.FourthLog", 2), new KeyValue("S.OneToTwo", 3), new KeyValue("S.OneToThree", 4),
            new KeyValue("S.OneToFour", 5), new KeyValue("S.OneToN", 6), new KeyValue("S.Linear", 7) };
        /// <summary>
        /// These codes are not in array order, so index and code differ: code 5 (Icon_Flow_SE_V_S)
        /// sits at index 3, and FindByValue(FlowPatterns, 5) returns 3.
        /// </summary>
        public static KeyValue[] FlowPatterns = new KeyValue[] { new KeyValue("Icon_Flow_NW_V_S", 1), new KeyValue("Icon_Flow_NE_V_S", 3),
            new KeyValue("Icon_Flow_SW_V_S", 7), new KeyValue("Icon_Flow_SE_V_S", 5), new KeyValue("Icon_Flow_NW_H_S", 0),
            new KeyValue("Icon_Flow_NE_H_S", 2), new KeyValue("Icon_Flow_SW_H_S", 6), new KeyValue("Icon_Flow_SE_H_S", 4) };
        public static KeyValue[] HiLoDirections = new KeyValue[] { new KeyValue("S.HighToLow", 0), new KeyValue("S.LowToHigh", 1) };

        #region system level settings


        static public double ScrollBarSize;

        #endregion
        static public int SimulationDelay;
     

        static public string SessionProtocolFolder;

        static public string SessionReportFolder;

        /// <summary>
        /// Pack URI prefix for bitmaps built as resources of this application; appending a file
        /// name forms the full resource URI.
        /// </summary>
        public const string BitmapURIPath = "pack://application:,,,/Resources/Bitmaps/";

        static public System.Windows.Application ThisApp;

        static public bool FullScreen;

        static public string AutoLoad;

        //vernier
        static public bool LoopRun;
        static public bool LoopBypassFirSys;

        static public bool DemoMode;
        static public bool DemoModeSimulating;

        public static Guid NullGUID = new Guid("{00000000-0000-0000-0000-000000000000}");

        static public DateTime LastStart = new DateTime();

        /// <summary>
        /// BuildNote is a string used to indicate a special build that needs to be called out
        /// </summary>
        public static string BuildNote;

        // The About window's extra lines (the second one a web address when it starts with "www.")
        public static string CustomAboutMessage { get { return Branding.AboutMessage1; } }
        public static string CustomAboutMessage2 { get { return Branding.AboutMessage2; } }

        public static bool IsGxPAdmin = false;

        //Internal feature
        public static bool EnableGxP = false;

        #region conversions
        public static string DLLVersion = "";

        #endregion conversions

        public static CultureInfo ThisCulture = null;
        public static TimeZoneInfo ThisTimeZone = null;

        #region Events
        /// <summary>
        /// Inside Globals this delegate hides System.EventHandler, so the plain name EventHandler
        /// here means the (GlobalEvents, object) signature.
        /// </summary>
        public delegate void EventHandler(GlobalEvents Event, object Param);

        /// <summary>
        /// When events arrive through SendGlobalEvent, subscribers are called on the application
        /// dispatcher's thread.
        /// </summary>
        public static event EventHandler EventHandlers;
        #endregion Events

        #region event methods -------------------------------------------------
        
        /// <summary>
        /// BeginInvoke only queues the call at Normal priority and returns at once, so handlers run
        /// after the caller moves on. When there is no Application.Current, the event is dropped
        /// silently.
        /// </summary>
        public static void SendGlobalEvent(GlobalEvents Event, object Param = null)
        {
            if (Application.Current != null)
            {
                // new EventHandler(_SendGlobalEvent) builds the Globals delegate, and Event and
                // Param become its two arguments when the dispatcher runs it.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler(_SendGlobalEvent), Event, Param);
            }
              
        }

        /// <summary>
        /// Because this method is public, a direct call runs the handlers synchronously on the
        /// calling thread. Handlers run in subscription order, and an exception from one stops the
        /// rest.
        /// </summary>
        public static void _SendGlobalEvent(GlobalEvents Event, object Param)
        {
            if (EventHandlers != null)
            {
                EventHandlers.Invoke(Event, Param);
            }
        }


        /// <summary>
        /// The order matters. The old protocol is disconnected before CurrentProtocol changes, and
        /// both events are only queued, so when handlers run they already see the new protocol and
        /// the cleared undo history. A null NewProtocol clears the current protocol and queues
        /// ProtocolChange but not FluidModeChange. DoInline travels as the event's Param, boxed as
        /// a bool.
        /// </summary>
        public static void SetCurrentProtocol(Protocol NewProtocol, bool DoInline = false)
        {
            if (CurrentProtocol != null)
            {
                CurrentProtocol.DereferenceAndDisconnect();
            }
            CurrentProtocol = NewProtocol;
            if (NewProtocol != null)
            {
                Utils.WriteToConsole("NewProtocol " + NewProtocol.FilePath);
            }
            SendGlobalEvent(GlobalEvents.ProtocolChange, DoInline);
            if (NewProtocol != null)
            {
                SendGlobalEvent(GlobalEvents.FluidModeChange);
            }

            UndoRedo.ClearUndoRedo();
        }
        #endregion event methods ----------------------------------------------

        #region toolbox methods
        /// <summary>
        /// Read-only inverse of AcumenEnabled.
        /// </summary>
        public static bool AcumenDisabled
        {
            get
            {
                return AcumenEnabled == false;
            }
        }
        #endregion toolbox methods

        static public MainWindow MainWindow;
        static public RunExperience RunEx;

        public static Unit DefaultMolarityConcentrationUnit;
        public static Unit DefaultMassConcentrationUnit;
        public static Unit DefaultCountConcentrationUnit;
        public static Unit DefaultVolumeUnit;
        public static int DefaultFluidClassID;
        public static int DefaultCellTypeID;

        /// <summary>
        /// Starts at default(Point), which is (0, 0).
        /// </summary>
        public static Point CoordsOfTheArm = default(Point);
        /// <summary>
        /// Point is a struct whose equality compares X and Y, so two Points with the same
        /// coordinates map to a single entry.
        /// </summary>
        public static Dictionary<Point, int> JunkWellCoordsWePassedByDict = new Dictionary<Point, int>();
    }
}
