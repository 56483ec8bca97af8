/*
 * Runs the application's settings dialog and reads and writes the same settings as the "Settings"
 * XML element. The window binds its controls to its own properties: LayoutRoot's data context is
 * the window, and each setter raises PropertyChanged and enables OK. On load, InitFromGlobals
 * copies Globals into those properties, mostly as editable text. On OK, the values are parsed,
 * bounded and written back to Globals, then persisted and broadcast. The static members
 * (SetDefaults, ReadFromXML with its parse callbacks, WriteToXML, VetFolders) work on Globals
 * directly and need no open window.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using log4net;

namespace Bridelor
{
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        // N.B. binding source objects must raise PropertyChanged events

        // *** Units Page ***

        // For Concentration Conversions:
        private ObservableCollection<Unit> _MolarityConcentrationUnits; // i.e., DefaultConcentrationUnits
        /// <summary>
        /// Unit choices for molarity concentrations. InitFromGlobalsSpecific fills it from
        /// Units.MolarityConcentrationUnits, and OKBtn_ClickSpecific copies the chosen
        /// DefaultMolarityConcentrationUnit back to Globals.
        /// </summary>
        public ObservableCollection<Unit> MolarityConcentrationUnits
        {
            get { return _MolarityConcentrationUnits; }
            set { _MolarityConcentrationUnits = value; OnPropertyChanged("MolarityConcentrationUnits"); }
        }
        private Unit _DefaultMolarityConcentrationUnit;
        /// <summary>
        /// Selected molarity unit. On OK it is written unchanged to
        /// Globals.DefaultMolarityConcentrationUnit, with no null fallback at that point.
        /// </summary>
        public Unit DefaultMolarityConcentrationUnit
        {
            get { return _DefaultMolarityConcentrationUnit; }
            set { _DefaultMolarityConcentrationUnit = value; OnPropertyChanged("DefaultMolarityConcentrationUnit"); }
        }

        private ObservableCollection<Unit> _MassConcentrationUnits; // i.e., DefaultConcentrationUnits
        /// <summary>
        /// Same pattern as the molarity pair: the list comes from Units.MassConcentrationUnits and
        /// DefaultMassConcentrationUnit is copied back on OK.
        /// </summary>
        public ObservableCollection<Unit> MassConcentrationUnits
        {
            get { return _MassConcentrationUnits; }
            set { _MassConcentrationUnits = value; OnPropertyChanged("MassConcentrationUnits"); }
        }
        private Unit _DefaultMassConcentrationUnit;
        public Unit DefaultMassConcentrationUnit
        {
            get { return _DefaultMassConcentrationUnit; }
            set { _DefaultMassConcentrationUnit = value; OnPropertyChanged("DefaultMassConcentrationUnit"); }
        }

        private ObservableCollection<Unit> _FluidConcentrationUnits;
        /// <summary>
        /// Assigned once in the constructor from Units.SelectableStockConcentrationUnits. The
        /// chosen stock unit is read straight from FluidConcentrationUnitsCB.SelectedItem in
        /// OKBtn_Click, not through a bound property.
        /// </summary>
        public ObservableCollection<Unit> FluidConcentrationUnits
        {
            get { return _FluidConcentrationUnits; }
            set { _FluidConcentrationUnits = value; OnPropertyChanged("FluidConcentrationUnits"); }
        }

        // *** Defaults Page ***

        // Well Plates:
        private ObservableCollection<WellPlate> _WellPlates;
        /// <summary>
        /// Plate list rebuilt by WellPlate.RebuildValidWellPlates("All") each time a window is
        /// constructed.
        /// </summary>
        public ObservableCollection<WellPlate> WellPlates
        {
            get { return _WellPlates; }
            set { _WellPlates = value; OnPropertyChanged("WellPlates"); }
        }
        private WellPlate _DefaultWellPlate;
        /// <summary>
        /// Plate chosen as the default. InitFromGlobalsSpecific also copies it into AssayWellPlate,
        /// so the assay-volume editor starts on the same plate.
        /// </summary>
        public WellPlate DefaultWellPlate
        {
            get { return _DefaultWellPlate; }
            set { _DefaultWellPlate = value; OnPropertyChanged("DefaultWellPlate"); }
        }

        // Experiment parameters:
        private string _DefaultDMSOLimit; // as string
        /// <summary>
        /// Shown as a percentage, while Globals.DefaultDMSOLimit holds a fraction. Loading
        /// multiplies by 100 and OK divides by 100.
        /// </summary>
        public string DefaultDMSOLimit
        {
            get { return _DefaultDMSOLimit; }
            set { _DefaultDMSOLimit = value; OnPropertyChanged("DefaultDMSOLimit"); }
        }

        // *** Beta feature access key ***
        private string _BetaFeatureAccessKey;
        /// <summary>
        /// Holds the key text from whichever input is visible, the password box or the plain text
        /// box. Both change handlers write it, the show/hide handlers copy it into the newly shown
        /// control, and BeatFeatAccessRegistration passes it on.
        /// </summary>
        public string BetaFeatureAccessKeyVal
        {
            get { return _BetaFeatureAccessKey; }
            set { _BetaFeatureAccessKey = value; OnPropertyChanged("BetaFeatureAccessKeyVal"); }
        }

        // Shake settings:
        private bool _DefaultShakePerFluid;
        /// <summary>
        /// Paired with DefaultShakeDuration: on OK this flag is forced off when the parsed duration
        /// is below 1.
        /// </summary>
        public bool DefaultShakePerFluid
        {
            get { return _DefaultShakePerFluid; }
            set { _DefaultShakePerFluid = value; OnPropertyChanged("DefaultShakePerFluid"); }
        }
        private string _DefaultShakeDuration = ""; // as string
        /// <summary>
        /// Parsed to an int on OK, held at a minimum of 0, and falls back to the current global
        /// when the text does not parse.
        /// </summary>
        public string DefaultShakeDuration
        {
            get { return _DefaultShakeDuration; }
            set { _DefaultShakeDuration = value; OnPropertyChanged("DefaultShakeDuration"); }
        }
        private bool _DefaultShakePerWell;
        /// <summary>
        /// Paired with DefaultShakeThreshold: on OK this flag is forced off when the parsed
        /// threshold is 0 or less.
        /// </summary>
        public bool DefaultShakePerWell
        {
            get { return _DefaultShakePerWell; }
            set { _DefaultShakePerWell = value; OnPropertyChanged("DefaultShakePerWell"); }
        }
        private string _DefaultShakeThreshold; // as string
        public string DefaultShakeThreshold
        {
            get { return _DefaultShakeThreshold; }
            set { _DefaultShakeThreshold = value; OnPropertyChanged("DefaultShakeThreshold"); }
        }

        // Assay Volume:
        private WellPlate _AssayWellPlate;
        /// <summary>
        /// The plate whose volume is currently shown in DefaultAssayVolume. OKBtn_ClickSpecific
        /// captures its pending text before copying any volumes to the plates.
        /// </summary>
        public WellPlate AssayWellPlate
        {
            get { return _AssayWellPlate; }
            set { _AssayWellPlate = value; OnPropertyChanged("AssayWellPlate"); }
        }
        private string _DefaultAssayVolume = ""; // as string (for presentation only)
        /// <summary>
        /// Text in Units.LargeVolumeUnit for AssayWellPlate only. Switching plates stores this text
        /// under the old plate and reloads it from the new plate's entry in AssayVolumeForPlateID.
        /// </summary>
        public string DefaultAssayVolume
        {
            get { return _DefaultAssayVolume; }
            set { _DefaultAssayVolume = value; OnPropertyChanged("DefaultAssayVolume"); }
        }
        /// <summary>
        /// Edit buffer of assay volumes in default units, one per plate FullID. It is filled from
        /// every WellPlate.WellPlates entry on load and copied back to the plates only on OK.
        /// Cancelling therefore leaves each plate's DefaultAssayVolume as it was.
        /// </summary>
        private Dictionary<string, double> AssayVolumeForPlateID = new Dictionary<string, double>(); // volume by well plate ID

        // Cell Specific Defaults
        private bool _DefaultDisplayCellPeakVolumeGraph;
        /// <summary>
        /// The three cell defaults are typed as bool and double, so they go to and from Globals
        /// without the parse and bound step the string-backed fields use.
        /// </summary>
        public bool DefaultDisplayCellPeakVolumeGraph {
            get { return _DefaultDisplayCellPeakVolumeGraph; }
            set { _DefaultDisplayCellPeakVolumeGraph = value; OnPropertyChanged("DefaultDisplayCellPeakVolumeGraph"); }
        }
        private double _DefaultCellFluidEstMult;
        public double DefaultCellFluidEstMult {
            get { return _DefaultCellFluidEstMult; }
            set { _DefaultCellFluidEstMult = value; OnPropertyChanged("DefaultCellFluidEstMult"); }
        }
        private double _DefaultPeakConcAllowedVariation;
        public double DefaultPeakConcAllowedVariation {
            get { return _DefaultPeakConcAllowedVariation; }
            set { _DefaultPeakConcAllowedVariation = value; OnPropertyChanged("DefaultPeakConcAllowedVariation"); }
        }

        // *** Fluids and Samples ***

        private string _DefaultFluidConcentration = ""; // as string
        /// <summary>
        /// Text in the selected stock unit. Loading shows empty text for a stored concentration of
        /// 0.0. OK parses it with the previous concentration as fallback, or it is blanked and may
        /// be empty for by-volume classes.
        /// </summary>
        public string DefaultFluidConcentration
        {
            get { return _DefaultFluidConcentration; }
            set { _DefaultFluidConcentration = value; OnPropertyChanged("DefaultFluidConcentration"); }
        }

        // Fluid classes:
        public ObservableCollection<FluidClass> FluidClasses { get; set; }

        // Cell concentration units:
        public ObservableCollection<Unit> CellConcentrationUnits { get; set; }
        private ObservableCollection<TextObjectTip> _DispenseOrders;
        /// <summary>
        /// Taken from Backfill.Singleton.BackfillOrderCollection. Each entry carries its value in
        /// Ob, which OKBtn_ClickSpecific unwraps as a BackfillOrders.
        /// </summary>
        public ObservableCollection<TextObjectTip> DispenseOrders
        {
            get { return _DispenseOrders; }
            set { _DispenseOrders = value; OnPropertyChanged("DispenseOrders"); }
        }
        private TextObjectTip _DefaultDispenseOrder;
        /// <summary>
        /// Located on load by TextObjectTip.FindValue using Globals.DefaultBackfillOrder. On OK its
        /// Ob becomes the global, or Mixed if Ob is not a BackfillOrders.
        /// </summary>
        public TextObjectTip DefaultDispenseOrder
        {
            get { return _DefaultDispenseOrder; }
            set { _DefaultDispenseOrder = value; OnPropertyChanged("DefaultDispenseOrder"); }
        }

        // Use By Vol
        private bool _DefaultDispenseByVol;
        /// <summary>
        /// Forced true for ByVolOnly classes and false for counted-cell classes. It also decides,
        /// through UpdateConcValidation, whether the concentration box may stay empty.
        /// </summary>
        public bool DefaultDispenseByVol {
            get { return _DefaultDispenseByVol; }
            set { _DefaultDispenseByVol = value; OnPropertyChanged("DefaultDispenseByVol"); }
        }

        // Enable controls based on class and by Vol:
        public bool EnableConc { get { return (bool)GetValue(EnableConcProperty); } set { SetValue(EnableConcProperty, value); } }
        /// <summary>
        /// Dependency properties notify bindings through the WPF property system, so setting them
        /// does not go through OnPropertyChanged and does not enable OK. Both start true and are
        /// recomputed per fluid class in UpdateForClassAndUpdateEnableFieldsSpecific.
        /// </summary>
        public static readonly DependencyProperty EnableConcProperty = DependencyProperty.Register("EnableConc", typeof(bool), typeof(SettingsWindow), new PropertyMetadata(true));
        public bool EnableDispenseBy { get { return (bool)GetValue(EnableDispenseByProperty); } set { SetValue(EnableDispenseByProperty, value); } }
        /// <summary>
        /// False for ByVolOnly classes and also for counted-cell classes, where the dispense mode
        /// is fixed.
        /// </summary>
        public static readonly DependencyProperty EnableDispenseByProperty = DependencyProperty.Register("EnableDispenseBy", typeof(bool), typeof(SettingsWindow), new PropertyMetadata(true));

        // *** Display Page ***
        // User friendly numbers
        private string _ConcSignificant; // as string
        /// <summary>
        /// Parsed on OK with the current global as fallback and passed to Utils.EnforceLimit with
        /// bounds 2 and 8. VolSignificant follows the same rule.
        /// </summary>
        public string ConcSignificant
        {
            get { return _ConcSignificant; }
            set { _ConcSignificant = value; OnPropertyChanged("ConcSignificant"); }
        }
        private string _LgConcDecimals; // as string
        /// <summary>
        /// Parsed on OK and passed to Utils.EnforceLimit with bounds 0 and 8. LgVolDecimals uses
        /// the same bounds.
        /// </summary>
        public string LgConcDecimals
        {
            get { return _LgConcDecimals; }
            set { _LgConcDecimals = value; OnPropertyChanged("LgConcDecimals"); }
        }
        private string _VolSignificant; // as string
        public string VolSignificant
        {
            get { return _VolSignificant; }
            set { _VolSignificant = value; OnPropertyChanged("VolSignificant"); }
        }
        private string _LgVolDecimals; // as string
        public string LgVolDecimals
        {
            get { return _LgVolDecimals; }
            set { _LgVolDecimals = value; OnPropertyChanged("LgVolDecimals"); }
        }

        // *** Dispense ***
        private bool _MoreFluidInfo;
        /// <summary>
        /// Stored in Globals.Properties.MoreFluidInfo, not in a direct Globals field like its
        /// neighbours.
        /// </summary>
        public bool MoreFluidInfo
        {
            get { return _MoreFluidInfo; }
            set { _MoreFluidInfo = value; OnPropertyChanged("MoreFluidInfo"); }
        }

        private bool _ReportInclNoDispense;
        /// <summary>
        /// This flag and the two below are copied one-to-one between Globals and the window in the
        /// Specific load and save methods.
        /// </summary>
        public bool ReportInclNoDispense
        {
            get { return _ReportInclNoDispense; }
            set { _ReportInclNoDispense = value; OnPropertyChanged("ReportInclNoDispense"); }
        }

        private bool _ReportAllWellsInTabDetail;
        public bool ReportAllWellsInTabDetail
        {
            get { return _ReportAllWellsInTabDetail; }
            set { _ReportAllWellsInTabDetail = value; OnPropertyChanged("ReportAllWellsInTabDetail"); }
        }

        private bool _ValidatePlateID;
        public bool ValidatePlateID
        {
            get { return _ValidatePlateID; }
            set { _ValidatePlateID = value; OnPropertyChanged("ValidatePlateID"); }
        }

        // *** Report Page ***

        private bool _ReportAutoSave;
        /// <summary>
        /// Backing fields for the Report page. They are filled in InitFromGlobals and read back in
        /// OKBtn_Click, and the public properties below raise PropertyChanged for each.
        /// </summary>
        private bool _ReportNoSaveFail;
        private bool _ReportUseFixedName;
        private string _ReportFixedName;
        private ReportOverwriteModes _ReportOverwriteMode;
        private bool _ReportExcelXML;
        private bool _ReportCSV;
        private bool _ReportPDF;
        private bool _ReportQuant;
        private bool _ReportDataXML;

        private bool _ReportPrintSigLines;
        private bool _ReportHistory;

        /// <summary>
        /// Page size names from PDF.GetPageSizeList(). The selection is kept as a list index in
        /// PageSizeIndex.
        /// </summary>
        private ObservableCollection<string> _PageSizes;

        /// <summary>
        /// Globals stores an integer page size rather than a list index. PDF.IntPageSizeToIndex
        /// converts on load and PDF.IndexToIntPageSize converts back on OK.
        /// </summary>
        private int _PageSizeIndex;

        private bool _SignPDFReports;
        /// <summary>
        /// Set by SelectCertificateBtn_Click from Certificates.SelectCertificate and may be null. A
        /// null value is left out of the snapshot dictionary and is written as an empty element.
        /// </summary>
        private string _PDFSignCertificate;

        private bool _AttachResultImage;

        /// <summary>
        /// Forced off when none of the five report formats is selected, both when the dialog loads
        /// and again when OK writes the globals.
        /// </summary>
        public bool ReportAutoSave
        {
            get { return _ReportAutoSave; }
            set { _ReportAutoSave = value; OnPropertyChanged("ReportAutoSave"); }
        }
        public bool ReportNoSaveFail
        {
            get { return _ReportNoSaveFail; }
            set { _ReportNoSaveFail = value; OnPropertyChanged("ReportNoSaveFail"); }
        }
        public bool ReportUseFixedName
        {
            get { return _ReportUseFixedName; }
            set { _ReportUseFixedName = value; OnPropertyChanged("ReportUseFixedName"); }
        }
        /// <summary>
        /// Trimmed on OK. If nothing is left, ReportUseFixedName is switched off in Globals even if
        /// it was checked.
        /// </summary>
        public string ReportFixedName
        {
            get { return _ReportFixedName; }
            set { _ReportFixedName = value; OnPropertyChanged("ReportFixedName"); }
        }
        /// <summary>
        /// Changed by the three ReportName_*_Click handlers, each of which calls
        /// SetReportOverwriteUI so exactly the matching radio button is checked.
        /// </summary>
        public ReportOverwriteModes ReportOverwriteMode
        {
            get { return _ReportOverwriteMode; }
            set { _ReportOverwriteMode = value; OnPropertyChanged("ReportOverwriteMode"); }
        }
        public bool ReportExcelXML
        {
            get { return _ReportExcelXML; }
            set { _ReportExcelXML = value; OnPropertyChanged("ReportExcelXML"); }
        }
        public bool ReportCSV
        {
            get { return _ReportCSV; }
            set { _ReportCSV = value; OnPropertyChanged("ReportCSV"); }
        }
        public bool ReportPDF
        {
            get { return _ReportPDF; }
            set { _ReportPDF = value; OnPropertyChanged("ReportPDF"); }
        }
        public bool ReportQuant
        {
            get { return _ReportQuant; }
            set { _ReportQuant = value; OnPropertyChanged("ReportQuant"); }
        }
        public bool ReportDataXML
        {
            get { return _ReportDataXML; }
            set { _ReportDataXML = value; OnPropertyChanged("ReportDataXML"); }
        }
        public bool ReportPrintSigLines
        {
            get { return _ReportPrintSigLines; }
            set { _ReportPrintSigLines = value; OnPropertyChanged("ReportPrintSigLines"); }
        }
        public bool ReportHistory
        {
            get { return _ReportHistory; }
            set { _ReportHistory = value; OnPropertyChanged("ReportHistory"); }
        }
        public ObservableCollection<string> PageSizes
        {
            get { return _PageSizes; }
            set { _PageSizes = value; OnPropertyChanged("PageSizes"); }
        }
        public int PageSizeIndex
        {
            get { return _PageSizeIndex; }
            set { _PageSizeIndex = value; OnPropertyChanged("PageSizeIndex"); }
        }
        public bool SignPDFReports
        {
            get { return _SignPDFReports; }
            set { _SignPDFReports = value; OnPropertyChanged("SignPDFReports"); }
        }

        public string PDFSignCertificate
        {
            get { return _PDFSignCertificate; }
            set { _PDFSignCertificate = value; OnPropertyChanged("PDFSignCertificate"); }
        }

        public bool AttachResultImage
        {
            get { return _AttachResultImage; }
            set { _AttachResultImage = value; OnPropertyChanged("AttachResultImage"); }
        }

        private bool _ReportRoundData;
        public bool ReportRoundData
        {
            get { return _ReportRoundData; }
            set { _ReportRoundData = value; OnPropertyChanged("ReportRoundData"); }
        }

        private string _ReportRoundSigDig; // as string
        /// <summary>
        /// Text parsed on OK with the current global as fallback and passed to Utils.EnforceLimit
        /// with bounds 2 and 8. SetDefaults uses 4.
        /// </summary>
        public string ReportRoundSigDig
        {
            get { return _ReportRoundSigDig; }
            set { _ReportRoundSigDig = value; OnPropertyChanged("ReportRoundSigDig"); }
        }

        private string _ProtocolFolder;
        /// <summary>
        /// Trimmed before it is stored in Globals.ProtocolFolder on OK. OKBtn_ClickSpecific also
        /// assigns it, untrimmed, to Globals.SessionProtocolFolder.
        /// </summary>
        public string ProtocolFolder
        {
            get { return _ProtocolFolder; }
            set { _ProtocolFolder = value; OnPropertyChanged("ProtocolFolder"); }
        }
        /// <summary>
        /// Checks the protocol and report folders in Globals and replaces any that
        /// Utils.FolderAppearsValidAndExists rejects with its Utils default, calling
        /// Persist.PersistentValuesChanged after each replacement. It then copies both folders to
        /// the session folder globals and returns true if either folder was replaced.
        /// </summary>
        public static bool VetFolders()
        {
            bool WasChanged = false;
            // Two passes at most: the second pass re-checks the default folder just assigned. If
            // the default also fails, it is assigned again and the loop ends anyway, so the method
            // never blocks on a folder that cannot be used.
            for (int i = 0; i < 2; i++)
            {
                if (Utils.FolderAppearsValidAndExists(Globals.ProtocolFolder))
                    break;

                WasChanged = true;
                Globals.ProtocolFolder = Utils.DefaultProtocolFolder;
                Persist.PersistentValuesChanged();
            }

            for (int i = 0; i < 2; i++)
            {
                if (Utils.FolderAppearsValidAndExists(Globals.ReportFolder))
                    break;

                WasChanged = true;
                Globals.ReportFolder = Utils.DefaultReportFolder;
                Persist.PersistentValuesChanged();
            }

            // The session folders are set on every call, whether or not anything was replaced.
            Globals.SessionProtocolFolder = Globals.ProtocolFolder;
            Globals.SessionReportFolder = Globals.ReportFolder;

            return WasChanged;
        }
        /// <summary>
        /// Hands both global folders by reference to Utils.ModifyFolderPath with the old and new
        /// path, then marks persistent values as changed so the result is saved.
        /// </summary>
        public static void ModifyFolderPaths(string OldPath, string NewPath)
        {
            Utils.ModifyFolderPath(ref Globals.ProtocolFolder, OldPath, NewPath);
            Utils.ModifyFolderPath(ref Globals.ReportFolder, OldPath, NewPath);

            Persist.PersistentValuesChanged();
        }

        private string _ReportFolder;
        /// <summary>
        /// Trimmed before it is stored in Globals.ReportFolder on OK. BrowseReportFolderBtn_Click
        /// overwrites it with the chosen folder.
        /// </summary>
        public string ReportFolder
        {
            get { return _ReportFolder; }
            set { _ReportFolder = value; OnPropertyChanged("ReportFolder"); }
        }

        // *** Run Page ***
        private bool _DefaultUseHighVol;
        /// <summary>
        /// Maps to Globals.DefaultUseBulkCassettes, which is written to XML as DefaultUseD4 and
        /// read back under "defaultused4" or "d4available".
        /// </summary>
        public bool DefaultUseHighVol
        {
            get { return _DefaultUseHighVol; }
            set { _DefaultUseHighVol = value; OnPropertyChanged("DefaultUseHighVol"); }
        }

        private bool _ShowLidPrompt;
        public bool ShowLidPrompt
        {
            get { return _ShowLidPrompt; }
            set { _ShowLidPrompt = value; OnPropertyChanged("ShowLidPrompt"); }
        }

        private bool _SuppressRunHelpPanel;
        public bool SuppressRunHelpPanel
        {
            get { return _SuppressRunHelpPanel; }
            set { _SuppressRunHelpPanel = value; OnPropertyChanged("SuppressRunHelpPanel"); }
        }

        // *** Beta Feature Access Key***
        private bool _BetaFeatAccessKeyChkBox;
        public bool BetaFeatAccessKeyChkBox
        {
            get { return _BetaFeatAccessKeyChkBox; }
            set { _BetaFeatAccessKeyChkBox = value; OnPropertyChanged("BetaFeatAccessKeyChkBox"); }
        }

        // *** Features Page ***
        private bool _EnableBetaFeature;
        /// <summary>
        /// Loaded as true when Globals.AccessLevel is at least AccessLevels.Beta. OK does not write
        /// it back.
        /// </summary>
        public bool EnableBetaFeature
        {
            get { return _EnableBetaFeature; }
            set { _EnableBetaFeature = value; OnPropertyChanged("EnableBetaFeature"); }
        }

        private bool _EnableFeatures;
        /// <summary>
        /// Loaded from Globals.EnableHPFeatures. The OK path does not write it back.
        /// </summary>
        public bool EnableFeatures
        {
            get { return _EnableFeatures; }
            set { _EnableFeatures = value; OnPropertyChanged("EnableFeatures"); }
        }

        private bool _EnableGxP;
        /// <summary>
        /// Loaded from Globals.EnableGxP and not copied back on OK. The GxPSettings panel is
        /// visible only when Globals.AllowGxP is set.
        /// </summary>
        public bool EnableGxP
        {
            get { return _EnableGxP; }
            set { _EnableGxP = value; OnPropertyChanged("EnableGxP"); }
        }

        /// <summary>
        /// The numeric values are the positions of the Expander items in TheAccordion, counted in
        /// order. LastSection doubles as the "reopen the last section" request and as the exclusive
        /// upper bound for a valid index.
        /// </summary>
        public enum Sections
        {
            Defaults = 0,
            Units = 1,
            Reports = 2,
            Files = 3,
            Cassettes = 4,
            Run = 5,
            LastSection = 6
        }

        /// <summary>
        /// Shows a new modal settings window with one accordion section expanded. When the caller
        /// asks for LastSection (the default), it opens the section that was open when a
        /// LastSection call last closed the dialog. Calls naming an explicit section neither read
        /// nor update that memory.
        /// </summary>
        public static void ShowBlocking(SettingsWindow.Sections ShowSection = SettingsWindow.Sections.LastSection)
        {
            int ShowThisSection = (int)ShowSection;

            // have to recreate new window each time because they cannot store the data context as a  resource
            SettingsWindow s = new SettingsWindow();
            s.Owner = Globals.MainWindow;

            // Resolves the LastSection request to the index remembered from the previous
            // LastSection call.
            if (ShowSection == Sections.LastSection)
                ShowThisSection = SavedLastSectionAsInt;

            int NdxOfSection = 0;

            // Any index below 0 or at or above LastSection falls back to Defaults. For example, a
            // remembered 6 opens section 0.
            if (ShowThisSection < 0 || ShowThisSection >= (int)Sections.LastSection)
                ShowThisSection = 0; // Defaults section as a failsafe

            // Only Expander items are counted, so other items in the accordion do not shift the
            // indices. With one separator placed before the Units expander, a request for 1 still
            // opens Units.
            foreach (var item in s.TheAccordion.Items)
            {
                if (!(item is Expander))
                    continue;

                ((Expander)item).IsExpanded = (NdxOfSection == ShowThisSection);
                ++NdxOfSection;
            }

            // Blocks until the dialog closes, whether through OK, Cancel, or a successful beta key
            // registration.
            s.ShowDialog();

            // Records the open section by counting Expanders before the first expanded one. If the
            // third expander is open, the result is 2 (Reports). If none is open, the count ends
            // at the number of expanders, and the range check on the next open may turn that back
            // into Defaults.
            if (ShowSection == Sections.LastSection)
            {
                SavedLastSectionAsInt = (int)Sections.Defaults;
                foreach (var item in s.TheAccordion.Items)
                {
                    if (!(item is Expander))
                        continue;

                    if (((Expander)item).IsExpanded)
                        break;
                    ++SavedLastSectionAsInt;    
                }
            }
        }

        /// <summary>
        /// Static, so the remembered section outlives each window instance for the life of the
        /// process. Nothing shown here saves it to XML.
        /// </summary>
        private static int SavedLastSectionAsInt = (int)Sections.Defaults;

        /// <summary>
        /// Scratch value shared by ParseAttributesAndElementsSpecific and its
        /// ParseDefaultAssayVolume callback. It is reset before each DefaultAssayVolume element is
        /// read.
        /// </summary>
        private static string DefaultAssayVolumeFullID = null; // used only in WellPlate XMLParsing

        /// <summary>
        /// Auto-properties that raise no change events. InitFromGlobals therefore calls
        /// OnPropertyChanged for both after assigning them.
        /// </summary>
        public ObservableCollection<Unit> VolumeUnits { get; set; }
        public Unit DefaultVolumeUnit { get; set; }

        /// <summary>
        /// Text boxes checked by ValidateTextBoxesAndSetOK. OK stays disabled while any visible one
        /// among them reports a validation error.
        /// </summary>
        private List<TextBox> ValidatedTBs = new List<TextBox>( );

        //Logging
        private static ILog logger = LogManager.GetLogger("Debug");

        //User Logging
        private static ILog user_logger = LogManager.GetLogger("User");

        /// <summary>
        /// Builds the controls and choice lists, registers the validated text boxes, and binds
        /// LayoutRoot to this window. Values are loaded from Globals later, in Window_Loaded.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();

            FluidClasses = FluidClass.ClassList;
            FluidConcentrationUnits = Units.SelectableStockConcentrationUnits;
            CellConcentrationUnits = Units.SelectableCountStockConcentrationUnits;
            WellPlates = WellPlate.RebuildValidWellPlates("All");

            DispenseOrders = Backfill.Singleton.BackfillOrderCollection;
            PageSizes = PDF.GetPageSizeList();

            // validate all text boxes:
            ValidatedTBs.Add(ConcentrationTB);
            ValidatedTBs.Add(CellConcentrationTB);
            ValidatedTBs.Add(DMSOLimitTB);
            ValidatedTBs.Add(AssayVolumeTB);

            ValidatedTBs.Add(ShakeThresholdTB);
            ValidatedTBs.Add(ShakeDurationTB);
            ValidatedTBs.Add(ConcentrationSignificantTB);
            ValidatedTBs.Add(VolumeSignificantTB);
            ValidatedTBs.Add(LgConcDecimalsTB);
            ValidatedTBs.Add(LgVolDecimalsTB);
            ValidatedTBs.Add(ReportFixedNameTB);
            ValidatedTBs.Add(ReportRoundSigDigTB);
            ValidatedTBs.Add(ProtocolFolderTB);
            ValidatedTBs.Add(ReportFolderTB);

            // When PCR.SupportQuant is false, the quantitation report checkbox is hidden. The XML
            // reader ignores ReportQuant and the writer omits it in that case too.
            if (!PCR.SupportQuant)
                QuantCB.Visibility = Visibility.Collapsed;

            // Bindings resolve against this window from here on, which is why every property
            // setter must raise PropertyChanged.
            LayoutRoot.DataContext = this;

            // OK starts enabled here, and setters keep enabling it while values load.
            // Window_ContentRendered disables it once the window has been drawn.
            Settings_Changed();
        }

        /// <summary>
        /// Order matters: values are loaded from Globals before
        /// UpdateForClassAndUpdateEnableFields, which reads the selected fluid class and the
        /// concentration text that InitFromGlobals has just set.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this, 0.0);
            InitFromGlobals();
            UpdateForClassAndUpdateEnableFields();
        }

        /// <summary>
        /// Runs after loading has enabled OK through the property setters. Disabling OK here means
        /// the button starts disabled and is re-enabled only by a later user edit.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Utils.CenterRelative(this, 0.0);
            OKBtn.IsEnabled = false;
        }

        /// <summary>
        /// The common "something changed" hook. Selection and click handlers call it, and so does
        /// OnPropertyChanged for every bound setter.
        /// </summary>
        private void Settings_Changed()
        {
            OKBtn.IsEnabled = true;
        }

        private void Settings_Changed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Settings_Changed();
        }

        private void Settings_Changed_Click(object sender, RoutedEventArgs e)
        {
            Settings_Changed();
        }

        /// <summary>
        /// Copies Globals into the window's properties and controls. Numbers are turned into
        /// editable strings here, and InitFromGlobalsSpecific is called at the end for the
        /// remaining groups.
        /// </summary>
        private void InitFromGlobals()
        {
            VolumeUnits = Units.VolumeUnits;
            DefaultVolumeUnit = Globals.DefaultVolumeUnit;
            OnPropertyChanged("VolumeUnits");
            OnPropertyChanged("DefaultVolumeUnit");

            // FluidClass.GetValidClass maps the stored class ID to the class object to select.
            FluidClassesCB.SelectedItem = FluidClass.GetValidClass(Globals.DefaultFluidClassID);
            // A stored 0.0 is shown as empty text. Otherwise the value is converted from default
            // units into the stored unit, passed through Utils.Round with 13, and formatted "G6",
            // which keeps six significant digits; for example 12.3456789 is shown as "12.3457".
            DefaultFluidConcentration = Globals.DefaultStockConcentration == 0.0 ? "" : Utils.Round(Units.FromDefaultUnits(Globals.DefaultStockConcentration, Globals.DefaultStockConcentrationUnit), 13).ToString("G6");
            // The cell unit combo shows the stored stock unit only when it is a CountByVol unit.
            // Otherwise it shows Units.DefaultCellStockConcentrationUnit, so the combo always
            // holds a count-by-volume unit.
            CellConcentrationUnitsCB.SelectedItem = (Globals.DefaultStockConcentrationUnit != null && Globals.DefaultStockConcentrationUnit.Type == UnitType.CountByVol) ? Globals.DefaultStockConcentrationUnit : Units.DefaultCellStockConcentrationUnit;
            DefaultDispenseByVol = Globals.DefaultDispenseByVol;

            VolSignificant = Globals.VolSignificant.ToString();
            LgVolDecimals = Globals.LgVolDecimals.ToString();

            ReportAutoSave = Globals.ReportAutoSave;
            ReportNoSaveFail = Globals.ReportNoSaveFail;
            ReportUseFixedName = Globals.ReportUseFixedName;
            ReportFixedName = Globals.ReportFixedName;
            ReportOverwriteMode = Globals.ReportOverwriteMode;
            ReportExcelXML = Globals.ReportExcelXML;
            ReportCSV = Globals.ReportCSV;
            ReportPDF = Globals.ReportPDF;
            ReportQuant = Globals.ReportQuant;
            ReportDataXML = Globals.ReportDataXML;
            // With no report format selected, auto-save is shown as off, matching the rule
            // OKBtn_Click applies when saving.
            if (!ReportExcelXML && !ReportCSV && !ReportPDF && !ReportQuant && !ReportDataXML)
                ReportAutoSave = false;

            ReportRoundData = Globals.ReportRoundData;
            ReportRoundSigDig = Globals.ReportRoundSigDig.ToString();

            ProtocolFolder = Globals.ProtocolFolder;
            ReportFolder = Globals.ReportFolder;

            DefaultUseHighVol = Globals.DefaultUseBulkCassettes;
            ShowLidPrompt = Globals.ShowLidPrompt;
            ReportPrintSigLines = Globals.ReportPrintSigLines;
            ReportHistory = Globals.ReportHistory;
            SuppressRunHelpPanel = Globals.SuppressRunHelpPanel;
            PageSizeIndex = PDF.IntPageSizeToIndex(Globals.ReportPageSize);
            SignPDFReports = Globals.SignPDFReports;
            PDFSignCertificate = Globals.PDFSignCertificate;
            AttachResultImage = Globals.AttachResultImage;

            EnableGxP = Globals.EnableGxP;
            EnableFeatures = Globals.EnableHPFeatures;
            // Any access level at or above Beta turns this on, not only Beta itself.
            EnableBetaFeature = Globals.AccessLevel >= AccessLevels.Beta;

            InitFromGlobalsSpecific();
        }

        /// <summary>
        /// Loads the units, defaults, shake, display and report-detail groups. It also fills the
        /// per-plate assay volume buffer.
        /// </summary>
        private void InitFromGlobalsSpecific()
        {
            // Rebuilt from WellPlate.WellPlates each time. Dictionary.Add throws if two plates
            // share a FullID.
            AssayVolumeForPlateID.Clear();
            foreach (WellPlate P in WellPlate.WellPlates)
                AssayVolumeForPlateID.Add(P.FullID, P.DefaultAssayVolume);

            MolarityConcentrationUnits = Units.MolarityConcentrationUnits;
            DefaultMolarityConcentrationUnit = Globals.DefaultMolarityConcentrationUnit;
            MassConcentrationUnits = Units.MassConcentrationUnits;
            DefaultMassConcentrationUnit = Globals.DefaultMassConcentrationUnit;

            // The mirror of the cell unit choice: a CountByVol stock unit is replaced by
            // Units.DefaultAndLegacyStockConcentrationUnit, so this combo never shows a count
            // unit.
            FluidConcentrationUnitsCB.SelectedItem = Globals.DefaultStockConcentrationUnit.Type == UnitType.CountByVol ? Units.DefaultAndLegacyStockConcentrationUnit : Globals.DefaultStockConcentrationUnit;
            // Both plate selections start at the global default plate.
            AssayWellPlate = DefaultWellPlate = Globals.DefaultWellPlate;

            // Converts the stored fraction to a percentage before passing it through Utils.Round
            // with 13. For example, 0.01 is shown as "1"; in double arithmetic, 0.07 × 100 gives
            // 7.000000000000001.
            DefaultDMSOLimit = Utils.Round(Globals.DefaultDMSOLimit * 100.0, 13).ToString();

            DefaultShakePerFluid = Globals.DefaultShakePerFluid;
            DefaultShakeDuration = Globals.DefaultShakeDuration.ToString();
            DefaultShakePerWell = Globals.DefaultShakePerWell;
            DefaultShakeThreshold = Utils.Round(Globals.DefaultShakeThreshold, 13).ToString();

            // The stored enum value is matched against the wrapped entries in DispenseOrders.
            DefaultDispenseOrder = TextObjectTip.FindValue(DispenseOrders, Globals.DefaultBackfillOrder);
            ConcSignificant = Globals.ConcSignificant.ToString();
            LgConcDecimals = Globals.LgConcDecimals.ToString();

            MoreFluidInfo = Globals.Properties.MoreFluidInfo;
            ReportInclNoDispense = Globals.ReportInclNoDispense;
            ReportAllWellsInTabDetail = Globals.ReportAllWellsInTabDetail;
            ValidatePlateID = Globals.ValidatePlateID;

            // Hidden rather than collapsed, so the panel keeps its layout space.
            GxPSettings.Visibility = Globals.AllowGxP ? Visibility.Visible : Visibility.Hidden;

            // Brings the three overwrite-mode radio buttons into line with the loaded
            // ReportOverwriteMode.
            SetReportOverwriteUI();

            DefaultDisplayCellPeakVolumeGraph = Globals.DefaultDisplayCellPeakVolumeGraph;
            DefaultCellFluidEstMult = Globals.DefaultCellFluidEstMult;
            DefaultPeakConcAllowedVariation = Globals.DefaultPeakConcAllowedVariation;
        }

        /// <summary>
        /// Saves the assay volume text as wp's entry in AssayVolumeForPlateID. The text is parsed
        /// in Units.LargeVolumeUnit, falling back to the plate's stored default, held at a minimum
        /// of 0, and converted to default units. Text that does not parse keeps the plate's stored
        /// value, and "-5" becomes 0.
        /// </summary>
        private void GetAssayVolume(WellPlate wp)
        {
            if (wp == null) return;

            AssayVolumeForPlateID[wp.FullID] = Units.ToDefaultUnits(
                Utils.EnforceMinimum(
                    Utils.Parse(DefaultAssayVolume, Units.FromDefaultUnits(wp.DefaultAssayVolume, Units.LargeVolumeUnit)), 0.0),
                Units.LargeVolumeUnit);
        }

        /// <summary>
        /// Handles a change of assay plate. The text shown belongs to the plate being left, so it
        /// is stored under that plate first, read through SelectionBoxItem. Only then is the new
        /// plate's volume loaded. Reversing the order would store the new plate's text under the
        /// old plate.
        /// </summary>
        private void AssayWellPlateCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb == null) return;

            WellPlate prevWP = cb.SelectionBoxItem as WellPlate;
            GetAssayVolume(prevWP);

            WellPlate wp = cb.SelectedItem as WellPlate;
            if (wp == null) return;

            // Requires the newly selected plate to have an entry in AssayVolumeForPlateID, which
            // is keyed by the FullIDs from WellPlate.WellPlates.
            DefaultAssayVolume = Utils.Round(Units.FromDefaultUnits(AssayVolumeForPlateID[wp.FullID], Units.LargeVolumeUnit), 13).ToString();
            Settings_Changed();
        }

        /// <summary>
        /// Starts browsing at the saved global folder. A null result means no folder was chosen,
        /// and the edited folder text is left unchanged.
        /// </summary>
        private void BrowseReportFolderBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string newReportFolder = Utils.BrowseFolder(Globals.ReportFolder, "S.Settings.BrowseReportsTitle");
            if (newReportFolder != null)
            {
                ReportFolder = newReportFolder;
                OnPropertyChanged("ReportFolder");
            }
        }
        /// <summary>
        /// Each of the three radio handlers sets the mode, re-syncs all three radio buttons, and
        /// enables OK.
        /// </summary>
        private void ReportName_Unique_Click(object sender, RoutedEventArgs e)
        {
            ReportOverwriteMode = ReportOverwriteModes.MakeUnique;
            SetReportOverwriteUI();
            Settings_Changed();
        }
        private void ReportName_DateTime_Click(object sender, RoutedEventArgs e)
        {
            ReportOverwriteMode = ReportOverwriteModes.AppendDateTime;
            SetReportOverwriteUI();
            Settings_Changed();
        }
        private void ReportName_Overwrite_Click(object sender, RoutedEventArgs e)
        {
            ReportOverwriteMode = ReportOverwriteModes.Overwrite;
            SetReportOverwriteUI();
            Settings_Changed();
        }
        /// <summary>
        /// Sets all three radio buttons from ReportOverwriteMode, so exactly one is checked for any
        /// of the three modes.
        /// </summary>
        private void SetReportOverwriteUI()
        {
            ReportNameMakeUnique.IsChecked = (ReportOverwriteMode == ReportOverwriteModes.MakeUnique);
            ReportNameAppendDateTime.IsChecked = (ReportOverwriteMode == ReportOverwriteModes.AppendDateTime);
            ReportNameOverwrite.IsChecked = (ReportOverwriteMode == ReportOverwriteModes.Overwrite);
        }

        /// <summary>
        /// Same as the report folder browse: the browser starts at Globals.ProtocolFolder, and a
        /// null result leaves ProtocolFolder unchanged.
        /// </summary>
        private void BrowseProtocolFolderBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string newProtocolsFolder = Utils.BrowseFolder(Globals.ProtocolFolder, "S.Settings.BrowseProtocolsTitle");
            if (newProtocolsFolder != null)
            {
                ProtocolFolder = newProtocolsFolder;
                OnPropertyChanged("ProtocolFolder");
            }
        }

        /// <summary>
        /// Writes every setting from the dialog back to Globals. Text fields are parsed, with the
        /// current global as fallback, and then bounded. It then saves application settings, runs
        /// the Specific part, marks persistent values changed, broadcasts UnitsChange, and closes.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Records the Globals values as they were before any field is written.
            Dictionary<string, object> previousSettings = _GlobalSettingsToDictionary();

            Globals.DefaultVolumeUnit = DefaultVolumeUnit;

            FluidClass fc = FluidClassesCB.SelectedItem as FluidClass;
            // No selected class is saved as class ID 0.
            Globals.DefaultFluidClassID = fc == null ? 0 : fc.ID;
            Globals.DefaultDispenseByVol = DefaultDispenseByVol;
            // Called as soon as the class and by-volume flag are stored, so
            // FluidClass.FixConcAndUnitsAndByVol can reconcile them before the unit is chosen.
            FixFluidDefaults();

            // Cell classes take their unit from the cell unit combo and fall back to the default
            // count unit. Other classes use the stock unit combo and fall back to the default
            // molarity unit.
            if (fc != null && fc.IsCells)
            {
                Globals.DefaultStockConcentrationUnit = CellConcentrationUnitsCB.SelectedItem as Unit;
                if (Globals.DefaultStockConcentrationUnit == null)
                    Globals.DefaultStockConcentrationUnit = Globals.DefaultCountConcentrationUnit;
            }
            else
            {
                Globals.DefaultStockConcentrationUnit = FluidConcentrationUnitsCB.SelectedItem as Unit;
                if (Globals.DefaultStockConcentrationUnit == null)
                    Globals.DefaultStockConcentrationUnit = Globals.DefaultMolarityConcentrationUnit;
            }

            if (Globals.DefaultStockConcentrationUnit != null)
            {
                // The text is read in the unit just chosen, falling back to the previous
                // concentration expressed in that unit. It is held at a minimum of 0 and stored in
                // default units, so an empty or unparsable entry keeps the old amount.
                Globals.DefaultStockConcentration = Units.ToDefaultUnits(
                    Utils.EnforceMinimum(
                        Utils.Parse(DefaultFluidConcentration, Units.FromDefaultUnits(Globals.DefaultStockConcentration, Globals.DefaultStockConcentrationUnit), true), 0.0),
                    Globals.DefaultStockConcentrationUnit);
                // Run again because the concentration and unit have changed since the first call.
                FixFluidDefaults();
            }

            // Display precision for volumes: bounds 2 to 8 for significant digits and 0 to 8 for
            // large-value decimals.
            Globals.VolSignificant = Utils.EnforceLimit(Utils.Parse(VolSignificant, Globals.VolSignificant), 2, 8);
            Globals.LgVolDecimals = Utils.EnforceLimit(Utils.Parse(LgVolDecimals, Globals.LgVolDecimals), 0, 8);

            Globals.ReportAutoSave = ReportAutoSave;
            Globals.ReportNoSaveFail = ReportNoSaveFail;
            Globals.ReportUseFixedName = ReportUseFixedName;
            // Trimmed before the empty check, so a name of only spaces also turns the fixed name
            // off.
            Globals.ReportFixedName = ReportFixedName.Trim();
            if (string.IsNullOrEmpty(Globals.ReportFixedName))
                Globals.ReportUseFixedName = false;
            Globals.ReportOverwriteMode = ReportOverwriteMode;
            Globals.ReportExcelXML = ReportExcelXML;
            Globals.ReportCSV = ReportCSV;
            Globals.ReportPDF = ReportPDF;
            Globals.ReportQuant = ReportQuant;
            Globals.ReportDataXML = ReportDataXML;
            // Same rule as on load: with no format selected, auto-save is saved as off.
            if (!ReportExcelXML && !ReportCSV && !ReportPDF && !ReportQuant && !ReportDataXML)
                Globals.ReportAutoSave = false;

            // Folders are trimmed but not checked here. VetFolders is the method that checks them.
            Globals.ProtocolFolder = ProtocolFolder.Trim();
            Globals.ReportFolder = ReportFolder.Trim();

            Globals.ReportRoundData = ReportRoundData;
            Globals.ReportRoundSigDig = Utils.EnforceLimit(Utils.Parse(ReportRoundSigDig, Globals.ReportRoundSigDig), 2, 8);

            Globals.DefaultUseBulkCassettes = DefaultUseHighVol;
            Globals.ShowLidPrompt = ShowLidPrompt;
            Globals.ReportPrintSigLines = ReportPrintSigLines;
            Globals.ReportHistory = ReportHistory;
            Globals.SuppressRunHelpPanel = SuppressRunHelpPanel;
            Globals.ReportPageSize = PDF.IndexToIntPageSize(PageSizeIndex);
            Globals.SignPDFReports = SignPDFReports;
            Globals.PDFSignCertificate = PDFSignCertificate;
            Globals.AttachResultImage = AttachResultImage;

            // Saves the application's Properties.Settings store, which is separate from the XML
            // written by WriteToXML.
            Bridelor.Properties.Settings.Default.Save();

            // Must run before Persist.PersistentValuesChanged, so the Specific globals and plate
            // volumes are included in what is persisted.
            OKBtn_ClickSpecific();

            Persist.PersistentValuesChanged();
            // Broadcast after all globals are written, so listeners see the new units and values
            // together.
            Globals.SendGlobalEvent(GlobalEvents.UnitsChange, null);

            Close();
        }

        /// <summary>
        /// Builds a name-to-value map of the Globals the OK path overwrites. Values are strings,
        /// except "ReportOverwrite", which is a bool derived from the overwrite mode.
        /// </summary>
        private Dictionary<string, object> _GlobalSettingsToDictionary()
        {
            Dictionary<string, object> settings = new Dictionary<string, object>();
            settings.Add("DefaultVolumeUnit", Globals.DefaultVolumeUnit.ToString());
            settings.Add("DefaultFluidClassID", Globals.DefaultFluidClassID.ToString());
            settings.Add("DefaultDispenseByVol", Globals.DefaultDispenseByVol.ToString());
            settings.Add("DefaultStockConcentrationUnit", Globals.DefaultStockConcentrationUnit.ToString());
            settings.Add("DefaultStockConcentration", Globals.DefaultStockConcentration.ToString());
            settings.Add("VolSignificant", Globals.VolSignificant.ToString());
            settings.Add("LgVolDecimals", Globals.LgVolDecimals.ToString());
            settings.Add("ReportAutoSave", Globals.ReportAutoSave.ToString());
            settings.Add("ReportNoSaveFail", Globals.ReportNoSaveFail.ToString());
            settings.Add("ReportUseFixedName", Globals.ReportUseFixedName.ToString());
            settings.Add("ReportOverwrite", Globals.ReportOverwriteMode == ReportOverwriteModes.Overwrite);
            settings.Add("ReportOverwriteMode", Globals.ReportOverwriteMode.ToString());
            settings.Add("ReportExcelXML", Globals.ReportExcelXML.ToString());
            settings.Add("ReportCSV", Globals.ReportCSV.ToString());
            settings.Add("ReportPDF", Globals.ReportPDF.ToString());
            settings.Add("ReportQuant", Globals.ReportQuant.ToString());
            settings.Add("ReportDataXML", Globals.ReportDataXML.ToString());
            settings.Add("ProtocolFolder", Globals.ProtocolFolder.ToString());
            settings.Add("ReportFolder", Globals.ReportFolder.ToString());
            settings.Add("ReportRoundData", Globals.ReportRoundData.ToString());
            settings.Add("ReportRoundSigDig", Globals.ReportRoundSigDig.ToString());
            settings.Add("DefaultUseBulkCassettes", Globals.DefaultUseBulkCassettes.ToString());
            settings.Add("ShowLidPrompt", Globals.ShowLidPrompt.ToString());
            settings.Add("ReportPrintSigLines", Globals.ReportPrintSigLines.ToString());
            settings.Add("ReportHistory", Globals.ReportHistory.ToString());
            settings.Add("SuppressRunHelpPanel", Globals.SuppressRunHelpPanel.ToString());
            settings.Add("ReportPageSize", Globals.ReportPageSize.ToString());
            settings.Add("SignPDFReports", Globals.SignPDFReports.ToString());
            settings.Add("AttachResultImage", Globals.AttachResultImage.ToString());
            // A null certificate is left out rather than stored as an empty string.
            if (Globals.PDFSignCertificate != null)
                settings.Add("PDFSignCertificate", Globals.PDFSignCertificate.ToString());
            settings.Add("EnableGxP", Globals.EnableGxP.ToString());
            return settings;
        }

        /// <summary>
        /// Closes without touching Globals. The plate volume edits stay in the discarded buffer.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateTextBoxesAndSetOK();
        }

        /// <summary>
        /// Disables OK, then pushes each visible registered text box into its bound property so its
        /// validation rules run. OK is re-enabled only if every visible box passes; hidden boxes
        /// are skipped, so they never block OK.
        /// </summary>
        private void ValidateTextBoxesAndSetOK()
        {
            OKBtn.IsEnabled = false;
            foreach (TextBox tb in ValidatedTBs)
            {
                if (!tb.IsVisible)
                    continue;

                tb.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                // UpdateSource calls a property setter, and OnPropertyChanged enables OK. OK is
                // therefore disabled again after each push, so an error found in this box leaves
                // it disabled.
                OKBtn.IsEnabled = false;
                if (Validation.GetHasError(tb))
                    return;
            }
            OKBtn.IsEnabled = true;
        }

        /// <summary>
        /// A class change reshapes which fields apply before the change is counted as a settings
        /// edit.
        /// </summary>
        private void FluidClassesCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateForClassAndUpdateEnableFields();
            Settings_Changed();
        }

        /// <summary>
        /// Applies the selected fluid class's rules to the concentration and dispense fields, then
        /// rebuilds the concentration validation. With no class selected, nothing changes.
        /// </summary>
        private void UpdateForClassAndUpdateEnableFields()
        {
            FluidClass fc = FluidClassesCB.SelectedItem as FluidClass;
            if (fc == null) return;

            if (fc.IsCells)
            {
                // Cell concentrations are whole numbers. "12.7" becomes "12", and empty or
                // unparsable text becomes "0" because double.TryParse leaves 0.
                double conc;
                double.TryParse(DefaultFluidConcentration, out conc);
                DefaultFluidConcentration = ((int)conc).ToString();
                // Counted cells cannot be dispensed by volume.
                if (fc.IsCountedCells)
                    DefaultDispenseByVol = false;
            }

            UpdateForClassAndUpdateEnableFieldsSpecific(fc);
            UpdateConcValidation(fc);
        }

        /// <summary>
        /// Switching by-volume mode changes whether an empty concentration is valid, so validation
        /// is rebuilt before OK is enabled.
        /// </summary>
        private void DefaultDispenseBy_Changed(object sender, RoutedEventArgs e)
        {
            FluidClass fc = FluidClassesCB.SelectedItem as FluidClass;
            if (fc == null) return;

            UpdateConcValidation(fc);
            OKBtn.IsEnabled = true;
        }

        /// <summary>
        /// Sets the rules on both concentration boxes. When dispensing by volume, or for counted
        /// cells, the box may be empty and 0 is accepted. Otherwise a value above 0 is required.
        /// Validation is then re-run, which sets OK.
        /// </summary>
        private void UpdateConcValidation(FluidClass fc)
        {
            bool emptyOK = DefaultDispenseByVol || fc.IsCountedCells;
            ConcEditRule.EmptyOK = CellConcEditRule.EmptyOK = emptyOK;
            ConcEditRule.ExclusiveMin = CellConcEditRule.ExclusiveMin = !emptyOK;
            ValidateTextBoxesAndSetOK();
        }

        /// <summary>
        /// Replaces the certificate with whatever Certificates.SelectCertificate returns.
        /// </summary>
        private void SelectCertificateBtn_Click(object sender, RoutedEventArgs e)
        {
            PDFSignCertificate = Certificates.SelectCertificate();
            OnPropertyChanged("PDFSignCertificate");
        }

        /// <summary>
        /// The second half of the OK path: plate assay volumes, unit and plate defaults, DMSO and
        /// shake settings, backfill order, concentration display, report detail flags, cell
        /// defaults, and the session protocol folder.
        /// </summary>
        private void OKBtn_ClickSpecific()
        {
            // Stores the assay volume text still showing for the current plate, which no selection
            // change has stored yet.
            GetAssayVolume(AssayWellPlate);
            // Every plate in WellPlate.WellPlates must have a key in the buffer, or the lookup
            // throws.
            foreach (WellPlate p in WellPlate.WellPlates)
                p.DefaultAssayVolume = AssayVolumeForPlateID[p.FullID];

            Globals.DefaultMolarityConcentrationUnit = DefaultMolarityConcentrationUnit;
            Globals.DefaultMassConcentrationUnit = DefaultMassConcentrationUnit;
            Globals.DefaultWellPlate = DefaultWellPlate;
            // Percentage text back to a fraction: "2" becomes 0.02. Unparsable text keeps the
            // current value, and negatives are held at 0.
            Globals.DefaultDMSOLimit = Utils.EnforceMinimum(Utils.Parse(DefaultDMSOLimit, Globals.DefaultDMSOLimit * 100.0), 0.0) / 100.0;

            Globals.DefaultShakePerFluid = DefaultShakePerFluid;
            Globals.DefaultShakeDuration = Utils.EnforceMinimum(Utils.Parse(DefaultShakeDuration, Globals.DefaultShakeDuration), 0);
            // A duration of 0 switches shaking per fluid off even if its box was checked.
            if (Globals.DefaultShakeDuration < 1) Globals.DefaultShakePerFluid = false;

            Globals.DefaultShakePerWell = DefaultShakePerWell;
            Globals.DefaultShakeThreshold = Utils.EnforceMinimum(Utils.Parse(DefaultShakeThreshold, Globals.DefaultShakeThreshold), 0.0);
            // A threshold of 0 or less switches shaking per well off.
            if (Globals.DefaultShakeThreshold <= 0) Globals.DefaultShakePerWell = false;

            Globals.DefaultBackfillOrder = (DefaultDispenseOrder.Ob is BackfillOrders) ? (BackfillOrders)DefaultDispenseOrder.Ob : BackfillOrders.Mixed;

            Globals.ConcSignificant = Utils.EnforceLimit(Utils.Parse(ConcSignificant, Globals.ConcSignificant), 2, 8);
            Globals.LgConcDecimals = Utils.EnforceLimit(Utils.Parse(LgConcDecimals, Globals.LgConcDecimals), 0, 8);

            Globals.Properties.MoreFluidInfo = MoreFluidInfo;
            Globals.ReportInclNoDispense = ReportInclNoDispense;
            Globals.ReportAllWellsInTabDetail = ReportAllWellsInTabDetail;
            Globals.ValidatePlateID = ValidatePlateID;

            Globals.DefaultDisplayCellPeakVolumeGraph = DefaultDisplayCellPeakVolumeGraph;
            Globals.DefaultCellFluidEstMult = DefaultCellFluidEstMult;
            Globals.DefaultPeakConcAllowedVariation = DefaultPeakConcAllowedVariation;
            Globals.SessionProtocolFolder = ProtocolFolder;
        }

        // *** DefaultClass & UI ***
        private void UpdateForClassAndUpdateEnableFieldsSpecific(FluidClass fc)
        {
            // By-volume-only classes have no concentration: the text is cleared and by-volume
            // dispensing is forced on.
            if (fc.ByVolOnly)
            {
                DefaultFluidConcentration = "";
                DefaultDispenseByVol = true;
            }

            // Both fields are disabled for by-volume-only classes; counted cells then also disable
            // the dispense-by choice.
            EnableConc = EnableDispenseBy = !fc.ByVolOnly;

            if (fc.IsCountedCells)
                EnableDispenseBy = false;

            // The dispense-by control shows count-by-volume units for cell classes and molarity
            // units otherwise.
            DispenseByT.UnitType = fc.IsCells ? UnitType.CountByVol : UnitType.Molarity;
        }

        /// <summary>
        /// Resets every global this dialog manages to its built-in default. The fluid defaults and
        /// the Specific group are applied through their own methods.
        /// </summary>
        public static void SetDefaults()
        {
            Globals.DefaultVolumeUnit = Units.FindUnitByStringID(Units.VolumeUnits, "nL");
            Globals.DefaultCountConcentrationUnit = Units.FindUnitByStringID(Units.CountConcentrationUnits, "count_µL");
            SetFluidDefaults();

            Globals.ConcSignificant = 3;
            Globals.VolSignificant = 3;
            Globals.LgConcDecimals = 1;
            Globals.LgVolDecimals = 1;
            Globals.SuppressRunHelpPanel = false;

            Globals.ReportAutoSave = true;
            Globals.ReportNoSaveFail = false;
            Globals.ReportUseFixedName = false;
            Globals.ReportFixedName = "";
            Globals.ReportOverwriteMode = ReportOverwriteModes.MakeUnique;
            Globals.ReportExcelXML = true;
            Globals.ReportCSV = false;
            Globals.ReportPDF = false;
            Globals.ReportQuant = false;
            Globals.ReportDataXML = false;
            Globals.ReportRoundData = false;
            Globals.ReportRoundSigDig = 4;

            Globals.ProtocolFolder = Utils.DefaultProtocolFolder;
            Globals.ReportFolder = Utils.DefaultReportFolder;

            Globals.DefaultUseBulkCassettes = true;
            Globals.ShowLidPrompt = false;
            Globals.ValidatePlateID = false;
            Globals.ReportPrintSigLines = true;
            Globals.ReportHistory = false;
            Globals.ReportPageSize = 0;
            Globals.SignPDFReports = false;
            Globals.PDFSignCertificate = null;
            Globals.AttachResultImage = false;
            Globals.SimulationDelay = 250;

            SetDefaultsSpecific();
        }

        /// <summary>
        /// Defaults for the Specific group. It also sets
        /// Globals.DefaultPrioritizeSurfactantFreeCassettes and Globals.MinimumCellDispenseVolume,
        /// which the dialog does not edit.
        /// </summary>
        public static void SetDefaultsSpecific()
        {
            Globals.DefaultMolarityConcentrationUnit = Units.FindUnitByStringID(Units.MolarityConcentrationUnits, "µM");
            Globals.DefaultMassConcentrationUnit = Units.FindUnitByStringID(Units.MassConcentrationUnits, "ng_mL");
            Globals.DefaultWellPlate = WellPlate.FindWellPlateByFullID("Default96");
            Globals.DefaultDMSOLimit = 0.01;
            Globals.DefaultShakePerFluid = false;
            Globals.DefaultShakeDuration = 5;
            Globals.DefaultShakePerWell = false;
            Globals.DefaultShakeThreshold = 100;
            Globals.DefaultPrioritizeSurfactantFreeCassettes = true;
            Globals.DefaultBackfillOrder = BackfillOrders.Mixed;
            // Takes the entry at index 2 of CellDispenseStrategy.ProtocolStrategyList.
            Globals.DefaultCellDispenseStrategy = CellDispenseStrategy.ProtocolStrategyList[2];
            Globals.DefaultDisplayCellPeakVolumeGraph = true;
            Globals.DefaultCellFluidEstMult = 1.4;
            Globals.DefaultPeakConcAllowedVariation = 10;
            Globals.MinimumCellDispenseVolume = 4;
            Globals.Properties.MoreFluidInfo = true;
            Globals.ReportInclNoDispense = false;
            Globals.ReportAllWellsInTabDetail = false;
        }

        /// <summary>
        /// Resets class, by-volume mode and stock concentration together. FixFluidDefaults also
        /// calls it when the class ID cannot be reconciled.
        /// </summary>
        private static void SetFluidDefaults()
        {
            Globals.DefaultFluidClassID = 0;
            Globals.DefaultDispenseByVol = false;
            SetFluidDefaultsSpecific();
        }

        /// <summary>
        /// Both the stock and cell concentrations are given in
        /// Units.DefaultAndLegacyStockConcentrationUnit and stored converted to default units.
        /// </summary>
        private static void SetFluidDefaultsSpecific()
        {
            Globals.DefaultStockConcentrationUnit = Units.DefaultAndLegacyStockConcentrationUnit;
            Globals.DefaultStockConcentration = Units.ToDefaultUnits(10.0, Units.DefaultAndLegacyStockConcentrationUnit);
            Globals.DefaultCellConcentration = Units.ToDefaultUnits(200, Units.DefaultAndLegacyStockConcentrationUnit);
        }

        /// <summary>
        /// Callback from XML.ParseAttributesAndChildren for each node under the settings element.
        /// It matches on the lower-cased node name, so names are case-insensitive, and writes the
        /// value to Globals. Names it does not handle go to ParseAttributesAndElementsSpecific.
        /// </summary>
        public static void ParseAttributesAndElements(XPathNavigator nav)
        {
            // Blank or whitespace values are skipped, so an empty element leaves the current
            // global untouched.
            if (string.IsNullOrWhiteSpace(nav.Value)) return;

            // Any exception from a value conversion is caught and logged with the node name,
            // leaving that global as it was. This covers bad numbers, unknown enum names, and
            // exceptions from the Specific parser.
            try
            {
                Unit u;
                switch (nav.Name.ToLowerInvariant())
                {
                    case ("defaultvolumeunit"):
                        u = Units.FindUnitByStringID(Units.VolumeUnits, nav.Value);
                        if (u != null)
                            Globals.DefaultVolumeUnit = u;
                        else
                            logger.Warn("Invalid DefaultVolumeUnit setting: " + nav.Value);
                        break;
                    case ("defaultfluidclass"):
                        Globals.DefaultFluidClassID = nav.ValueAsInt;
                        break;
                    // Two names map to the stock concentration, which is read as a raw number in
                    // default units.
                    case ("defaultconcentration"):
                    case ("defaultfluidconc"):
                        Globals.DefaultStockConcentration = nav.ValueAsDouble;
                        break;
                    case ("defaultfluidconcunit"):
                        u = Units.FindConcentrationUnitByStringID(nav.Value);
                        if (u != null)
                            Globals.DefaultStockConcentrationUnit = u;
                        else
                            logger.Warn("Invalid DefaultFluidConcentrationUnit setting: " + nav.Value);
                        break;
                    case ("defaultdispensebyvol"):
                        Globals.DefaultDispenseByVol = XML.ParseBooleanValue(nav);
                        break;
                    case ("volsignificant"):
                        Globals.VolSignificant = nav.ValueAsInt;
                        break;
                    case ("lgvoldecimals"):
                        Globals.LgVolDecimals = nav.ValueAsInt;
                        break;
                    case ("reportautosave"):
                        Globals.ReportAutoSave = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportnosavefail"):
                        Globals.ReportNoSaveFail = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportusefixedname"):
                        Globals.ReportUseFixedName = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportfixedname"):
                        Globals.ReportFixedName = nav.Value.Trim();
                        break;
                    // Sets the separate Globals.ReportOverwrite flag. WriteToXML writes
                    // ReportOverwriteMode only, not this flag.
                    case ("reportoverwrite"):
                        Globals.ReportOverwrite = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportoverwritemode"):
                        // Enum.Parse is case-sensitive here, and an unknown name throws into the
                        // catch below.
                        Globals.ReportOverwriteMode = (ReportOverwriteModes)Enum.Parse(typeof(ReportOverwriteModes), nav.Value.Trim());
                        break;
                    case ("reportexcelxml"):
                        Globals.ReportExcelXML = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportcsv"):
                        Globals.ReportCSV = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportpdf"):
                        Globals.ReportPDF = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportquant"):
                        // Ignored entirely when quantitation is not supported, so the global keeps
                        // its current value.
                        if (PCR.SupportQuant)
                            Globals.ReportQuant = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportdataxml"):
                        Globals.ReportDataXML = XML.ParseBooleanValue(nav);
                        break;
                    // In screenshot mode, ReadFromXML has already set the folders, and stored
                    // paths must not replace them.
                    case ("protocolfolder"):
                        if (!Globals.ScreenshotMode)
                            Globals.ProtocolFolder = nav.Value.Trim();
                        break;
                    case ("reportfolder"):
                        if (!Globals.ScreenshotMode)
                            Globals.ReportFolder = nav.Value.Trim();
                        break;
                    case ("reportrounddata"):
                        Globals.ReportRoundData = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportroundsigdig"):
                        Globals.ReportRoundSigDig = nav.ValueAsInt;
                        break;
                    // Both names, including "defaultused4" written by WriteToXML, set the
                    // bulk-cassette default.
                    case ("d4available"):
                    case ("defaultused4"):
                        Globals.DefaultUseBulkCassettes = XML.ParseBooleanValue(nav);
                        break;
                    case ("showlidprompt"):
                        Globals.ShowLidPrompt = XML.ParseBooleanValue(nav);
                        break;
                    case ("validateplateid"):
                        Globals.ValidatePlateID = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportprintsiglines"):
                        Globals.ReportPrintSigLines = XML.ParseBooleanValue(nav);
                        break;
                    case ("reporthistory"):
                        Globals.ReportHistory = XML.ParseBooleanValue(nav);
                        break;
                    case ("suppressrunhelppanel"):
                        Globals.SuppressRunHelpPanel = XML.ParseBooleanValue(nav);
                        break;
                    case ("reportpagesize"):
                        Globals.ReportPageSize = nav.ValueAsInt;
                        break;
                    case ("signpdfreports"):
                        Globals.SignPDFReports = XML.ParseBooleanValue(nav);
                        break;
                    case ("attachresultimage"):
                        Globals.AttachResultImage = XML.ParseBooleanValue(nav);
                        break;
                    case ("pdfsigncertificate"):
                        Globals.PDFSignCertificate = nav.Value.Trim();
                        break;
                    // Recognised but ignored, so it does not reach the Specific parser.
                    case ("feature"):
                        break;
                    // Any non-blank value turns EnableGxP off, whatever the value says.
                    case ("enablegxp"):
                        Globals.EnableGxP = false;
                        break;
                    case ("simulationdelay"):
                        Globals.SimulationDelay = nav.ValueAsInt;
                        break;
                    default:
                        ParseAttributesAndElementsSpecific(nav);
                        break;
                }
            }
            catch (Exception e) { logger.Warn("Exception parsing settings (" + nav.Name + "):\n" + Utils.ExceptionString(e)); }
        }

        /// <summary>
        /// Loads the settings element into Globals, then fixes up the fluid defaults. In screenshot
        /// mode, the folders are first set to fixed paths, which the parser then leaves alone.
        /// </summary>
        public static void ReadFromXML(XPathNavigator nav)
        {
            if (Globals.ScreenshotMode)
            {
                Globals.ProtocolFolder = "C:\\Users\\DispenserUser\\Documents\\Patterning\\Protocols";
                Globals.ReportFolder = "C:\\Users\\DispenserUser\\Documents\\Patterning\\Reports";
            }

            XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
            // Runs after all nodes are read, so class, concentration, unit and by-volume mode are
            // reconciled as a set, whatever order they appear in.
            FixFluidDefaults();

            // Beta builds always show the run help panel, whatever the file says.
            if (Globals.IsBeta)
                Globals.SuppressRunHelpPanel = false;
        }

        /// <summary>
        /// Reconciles the global fluid class, concentration, unit and by-volume flag in place
        /// through ref parameters. If FluidClass.FixConcAndUnitsAndByVol returns true, the error is
        /// logged and all fluid defaults are reset.
        /// </summary>
        private static void FixFluidDefaults()
        {
            FixFluidDefaultsSpecific();

            if (FluidClass.FixConcAndUnitsAndByVol(Globals.DefaultFluidClassID, ref Globals.DefaultStockConcentration, ref Globals.DefaultStockConcentrationUnit, ref Globals.DefaultDispenseByVol))
            {
                logger.Error("Invalid fluid class " + Globals.DefaultFluidClassID.ToString() + " read from config or during settings save");
                SetFluidDefaults();
            }
        }

        /// <summary>
        /// Writes the settings element. Element names match the cases in the two parsers once
        /// lower-cased, so a written file reads back into the same globals.
        /// </summary>
        public static void WriteToXML(XmlWriter writer)
        {
            writer.WriteStartElement("Settings");

            writer.WriteElementString("DefaultVolumeUnit", Globals.DefaultVolumeUnit.ID.ToString());
            writer.WriteElementString("DefaultFluidClass", Globals.DefaultFluidClassID.ToString());
            // The unit and concentration are written only together. With no unit, both are left
            // out, and the reader keeps whatever defaults are already set.
            if (Globals.DefaultStockConcentrationUnit != null)
            {
                writer.WriteElementString("DefaultFluidConcUnit", Globals.DefaultStockConcentrationUnit.ID.ToString());
                // Invariant culture keeps the decimal point a '.', whatever the user's locale,
                // which is what nav.ValueAsDouble expects when reading back.
                writer.WriteElementString("DefaultFluidConc", Utils.Round(Globals.DefaultStockConcentration, 13).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            writer.WriteElementString("DefaultDispenseByVol", Globals.DefaultDispenseByVol.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteElementString("VolSignificant", Globals.VolSignificant.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("LgVolDecimals", Globals.LgVolDecimals.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteElementString("ReportAutoSave", Globals.ReportAutoSave.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportNoSaveFail", Globals.ReportNoSaveFail.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportUseFixedName", Globals.ReportUseFixedName.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportFixedName", Globals.ReportFixedName);
            writer.WriteElementString("ReportOverwriteMode", Globals.ReportOverwriteMode.ToString());
            writer.WriteElementString("ReportExcelXML", Globals.ReportExcelXML.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportCSV", Globals.ReportCSV.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportPDF", Globals.ReportPDF.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Mirrors the reader: ReportQuant exists in the file only when quantitation is
            // supported.
            if (PCR.SupportQuant)
                writer.WriteElementString("ReportQuant", Globals.ReportQuant.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportDataXML", Globals.ReportDataXML.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportRoundData", Globals.ReportRoundData.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportRoundSigDig", Globals.ReportRoundSigDig.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Screenshot mode never writes its fixed folder paths over the stored ones.
            if (!Globals.ScreenshotMode)
            {
                writer.WriteElementString("ProtocolFolder", Globals.ProtocolFolder);
                writer.WriteElementString("ReportFolder", Globals.ReportFolder);
            }

            writer.WriteElementString("DefaultUseD4", Globals.DefaultUseBulkCassettes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ShowLidPrompt", Globals.ShowLidPrompt.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportPrintSigLines", Globals.ReportPrintSigLines.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportHistory", Globals.ReportHistory.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("SuppressRunHelpPanel", Globals.SuppressRunHelpPanel.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportPageSize", Globals.ReportPageSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("SignPDFReports", Globals.SignPDFReports.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A null certificate produces an empty element, which the reader skips as blank.
            writer.WriteElementString("PDFSignCertificate", Globals.PDFSignCertificate);
            writer.WriteElementString("AttachResultImage", Globals.AttachResultImage.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("EnableGxP", Globals.EnableGxP.ToString());
            writer.WriteElementString("SimulationDelay", Globals.SimulationDelay.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Written inside the same Settings element, before it is closed.
            WriteToXMLSpecific(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Callback over a DefaultAssayVolume element's attributes and children. It records the
        /// value of any node named "id", case-insensitively, as the target plate's FullID.
        /// </summary>
        public static void ParseDefaultAssayVolume(XPathNavigator nav)
        {
            if (string.IsNullOrWhiteSpace(nav.Value)) return;

            try
            {
                string n = nav.Name.ToLowerInvariant();
                if (n == "id")  DefaultAssayVolumeFullID = nav.Value;
            }
            catch (Exception e) { logger.Warn("Exception parsing DefaultAssayVolume:\n" + Utils.ExceptionString(e)); }
        }

        /// <summary>
        /// Second-stage parser for names ParseAttributesAndElements does not handle. Unknown names
        /// fall through without a warning. It runs inside the caller's try, so conversion errors
        /// are logged there.
        /// </summary>
        public static void ParseAttributesAndElementsSpecific(XPathNavigator nav)
        {
            Unit u; WellPlate p;
            string n = nav.Name.ToLowerInvariant();

            switch (n)
            {
                case ("defaultconcentrationunit"):
                case ("defaultmolarityconcunit"):
                    u = Units.FindUnitByStringID(Units.MolarityConcentrationUnits, nav.Value);
                    if (u != null)
                        Globals.DefaultMolarityConcentrationUnit = u;
                    else
                        logger.Warn("Invalid DefaultMolarityConcUnit setting: " + nav.Value);
                    break;
                case ("defaultmassconcunit"):
                    u = Units.FindUnitByStringID(Units.MassConcentrationUnits, nav.Value);
                    if (u != null)
                        Globals.DefaultMassConcentrationUnit = u;
                    else
                        logger.Warn("Invalid DefaultMassConcUnit setting: " + nav.Value);
                    break;
                case ("defaultcountconcunit"):
                    u = Units.FindUnitByStringID(Units.CountConcentrationUnits, nav.Value);
                    if (u != null)
                        Globals.DefaultCountConcentrationUnit = u;
                    else
                        logger.Warn("Invalid DefaultCountConcUnit setting: " + nav.Value);
                    break;
                case ("defaultwellplate"):
                    p = WellPlate.FindWellPlateByFullID(nav.Value);
                    // An unknown plate is logged. A plate with more wells than
                    // Device.MaxPlateWells is ignored silently, leaving the current default plate.
                    if (p == null)
                        logger.Warn("Invalid Default Well Plate setting: " + nav.Value);
                    else if (p.WellQty <= Device.MaxPlateWells)
                        Globals.DefaultWellPlate = p;
                    break;
                case ("defaultbackfillorder"):
                    Globals.DefaultBackfillOrder = Utils.ParseEnum<BackfillOrders>(nav.Value, Globals.DefaultBackfillOrder);
                    break;
                case ("defaultdmsolimit"):
                    Globals.DefaultDMSOLimit = nav.ValueAsDouble;
                    break;
                case ("defaultshakeperfluid"):
                    Globals.DefaultShakePerFluid = XML.ParseBooleanValue(nav);
                    break;
                case ("defaultshakeduration"):
                    Globals.DefaultShakeDuration = nav.ValueAsInt;
                    break;
                case ("defaultshakeperwell"):
                    Globals.DefaultShakePerWell = XML.ParseBooleanValue(nav);
                    break;
                case ("defaultshakethreshold"):
                    Globals.DefaultShakeThreshold = nav.ValueAsDouble;
                    break;
                case ("defaultassayvolume"): // NB: DefaultAssayVolumes occur after WellPlate has been parsed
                    // Cleared first, so an ID from an earlier element cannot be applied to this
                    // one.
                    DefaultAssayVolumeFullID = null;
                    XML.ParseAttributesAndChildren(nav, ParseDefaultAssayVolume); // gets WellPlate.FullID
                    if (string.IsNullOrWhiteSpace(DefaultAssayVolumeFullID))
                    {
                        logger.Warn("Missing DefaultAssayVolume FulID for value: " + nav.Value);
                        break;
                    }

                    // The element's text is the volume in default units. A plate ID that is not
                    // found is skipped without a warning.
                    p = WellPlate.FindWellPlateByFullID(DefaultAssayVolumeFullID);
                    if (p != null)
                        p.DefaultAssayVolume = nav.ValueAsDouble;

                    break;
                case ("concsignificant"):
                    Globals.ConcSignificant = nav.ValueAsInt;
                    break;
                case ("lgconcdecimals"):
                    Globals.LgConcDecimals = nav.ValueAsInt;
                    break;
                case ("morefluidinfo"):
                    Globals.Properties.MoreFluidInfo = XML.ParseBooleanValue(nav);
                    break;
                case ("reportinclnodispense"):
                    Globals.ReportInclNoDispense = XML.ParseBooleanValue(nav);
                    break;
                case ("reportallwellsintabdetail"):
                    Globals.ReportAllWellsInTabDetail = XML.ParseBooleanValue(nav);
                    break;
            }
        }

        /// <summary>
        /// Empty hook; FixFluidDefaults calls it before the class check.
        /// </summary>
        private static void FixFluidDefaultsSpecific()
        {
        }

        /// <summary>
        /// Writes the Specific group. Units are written by ID and the default plate by FullID,
        /// matching the lookups in ParseAttributesAndElementsSpecific.
        /// </summary>
        public static void WriteToXMLSpecific(XmlWriter writer)
        {
            // Units:
            writer.WriteElementString("DefaultMolarityConcUnit", Globals.DefaultMolarityConcentrationUnit.ID.ToString());
            writer.WriteElementString("DefaultMassConcUnit", Globals.DefaultMassConcentrationUnit.ID.ToString());
            writer.WriteElementString("DefaultCountConcUnit", Globals.DefaultCountConcentrationUnit.ID.ToString());

            // Defaults:
            writer.WriteElementString("DefaultWellPlate", Globals.DefaultWellPlate.FullID);

            writer.WriteElementString("DefaultDMSOLimit", Utils.Round(Globals.DefaultDMSOLimit, 13).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("DefaultShakePerFluid", Globals.DefaultShakePerFluid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("DefaultShakeDuration", Globals.DefaultShakeDuration.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("DefaultShakePerWell", Globals.DefaultShakePerWell.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("DefaultShakeThreshold", Utils.Round(Globals.DefaultShakeThreshold, 13).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("DefaultBackfillOrder", Globals.DefaultBackfillOrder.ToString());

            writer.WriteElementString("ConcSignificant", Globals.ConcSignificant.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("LgConcDecimals", Globals.LgConcDecimals.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteElementString("MoreFluidInfo", Globals.Properties.MoreFluidInfo.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportInclNoDispense", Globals.ReportInclNoDispense.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ReportAllWellsInTabDetail", Globals.ReportAllWellsInTabDetail.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("ValidatePlateID", Globals.ValidatePlateID.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Writes one DefaultAssayVolume element per plate, with the plate's FullID as the ID
            // attribute and the rounded volume as text. This is the layout ParseDefaultAssayVolume
            // and the "defaultassayvolume" case read back.
            foreach (WellPlate wp in WellPlate.WellPlates)
            {
                writer.WriteStartElement("DefaultAssayVolume");
                writer.WriteAttributeString("ID", wp.FullID);
                writer.WriteValue(Utils.Round(wp.DefaultAssayVolume, 13));
                writer.WriteEndElement();
            }
        }

        // On check, also turn on PDF reports; on uncheck leave as is
        private void AttachResultImage_Checked(object sender, RoutedEventArgs e)
        {
            PDFCB.IsChecked = true;
        }

        // Beta Feature Access Key

        private void BetaFeatureAccessKeyPB_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Keeps the shared key value in step with the password box. The Check button is
            // enabled only while the key is non-empty.
            BetaFeatureAccessKeyVal = ((PasswordBox)sender).Password;
            if ( string.IsNullOrEmpty(BetaFeatureAccessKeyVal) )
            {
                BetaFeatureAccessKeyCheckBtn.IsEnabled = false;
                return;
            }
            BetaFeatureAccessKeyCheckBtn.IsEnabled = true;
        }

        // On text change enable the Check button when a key is entered:
        private void BetaFeatureAccessKeyTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            BetaFeatureAccessKeyVal = ((TextBox)sender).Text;
            if ( string.IsNullOrEmpty(BetaFeatureAccessKeyVal) )
            {
                BetaFeatureAccessKeyCheckBtn.IsEnabled = false;
                return;
            }
            BetaFeatureAccessKeyCheckBtn.IsEnabled = true;
        }

        // On Check / registration button click, if the key is correct, close the settings window:
        private void BetaFeatureAccessKeyCheckBtn_Click(object sender, RoutedEventArgs e)
        {
            // Registration runs before the log line. If the key is accepted, the window is already
            // closing when the press is logged.
            BeatFeatAccessRegistration();
            user_logger.Debug("Beta feature registration button pressed (user)");
        }

        // Show Beta Access Key Check box: checked is shown, unchecked is hidden:
        private void BetaFeatureAccessKeyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Swaps to the visible text box. It carries over the key and puts the caret after its
            // last character so typing continues at the end.
            BetaFeatureAccessKeyPB.Visibility = Visibility.Collapsed;
            BetaFeatureAccessKeyTB.Visibility = Visibility.Visible;
            BetaFeatureAccessKeyTB.Text = BetaFeatureAccessKeyVal;
            BetaFeatureAccessKeyTB.CaretIndex = BetaFeatureAccessKeyTB.Text.Length;
            BetaFeatureAccessKeyTB.Focus();
            user_logger.Debug("Show access key check box checked (user)");
        }

        private void BetaFeatureAccessKeyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Swaps back to the password box, carrying the key over so nothing typed in the text
            // box is lost.
            BetaFeatureAccessKeyTB.Visibility = Visibility.Collapsed;
            BetaFeatureAccessKeyPB.Visibility = Visibility.Visible;
            BetaFeatureAccessKeyPB.Password = BetaFeatureAccessKeyVal;
            BetaFeatureAccessKeyPB.Focus();
            user_logger.Debug("Show access key check box unchecked (user)");
        }

        // Register for beta features with Access Key on settings menu
        private void BeatFeatAccessRegistration()
        {
            // If the key is correct, close the dialog
            bool keyCorrect = BetaFeatureAccess.BetaFeatAccessRegistration(BetaFeatureAccessKeyVal);
            // Closes without going through OKBtn_Click, so other edits made in the dialog are not
            // written to Globals.
            if ( keyCorrect )
            {
                Close();
            }
        }

        // **INotifyPropertyChanged Members**
        public event PropertyChangedEventHandler PropertyChanged;

        // Create the OnPropertyChanged method to raise the event
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raises the change for bindings, then marks the settings as changed. Every bound
            // setter, including assignments made while loading, enables OK.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

            Settings_Changed();
        }
    }
}
