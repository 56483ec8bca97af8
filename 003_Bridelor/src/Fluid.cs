/*
 * Models one fluid in a dispensing protocol: its identity, dispense class, stock concentration and
 * unit, dispense mode, colour and source location. It also covers dilution groups, where a derived
 * fluid takes its class, mode and concentration from a root fluid divided by a dilution factor.
 * Setters keep the derived display strings current, raise property-change notifications for WPF
 * bindings, report stock changes to the owning Protocol, and push root edits down to derived
 * fluids. Much of this is held back while the shared Initializing flag is true, so construction
 * and XML parsing can set fields in any order. Static helpers cover XML and dictionary
 * serialisation, titration compatibility, name parsing and deletion with confirmation.
 */
using Humanizer;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Xml.XPath;

namespace Bridelor
{
    /// <summary>
    /// The debugger shows the ID, the long label and the colour name. Nearly every class-based
    /// property defers to FluidClass using ClassID, so the class must be set before concentration
    /// or dispense mode is interpreted.
    /// </summary>
    [DebuggerDisplay("ID:{ID}  {LongLabel}  {Color.LongName}")]
    public class Fluid : PropertyChangedBase
    {

        /// <summary>
        /// Shared by ClassTip and MakeToolTip to draw the class fluid message as a warning line.
        /// </summary>
        private static SolidColorBrush WarningTextBrush = Brushes.DarkRed;
        private static ILog logger = LogManager.GetLogger("Debug");

        /// <summary>
        /// Derived by the DispenseBy getter from ByVol, the backfill flag and the stock
        /// concentration unit type; it is never stored.
        /// </summary>
        public enum DispenseType
        {
            Volume = 0,
            Concentration = 1,
            CountVolume = 2,
            CountSingle = 3,
            Other = 4
        }
        /// <summary>
        /// Passed to Protocol.StockFluidChanged by InformProtocolOfChange so the protocol knows
        /// which stock attribute of this fluid changed.
        /// </summary>
        public enum FluidChanges
        {
            Concentration = 0,
            Class = 1,
            Color = 2,
            ByVol = 3,
            NoDispense = 4,
        }

        /// <summary>
        /// Used by HighConcentration and HighConcentrationLimit: this one applies to any unit type
        /// that is neither CountByVol nor Mass, the next one to Mass and the last one to
        /// CountByVol.
        /// </summary>
        private const double HIGH_MOLARITY_CONC_WARNING = 10000;
        private const double HIGH_MASS_CONC_WARNING = 3000000;
        private const double HIGH_CELL_CONC_WARNING = 10000000;

        public const int DEFAULT_DMSO_CLASS = 0;
        public const int DEFAULT_DMSO_ROMCLASS = 0;
        public const int DEFAULT_CELL_TYPE = 1;
        public const int AQ_WELL_QTY_LIMIT = 1536;
        public const int AQ_PLATE_QTY_LIMIT = 8;
        public const int AQ_HIGHVOL_PLATE_QTY_LIMIT = 8;
        /// <summary>
        /// Scales MinDispenseVolume down for comparisons: a minimum of 10 gives 9.75, so a
        /// requested volume a little under the nominal minimum still passes.
        /// </summary>
        public const double MIN_DISP_VOLUME_FACTOR = 0.975;
        /// <summary>
        /// DeriveAName builds names with this separator and ParseDerivedFluidName matches it in its
        /// regular expression, so the two must stay in step or saved derived names will no longer
        /// parse.
        /// </summary>
        public const string DERIVED_SEPARATOR = " - ";     // Name separator for dilutions
                                                           // A fluid is a labeled and colored 
                                                           // chemical solvent with a single    
                                                           // dispense class.

        // ID is a unique identifier across protocol modifications
        public int ID { get; set; }

        // Related fluids have a direct mother-child relationship, created by dilution.
        private int _RootFluidID = -1;           // -1 means it's a root or lonely fluid, not child
        /// <summary>
        /// IsRootFluid treats a fluid with RootFluidID below zero and a non-empty list as a root,
        /// and PromptAndRemoveSelectedFluids deletes every fluid listed here together with its
        /// root.
        /// </summary>
        public List<int> RelatedFluidIDs = new List<int>();

        /// <summary>
        /// A setter that stores a value of 0 or more makes IsDerivedFluid true, which switches
        /// metadata lookups, RootBrush and XML output over to the root.
        /// </summary>
        public int RootFluidID
        {
            // This is a root fluid of a collection, or a lonely fluid with no relations.
            // Children fluids should obey instructions of the root fluid, and only provide their own time constraints on top of root instructions
            get { return _RootFluidID; }
            set { _RootFluidID = value; }
        }
        // Returns ID of its root, or itself if it's the root, for a group of related fluids
        public int RootOrThisFluidID
        {
            get
            {
                // For a fluid with ID 7 and no root this returns 7; a fluid derived from root 3
                // returns 3. Related fluids therefore share one value.
                return (_RootFluidID < 0) ? ID : _RootFluidID;
            }
        }
        // The dilution factor relative to the root fluid
        public int DilutionFactorFromRoot { get; set; }
        // If we are related to another fluid object it means we are related to the same root
        public bool IsRelated(Fluid other)
        {
            // Two fluids derived from the same root are related, a root is related to each of its
            // derived fluids, and any fluid is related to itself; null is never related.
            return (other == null) ? false : (other.RootOrThisFluidID == RootOrThisFluidID);
        }
        // This is a derived fluid connected to a root fluid (dilution group or whatever)  
        public bool IsDerivedFluid
        {
            // Any non-negative RootFluidID counts, whether or not the root can still be found.
            get 
            { return RootFluidID >= 0; }
        }
        public bool IsRootFluid
        {
            // A fluid with no root and an empty RelatedFluidIDs list is a lone fluid, so it is
            // neither root nor derived.
            get 
            { return (RootFluidID < 0) && (RelatedFluidIDs.Count > 0); }
        }
        // Fluid.GetMetaDataIDs(): derived fluids will use root metadata.
        private List<int> _MetaDataIDs;    // IDs of the metadata describing what the fluid is used for. Adding here so can be saved between runs
        /// <summary>
        /// A non-derived fluid returns its own list, which may be null. A derived fluid asks its
        /// root, looked up in the report fluids when UseReportFluids is set, and returns null when
        /// the root is missing. The root is not derived, so its own call returns its list directly.
        /// </summary>
        public List<int> GetMetaDataIDs(bool UseReportFluids=false)
        {
            if (!IsDerivedFluid) return _MetaDataIDs;
            Fluid root = GetRootFluid(UseReportFluids);
            if (root == null) return null;
            return root.GetMetaDataIDs();
        }


        // Idx is its index in full list of all fluids, starting at 0 (used for e.g. colors, wells when loaded into wells)
        private int _Idx;
        /// <summary>
        /// The constructors take this position from the protocol's fluid count or from the caller;
        /// BridelorColor.Get and the tooltip number, Idx + 1, both read it.
        /// </summary>
        public int Idx
        {
            set { _Idx = value; OnPropertyChanged("Idx"); }
            get { return _Idx; }
        }

        // DispenseIdx is its abstracted index in full params list of all non-cell, aqueous, and bulk cells. Is -1 for counted cells and non-aqueous.
        public int DispenseIdx { get; set; } = -1;

        // ClassID determines class. It maps to and from DispenseClassID(ROMClassID)
        private int _ClassID;
        /// <summary>
        /// This is read-only outside the class: SetClassID validates and changes it, and
        /// ReadFromXML and GetCopy write the field directly.
        /// </summary>
        public int ClassID
        { get { return _ClassID; } }
        public void SetClassIDAndCellTypeID(int NewClassID, int NewCellTypeID, FrameworkElement Obscure = null)
        {
            // obsolete: cell types are no longer set with the class
        }
        
        /// <summary>
        /// A negative NewClassID keeps the current class. ClassChanged compares the requested ID
        /// before FluidClass.GetValidClassID maps it, and it decides whether the minimum dispense
        /// volume is recomputed for the new class and whether dependent properties are notified.
        /// MinDispenseVolume is also filled in whenever it is still 0.
        /// </summary>
        public void SetClassID(int NewClassID, FrameworkElement Obscure = null)
        {
            if (NewClassID < 0) NewClassID = ClassID;
            bool ClassChanged = NewClassID != ClassID;
            NewClassID = FluidClass.GetValidClassID(NewClassID);
            _ClassID = NewClassID;

            if (ClassChanged || (MinDispenseVolume == 0))
            {
                MinDispenseVolume = Device.MinDispenseVolume(this);
            }
            // _CheckMinDispenseVolume applies the same rule (class changed or volume still 0), so
            // Device.MinDispenseVolume always sees the stored class.
            _CheckMinDispenseVolume(ClassChanged);

            // Fluids with ID -1, such as the one built inside GetCopy or by the Fluid(Protocol,
            // Idx) constructor, raise no notifications here. Derived fluids are refreshed so that
            // they take on the new class.
            if (ClassChanged && ID >= 0)
            {
                OnPropertyChanged("ClassID");
                OnPropertyChanged("ClassAbbr");
                OnPropertyChanged("ClassTip");
                OnPropertyChanged("ShowDispenseByIcon");
                OnPropertyChanged("ClassAndConcentration");
                OnPropertyChanged("IsCellClass");
                OnPropertyChanged("IsBulkCellClass");
                OnPropertyChanged("IsCountedCellClass");
                InformDerivedFluids();
            }
        }

        /// <summary>
        /// Force makes the volume be recomputed even when a value is already set; without it only
        /// an unset volume (0) is filled.
        /// </summary>
        private void _CheckMinDispenseVolume(bool Force)
        {
            if (Force || (MinDispenseVolume == 0))
            {
                MinDispenseVolume = Device.MinDispenseVolume(this);
            }
        }

        public bool IsDMSOClass
        {
            get { return FluidClass.ClassIsDMSO(ClassID); }
        }
        public bool IsAqueousClass
        {
            get { return FluidClass.ClassIsAqueous(ClassID); }
        }
        public bool IsBulkCellClass
        {
            // this cell class is dispensed volumetrically by normal dispense or by bulk dispense head
            get { return FluidClass.ClassIsBulkCells(ClassID); }
        }
        public bool IsCountedCellClass
        {
            // this cell class is dispensed by counting wells and mass fraction
            get { return FluidClass.ClassIsCountedCells(ClassID); }
        }
        public bool IsCellClass      // Warning: not necessarilly dispensable by count; currently cell = (bulk_cell or counted_cell)
        {
            get { return FluidClass.ClassIsCells(ClassID); }
        }
        public bool IsNotCellClass
        {
            get { return !IsCellClass; }
        }
        public bool IsByVolOnlyClass
        {
            get { return FluidClass.ClassIsByVolOnly(ClassID); }
        }
        public bool IsSupported
        {
            get { return FluidClass.ClassIsSupported(ClassID); }
        }
        public bool IsNotSupported
        {
            get { return !FluidClass.ClassIsSupported(ClassID); }
        }
        public bool DoDispense => !NoDispense;
        public bool IsSurfactantFreeClass
        {
            get { return FluidClass.ClassIsSurfactantFree(ClassID); }
        }
        public bool IsSurfactantFreeStarCompatible
        {
            // Requires a surfactant-free class whose FluidClass entry also lists the
            // SurfactantFreeLegacy cassette capability.
            get { return FluidClass.ClassIsSurfactantFree(ClassID) && FluidClass.FindFluidClassByID(ClassID).SupportedCassetteCapabilities.Contains(CassetteCapabilities.SurfactantFreeLegacy); }
        }
        public bool IsOptionalSurfactantFree
        {
            // Requires a surfactant-free class whose FluidClass entry also lists the Standard
            // cassette capability.
            get { return FluidClass.ClassIsSurfactantFree(ClassID) && FluidClass.FindFluidClassByID(ClassID).SupportedCassetteCapabilities.Contains(CassetteCapabilities.Standard); }
        }
        public bool IsLowVolumeOnly
        {
            get { return FluidClass.ClassIsLowVolumeOnly(ClassID); }
        }
        public bool NotCellsUsingBulkDH
        {
            get { return FluidClass.ClassNotCellsUsingBulkDH(ClassID); }
        }
        public bool HasFluidMessage    // Returns whether there is a message defined for another class
        {
            get 
            { 
                OnPropertyChanged("HasFluidMessage"); 
                return FluidClass.HasFluidMessage(ClassID); 
            }
        }
        public string GetFluidMessage
        {
            get 
            { 
                OnPropertyChanged("GetFluidMessage"); 
                return FluidClass.GetFluidMessage(ClassID); 
            }
        }
        public bool FluidIsSEFV
        {
            get
            {
                return FluidClass.ClassIsSEFV(ClassID);
            }
        }
        /// <summary>
        /// Cells only. For example, with TotalCellCount 1000 and StockConcentration 10 the ratio is
        /// 100; it is scaled by Globals.DefaultCellFluidEstMult, raised to at least
        /// Globals.MinimumCellDispenseVolume, then divided by the stock unit multiplier and
        /// multiplied by the nL multiplier. These are doubles, so a zero stock concentration gives
        /// infinity or NaN instead of throwing.
        /// </summary>
        public double EstimatedCellFluidVol
        {
            get
            {
                if (IsCellClass)
                {
                    double lofluidvol = (TotalCellCount / StockConcentration) * Globals.DefaultCellFluidEstMult;
                    lofluidvol = Math.Max(lofluidvol, Globals.MinimumCellDispenseVolume);
                    return (lofluidvol / StockConcentrationUnit.Multiplier * Units.FindVolumeUnitByStringID("nL").Multiplier);
                }
                return 0;
            }
        }

        public bool ClassIsValid
        {
            get { return FluidClass.ClassIsValid(ClassID); }
        }

        public string ClassAbbr
        {
            get { return FluidClass.ClassAbbr(ClassID, false, false); }
        }
        /// <summary>
        /// A new panel is built on each read: a bold class name, then the description if it is not
        /// blank, then the class fluid message as a warning line. It returns null when the class
        /// has no name.
        /// </summary>
        public StackPanel ClassTip
        {
            get
            {
                string classname = FluidClass.ClassName(ClassID);
                if (classname == null) return null;

                StackPanel sp = new StackPanel();
                TextBlock tbl = new TextBlock()
                {
                    Text = classname,
                    FontWeight = FontWeights.Bold,
                };
                sp.Children.Add(tbl);

                tbl = new TextBlock()
                {
                    Text = FluidClass.ClassDescription(ClassID, false),
                };
                if (!string.IsNullOrWhiteSpace(tbl.Text))
                {
                    sp.Children.Add(tbl);
                }

                string msg = FluidClass.ClassFluidMessage(ClassID, false);
                if (!string.IsNullOrEmpty(msg))
                {
                    sp.Children.Add(Utils.AddTbInformation(msg, WarningTextBrush));
                }

                return sp;
            }
        }

        public string ClassName
        {
            get { return FluidClass.ClassName(ClassID); }
        }

        // Name has no business logic value, only informative.
        public string Name
        {
            // Derived fluids are told about the change because RootFluidChanged renames them from
            // the root name through DeriveAName.
            set { _Name = value; OnPropertyChanged("Name"); OnPropertyChanged("Label"); OnPropertyChanged("LongLabel"); InformDerivedFluids(); }
            get { return _Name; }
        }
        /// <summary>
        /// Does nothing while Initializing is true, because the protocol's fluid list may not be
        /// usable yet. Otherwise it scans every fluid in ParentProtocol and calls RootFluidChanged
        /// on those whose RootFluidID equals this ID, so each derived fluid is recomputed from this
        /// one.
        /// </summary>
        private void InformDerivedFluids()
        {
            if (Initializing) return;
            foreach (Fluid fl in ParentProtocol.Fluids)
            {
                if (fl.RootFluidID == ID) fl.RootFluidChanged(this);
            }
        }
        /// <summary>
        /// Builds names such as "Stock - 1:4". If Globals.CurrentProtocol already has that name,
        /// excluding the fluid with IgnoreID, it tries "Stock - 1:4(1)", then "(2)", and so on
        /// until it finds a free name.
        /// </summary>
        public static string DeriveAName(Fluid RootFluid, int DilutionFactor, int IgnoreID = -1)
        {
            string BaseName = RootFluid.Name + DERIVED_SEPARATOR + "1:" + DilutionFactor.ToString();
            string SugName = BaseName;
            for (int i = 1; Globals.CurrentProtocol.FluidExists(SugName, IgnoreID); i++) SugName = BaseName + "(" + i.ToString() + ")";
            return SugName;
        }
        private string _Name;    

        // ByVol determines whether the fluid is dispensed by volume or by a user-defined concentration.
        private bool _ByVol = true;
        /// <summary>
        /// Setting false is refused with a warning while StockConcentration is 0, unless the class
        /// is a counted cell class, because a concentration dispense needs a stock value. An
        /// unchanged value returns early, so no protocol change or notifications are raised for it.
        /// </summary>
        public bool ByVol
        {
            set
            {
                if (_ByVol == value) return;
                if (!value && (StockConcentration == 0) && (IsCountedCellClass == false))  // can't set to false if no concentration
                {
                    logger.Warn("Fluid " + Name + ": Trying to set ByVol to False, but stock concentration is 0");
                    return;
                }
                _ByVol = value;
                InformProtocolOfChange(FluidChanges.ByVol);
                OnPropertyChanged("ByVol");
                OnPropertyChanged("ByConc");
                OnPropertyChanged("IsDispensedByCount");
                OnPropertyChanged("DispenseBy");
                OnPropertyChanged("ShowDispenseBy");
                OnPropertyChanged("FluidClassIcon");
                OnPropertyChanged("FluidClassToolTip");
            }
            get { return _ByVol; }
        }

        /// <summary>
        /// Method wrapper around the ByVol property, with the same refusal rule.
        /// </summary>
        public void SetByVol(bool byvol)
        {
            ByVol = byvol;
        }

        public bool GetByVol()
        {
            return ByVol;
        }

        // Max allowed volume is defined and based on all fluid-based constraints and dispensing device specifications.
        public double MaxVolume { get; set; }
        public Unit MaxVolumeUnit { get; set; }

        // The concentration of the source material for the given solvent. 
        private double _StockConcentration;

        public double StockConcentration
        { get { return _StockConcentration; } }

        // The concentration of the source material is specified in these units.
        private Unit _StockConcentrationUnit;
        public Unit StockConcentrationUnit
        {
            get { return _StockConcentrationUnit; }
        }

        /// <summary>
        /// Equal values return early, so the string refresh and the protocol notice happen only on
        /// a real change. This bypasses the ByVol rule, which is why
        /// SetConcentrationAndUnitAndByVol calls it before it clears ByVol.
        /// </summary>
        private void SetConcentration(double NewConcentration)
        {
            if (NewConcentration == _StockConcentration) return;
            _StockConcentration = NewConcentration;
            RefreshConcentrationString();
            InformProtocolOfChange(FluidChanges.Concentration);
        }

        /// <summary>
        /// A negative volume is clamped to 0, and the unit is stored as given.
        /// </summary>
        public void SetMaxVolumeAndUnit(double NewMaxVolume, Unit NewMaxVolumeUnit)
        {
            if (NewMaxVolume < 0) NewMaxVolume = 0;
            MaxVolumeUnit = NewMaxVolumeUnit;
            MaxVolume = NewMaxVolume;
        }

        /// <summary>
        /// Negative concentrations become 0. A zero concentration with NewByVol false forces
        /// by-volume, except for counted cells. The unit is replaced only when its ID differs; a
        /// warning is shown only when ShowWarnings is set, the unit type changes, the fluid is not
        /// by volume and volume has already been used. The order of the later steps matters: see
        /// the note above the ByVol assignments.
        /// </summary>
        public void SetConcentrationAndUnitAndByVol(double NewConcentration, Unit NewStockConcentrationUnit, bool NewByVol, 
                                                    FrameworkElement Obscure = null, bool ShowWarnings = false)
        {
            if (NewConcentration < 0) NewConcentration = 0;
            if ((NewConcentration == 0) && (NewByVol == false) && (IsCountedCellClass == false))
            {
                logger.Warn("Fluid " + Name + ": New concentration is 0, but ByVol is False");
                NewByVol = true;
            }
            if (StockConcentrationUnit != null)
            {
                if (NewStockConcentrationUnit.ID != StockConcentrationUnit.ID)
                {
                    if (NewStockConcentrationUnit.Type != StockConcentrationUnit.Type && !NewByVol && TotalVolume > 0) // change to/from cells without by vol
                    {
                        if (ShowWarnings)
                        {
                            Message.Show("S.FluidEdit.UnitsChanging", Message.ButtonSet.Close, Obscure);
                        }
                    }
                    _StockConcentrationUnit = NewStockConcentrationUnit;  // note that this may not really change the stock concentration value itself. 
                }
            }
            // The first call on a new fluid lands here because no unit has been set yet.
            if (StockConcentrationUnit == null)
            {
                _StockConcentrationUnit = NewStockConcentrationUnit;
            }
            // And don't let an impossible choice happen
            if (NewByVol == true) ByVol = NewByVol; // only set to true, to protect opening/closing combobox from updating fluid
            // The concentration is stored between the two ByVol assignments: ByVol refuses false
            // while the stored concentration is 0, so going from 0 to 5 with NewByVol false only
            // works if 5 is stored first.
            SetConcentration(NewConcentration);
            if (NewByVol == false) ByVol = NewByVol;
            // Validate may still reset the concentration, unit or ByVol for by-volume-only or
            // unsupported unit classes. Its result is ignored here.
            Validate();
            RefreshConcentrationString();
            InformDerivedFluids();
            OnPropertyChanged("DispenseBy");
            OnPropertyChanged("ShowDispenseBy");
            OnPropertyChanged("IsDispensedByCount");
        }
        public bool HasStockConc
        {
            get { return (StockConcentration != 0); }
        }
        public bool NoStockConc
        {
            get { return (StockConcentration == 0); }
        }
        public bool ShowConcCount
        {
            get { return HasStockConc || IsCountedCellClass; }
        }
        public bool ConcentrationRequired
        {
            // Counted cells are exempt because they dispense by count, so only a non-counted fluid
            // dispensed by concentration needs a stock concentration.
            get { return !ByVol && !IsCountedCellClass; }
        }
        private string _ConcentrationString = "";
        // Do not do unit conversions here!
        public string ConcentrationString
        {
            set { _ConcentrationString = value; OnPropertyChanged("ConcentrationString"); OnPropertyChanged("ClassAndConcentration"); }
            get { return _ConcentrationString; }
        }

        // IsJunkable is for cells only --- can junk the wells if they need more at expense of used wells.
        private bool _IsJunkable = true;
        /// <summary>
        /// Equal values return early, so a notification is raised only on a real change.
        /// </summary>
        public bool IsJunkable
        {
            get
            { return _IsJunkable; }
            set
            {
                if (_IsJunkable == value) return;
                _IsJunkable = value;
                OnPropertyChanged("IsJunkable");
            }
        }

        /// <summary>
        /// The stored flag is kept as set, but it reads true only while the unit type is Mass and
        /// Device.ReductionEnabledMassUnits allows the class. Changing the unit can therefore hide
        /// the flag without clearing it.
        /// </summary>
        public bool SmallMolecule
        {
            get { return _SmallMolecule && (StockConcentrationUnit.Type == UnitType.Mass) && (Device.ReductionEnabledMassUnits(ClassID, 1)); }
            set { if (_SmallMolecule == value) return; _SmallMolecule = value; OnPropertyChanged("SmallMolecule"); }
        }
        private bool _SmallMolecule;

        public string SourcePlate
        {
            get { return _SourcePlate; }
            set { _SourcePlate = value; OnPropertyChanged("SourcePlate"); OnPropertyChanged("SourceString"); }
        }
        private string _SourcePlate;
        public string SourceWell
        {
            get { return _SourceWell; }
            set { _SourceWell = value; OnPropertyChanged("SourceWell"); OnPropertyChanged("SourceString"); }
        }
        private string _SourceWell;

        /// <summary>
        /// Gives "plate / well" when both are set, just the plate when the well is blank, and
        /// Utils.NotNull of the plate otherwise.
        /// </summary>
        public string SourceString
        {
            get
            {
                string result = Utils.NotNull(SourcePlate);
                if (!string.IsNullOrWhiteSpace(SourceWell))
                {
                    result += " / " + SourceWell;
                }
                return result;
            }
        }
        private bool _NoDispense;
        public bool NoDispense
        {
            // An unsupported class always reads as no-dispense whatever was stored, and Validate
            // also stores true for such classes. The setter compares against the stored field, not
            // this getter.
            get { if (!IsSupported) return true; return _NoDispense; }
            set
            {
                if (_NoDispense == value) return;
                _NoDispense = value;
                InformProtocolOfChange(FluidChanges.NoDispense);
                OnPropertyChanged("NoDispense");
                OnPropertyChanged("InfoElement");
                // The global event is held back during initialisation so that loading or building
                // fluids does not broadcast changes.
                if (!Initializing) Globals.SendGlobalEvent(GlobalEvents.NoDispenseChange, null);
            }
        }
        public double _TotalVolume = 0;
        public string _TotalVolumeString = "";

        /// <summary>
        /// Each assignment rebuilds TotalVolumeString through Utils.Vol2LgVolString, which in turn
        /// raises the string's notification.
        /// </summary>
        public double TotalVolume
        {
            get { return _TotalVolume; }
            set { _TotalVolume = value; RefreshTotalVolumeString(); }
        }
        public string TotalVolumeString
        {
            get { return _TotalVolumeString; }
            set { _TotalVolumeString = value; OnPropertyChanged("TotalVolumeString"); }
        }

        public double TotalPlateCount
        {
            get { return _TotalPlateCount; }
            set { _TotalPlateCount = value; }
        }
        public double _TotalPlateCount;
        public double _TotalCellCount = 0;
        public string _TotalCellCountString = "";
        /// <summary>
        /// Each assignment rebuilds the localised count text: exactly 1 uses the singular string
        /// key, any other value the plural one.
        /// </summary>
        public double TotalCellCount
        {
            get { return _TotalCellCount; }
            set { _TotalCellCount = value; RefreshTotalCellCountString(); }
        }
        public string TotalCellCountString
        {
            get { return _TotalCellCountString; }
            set { _TotalCellCountString = value; OnPropertyChanged("TotalCellCountString"); }
        }
        public double MaxWellVolume { set; get; }
        public double MaxWellValue { set; get; }
        /// <summary>
        /// Counted cells are checked first, then bulk cells, and only then the dispense mode, so a
        /// cell class never gets the volume or concentration tip. DispenseType.Other falls through
        /// to the fixed text.
        /// </summary>
        public string FluidClassToolTip
        {
            get
            {
                if (IsCountedCellClass) return UILocalization.GetString("S.Fluids.TipByCount");
                if (IsBulkCellClass) return UILocalization.GetString("S.Fluids.TipByBulk");
                if (DispenseBy == DispenseType.Volume) return UILocalization.GetString("S.Fluids.TipByVolume");
                if (DispenseBy == DispenseType.Concentration) return UILocalization.GetString("S.Fluids.TipByConcentration");
                return "Dispense fluid";
            }
        }
        /// <summary>
        /// Picks the bulk-cell, counted-cell or plain fluid bitmap, each in a light variant when
        /// the colour asks for light text and icons.
        /// </summary>
        public string FluidClassIcon
        {
            get
            {
                if (IsBulkCellClass)
                {
                    return (Color.LightTextAndIcons ? "pack://application:,,,/Resources/Bitmaps/BulkCellFluid_small_light.png" : "pack://application:,,,/Resources/Bitmaps/BulkCellFluid_small.png");
                }
                else if (IsCountedCellClass)
                {
                    return (Color.LightTextAndIcons ? "pack://application:,,,/Resources/Bitmaps/CellFluid_small_light.png" : "pack://application:,,,/Resources/Bitmaps/CellFluid_small.png");
                }
                return (Color.LightTextAndIcons ? "pack://application:,,,/Resources/Bitmaps/Fluid_small_light.png" : "pack://application:,,,/Resources/Bitmaps/Fluid_small.png");
            }
        }
        /// <summary>
        /// A new Grid with the fluid's brush as background and the label as text is built on each
        /// read.
        /// </summary>
        public FrameworkElement ListLabel
        {
            get
            {
                Grid g = new Grid()
                {
                    Background = Brush
                };
                TextBlock tb = new TextBlock()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 2, 4, 2),
                    Text = Label,
                };
                g.Children.Add(tb);
                return g;
            }
        }
        /// <summary>
        /// Backfill and fake fluids show nothing. Otherwise the class abbreviation and the
        /// concentration string are joined with " @ " only when both are non-blank; when one is
        /// blank, the other is returned alone.
        /// </summary>
        public string ClassAndConcentration
        {
            get
            {
                if (IsBackfillOrFake) return "";
                string cls = ClassAbbr;
                string cen = ConcentrationString;
                if (!string.IsNullOrWhiteSpace(cls) && !string.IsNullOrWhiteSpace(cen))
                {
                    cls = cls + " @ ";
                }
                return cls + cen;
            }
        }
        public string Label
        { get { return Name; } }

        /// <summary>
        /// Appends the class and concentration in parentheses after the name, or the bare name when
        /// that text is blank.
        /// </summary>
        public string LongLabel
        {
            get
            {
                string x = ClassAndConcentration;
                if (!string.IsNullOrWhiteSpace(x))
                {
                    x = " (" + x + ")";
                }
                return Label + x;
            }
        }
        /// <summary>
        /// Produces a comma-separated list of readable differences from previous, which
        /// RootFluidChanged logs. The source plate and well only produce a message when at least
        /// one side is non-blank, so null compared with an empty string adds nothing.
        /// </summary>
        public string Diff(Fluid previous)
        {
            List<string> diffs = new List<string>();
            if (Label != previous.Label) diffs.Add("Label changed from '" + previous.Label + "' to '" + Label + "'");
            if (ClassAndConcentration != previous.ClassAndConcentration) diffs.Add("Class/Conc changed from '" + previous.ClassAndConcentration + "' to '" + ClassAndConcentration + "'");
            if (ByVol != previous.ByVol) diffs.Add("option changed from '" + (previous.ByVol ? "By Volume" : "By Concentration") + "' to '" + (ByVol ? "By Volume" : "By Concentration") + "'");
            if (SmallMolecule != previous.SmallMolecule) diffs.Add("option changed from '" + (previous.SmallMolecule ? "Small Molecule" : "Not Small Molecule") + "' to '" + (SmallMolecule ? "Small Molecule" : "Not Small Molecule") + "'");
            if (IsJunkable != previous.IsJunkable) diffs.Add("option changed from '" + (previous.IsJunkable ? "Is Junkable" : "Not Junkable") + "' to '" + (IsJunkable ? "Is Junkable" : "Not Junkable") + "'");

            if (SourcePlate != previous.SourcePlate)
            {
                if (string.IsNullOrWhiteSpace(previous.SourcePlate) && !string.IsNullOrWhiteSpace(SourcePlate)) diffs.Add("Source Plate set to '" + SourcePlate + "'");
                else if (!string.IsNullOrWhiteSpace(previous.SourcePlate) && string.IsNullOrWhiteSpace(SourcePlate)) diffs.Add("Source Plate value cleared");
                else if (!string.IsNullOrWhiteSpace(previous.SourcePlate) && !string.IsNullOrWhiteSpace(SourcePlate)) diffs.Add("Source Plate changed from '" + previous.SourcePlate + "' to '" + SourcePlate + "'");
            }
            if (SourceWell != previous.SourceWell)
            {
                if (string.IsNullOrWhiteSpace(previous.SourceWell) && !string.IsNullOrWhiteSpace(SourceWell)) diffs.Add("Source Well set to '" + SourceWell + "'");
                else if (!string.IsNullOrWhiteSpace(previous.SourceWell) && string.IsNullOrWhiteSpace(SourceWell)) diffs.Add("Source Well value cleared");
                else if (!string.IsNullOrWhiteSpace(previous.SourceWell) && !string.IsNullOrWhiteSpace(SourceWell)) diffs.Add("Source Well changed from '" + previous.SourceWell + "' to '" + SourceWell + "'");
            }
            if (Color != previous.Color) diffs.Add("Color changed from '" + previous.Color.LongName + "' to '" + Color.LongName + "'");
            if (NoDispense != previous.NoDispense) diffs.Add("option changed from '" + (previous.NoDispense ? "No Dispense" : "Dispense") + "' to '" + (NoDispense ? "No Dispense" : "Dispense") + "'");
            return string.Join(", ", diffs);
        }
        /// <summary>
        /// Builds a quoted one-line summary: label, class and concentration, mode, small-molecule
        /// note, source plate and well when set, colour name, and a NO DISPENSE marker.
        /// CreateDilutedFluid writes it into its log entry.
        /// </summary>
        public string Description
        {
            get
            {
                string concstr = ClassAndConcentration;
                string btstr = (ByVol ? ", by volume" : ", by concentration");
                string msmstr = "";
                if (SmallMolecule) msmstr = " (small molecule)";
                string platestr = "";
                if (!string.IsNullOrWhiteSpace(SourcePlate))
                {
                    platestr = ", source plate='" + SourcePlate + "'";
                }
                string wellstr = "";
                if (!string.IsNullOrWhiteSpace(SourceWell))
                {
                    wellstr = ", source well='" + SourceWell + "'";
                }
                string colorstr = ", " + Color.LongName;
                string dispstr = "";
                if (NoDispense) dispstr = ", NO DISPENSE";
                string result = "\"" + Label + ": " + concstr + btstr + msmstr + platestr + wellstr + colorstr + dispstr + "\"";
                return result;
            }
        }
        /// <summary>
        /// Set from Device.MinDispenseVolume in SetClassID and ReadFromXML and copied by GetCopy;
        /// it is never read from XML.
        /// </summary>
        public double MinDispenseVolume { get; private set; }
        public double MinDispenseVolumeForComparison { get { return MinDispenseVolume * MIN_DISP_VOLUME_FACTOR; } }

        /// <summary>
        /// A protocol change is reported only when a previous colour existed, the new one differs
        /// and the fluid has a real ID, so the first colour set by a constructor is never reported.
        /// </summary>
        public BridelorColor Color
        {
            set
            {
                bool IsChanged = _Color != null && value != _Color;
                _Color = value;
                if (IsChanged && ID >= 0) InformProtocolOfChange(FluidChanges.Color);
                OnPropertyChanged("Color");
                OnPropertyChanged("Brush");
                OnPropertyChanged("TextBrush");
                OnPropertyChanged("IconBrush");
                OnPropertyChanged("FluidClassIcon");
            }
            get { return _Color; }
        }
        private BridelorColor _Color;
        public Brush RootBrush
        {
            // Derived fluids show their root's brush and other fluids a transparent one.
            get { return IsDerivedFluid ? GetRootFluid().Color.Brush: Brushes.Transparent; }
        }
        public Brush Brush
        {
            get { return Color.Brush; }
        }
        public bool LightTextAndIcons
        {
            get { return Color.LightTextAndIcons; }
        }
        public Brush TextBrush
        {
            get { return Color.TextBrush; }
        }
        public Brush IconBrush
        {
            get { return Color.IconBrush; }
        }
        public ObservableCollection<BridelorColor> ColorList
        {
            get { return BridelorColor.BridelorColors; }
        }
        /// <summary>
        /// Backfill or fake fluids give Other and by-volume fluids give Volume. Otherwise the unit
        /// type decides: Molarity or Mass means Concentration, CountByVol means CountSingle for
        /// counted cells and CountVolume for other cells, and any other type means Other.
        /// </summary>
        public DispenseType DispenseBy
        {
            get
            {
                if (IsBackfillOrFake) return DispenseType.Other;
                if (ByVol) return DispenseType.Volume;
                switch (StockConcentrationUnit.Type)
                {
                    case UnitType.Molarity:
                    case UnitType.Mass:
                        return DispenseType.Concentration;
                    case UnitType.CountByVol:
                        return (IsCountedCellClass) ? DispenseType.CountSingle : DispenseType.CountVolume;
                    default:
                        return DispenseType.Other;
                }
            }
        }
        /// <summary>
        /// DispenseBy is a non-nullable enum, so the null test only catches a null fluid, which
        /// keeps "Vol". Volume and Other also keep "Vol", Concentration gives "Conc", and both
        /// count modes give "Count".
        /// </summary>
        public static string ModeSuffix(Fluid f)
        {
            string suffix = "Vol";
            if (f?.DispenseBy != null)
            {
                switch (f.DispenseBy)
                {
                    case Fluid.DispenseType.Concentration:
                        suffix = "Conc";
                        break;
                    case Fluid.DispenseType.CountVolume:
                    case Fluid.DispenseType.CountSingle:
                        suffix = "Count";
                        break;
                }
            }
            return suffix;
        }
        public bool IsDispensedByVolume => (DispenseBy == DispenseType.Volume);
        /// <summary>
        /// A null fluid is treated as by-volume, while the NotDispensedByVolume and
        /// DispensedByCount helpers below both return false for null.
        /// </summary>
        public static bool DispensedByVolume(Fluid f)
        {
            if (f == null) return true;
            return f.IsDispensedByVolume;
        }
        public bool IsNotDispensedByVolume => !IsDispensedByVolume;
        public static bool NotDispensedByVolume(Fluid f)
        {
            if (f == null)
                return false;
            return !f.IsDispensedByVolume;
        }
        public bool IsDispensedByCount => (DispenseBy == DispenseType.CountSingle || DispenseBy == DispenseType.CountVolume);
        public static bool DispensedByCount(Fluid f)
        {
            if (f == null) return false;
            return f.IsDispensedByCount;
        }
        /// <summary>
        /// Only concentration dispenses use the total volume in the calculation.
        /// </summary>
        public bool Calc_UsesTotalVol => (DispenseBy == DispenseType.Concentration);
        public static bool ShouldShowDispenseByIcon(DispenseType dispby) => (dispby != DispenseType.Other);
        public bool ShowDispenseByIcon => ShouldShowDispenseByIcon(DispenseBy);
        /// <summary>
        /// Only Molarity and Mass count as standard concentration units; count units and anything
        /// else do not.
        /// </summary>
        public static bool UsesStdConcUnits(Unit unit)
        {
            switch (unit.Type)
            {
                case UnitType.Molarity:
                case UnitType.Mass:
                    return true;
                default:
                    return false;
            }
        }

        public bool UsesStdConcUnits()
        {
            return UsesStdConcUnits(StockConcentrationUnit);
        }
        /// <summary>
        /// Two by-volume fluids are compatible, and a by-volume fluid is never compatible with a
        /// non-by-volume one. Otherwise the unit types must match: a Molarity concentration fluid
        /// and a CountByVol cell fluid give false.
        /// </summary>
        public static bool AreCompatibleForTitration(Fluid f1, Fluid f2)
        {
            if (f1.DispenseBy == DispenseType.Volume && f2.DispenseBy == DispenseType.Volume) return true;
            if (f1.DispenseBy == DispenseType.Volume || f2.DispenseBy == DispenseType.Volume) return false;
            return f1.StockConcentrationUnit.Type == f2.StockConcentrationUnit.Type;
        }

        public bool IsCompatibleForTitration(Fluid other)
        {
            return AreCompatibleForTitration(this, other);
        }
        /// <summary>
        /// Same rule against a RawFluid, except that a RawFluid with no dispense mode is compatible
        /// with anything.
        /// </summary>
        public static bool AreCompatibleForTitration(Fluid f1, RawFluid rf2)
        {
            if (rf2.DispenseBy == null) return true;
            if (f1.DispenseBy == DispenseType.Volume)
            {
                if (rf2.DispenseBy == Fluid.DispenseType.Volume) return true;
                return false;
            }
            if (rf2.DispenseBy == Fluid.DispenseType.Volume) return false;
            return f1.StockConcentrationUnit.Type == rf2.StockConcentrationUnit.Type;
        }
        /// <summary>
        /// Passes the class field by reference, so FluidClass.Validate may rewrite it. The result
        /// is returned as is, and ReadFromXML treats true as an unsupported or unknown class.
        /// </summary>
        public bool ValidateFluidClassAndCellType()
        {
            if (FluidClass.Validate(ref _ClassID)) return true;
            return false;
        }
        // If Initializing is true, do not do anything that depends on other fluids or properties, 
        // as inter-dependencies may be still uninitialized and causes crash
        public bool Initializing = true;

        /// <summary>
        /// When set, DispenseBy becomes Other, the class and concentration text is blank, no
        /// concentration string is built, and Validate reports an error if the fluid is neither
        /// counted cell nor by volume.
        /// </summary>
        public bool IsBackfillOrFake;

        private bool _ShowMore = true;
        /// <summary>
        /// Follows Globals.Properties.MoreFluidInfo through the property-change handler registered
        /// in Fluid_Common.
        /// </summary>
        public bool ShowMore
        {
            set { _ShowMore = value; OnPropertyChanged("ShowMore"); }
            get { return _ShowMore; }
        }

        // Called only when atts change per new 'more' state
        private void Properties_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names are ignored, so only the MoreFluidInfo switch changes ShowMore.
            if (e.PropertyName == "MoreFluidInfo") { ShowMore = Globals.Properties.MoreFluidInfo; }
        }


        // Returns true if there was a validation error, 
        // after which all attributes should have safe setting
        public bool Validate()
        {
            // Runs in this order: an unsupported class is marked no-dispense; a missing unit is an
            // error; a by-volume-only class is reset to concentration 0, the default unit and by
            // volume; then the unit type is checked against the class. The fields are written
            // directly, so no notifications or protocol notices are raised.
            if (!IsSupported) NoDispense = true;
            if (StockConcentrationUnit == null)
            {
                return true;
            }
            if (IsByVolOnlyClass)
            {
                _StockConcentration = 0;
                _StockConcentrationUnit = Units.DefaultAndLegacyStockConcentrationUnit;
                _ByVol = true;
            }
            // Molarity or Mass on a cell class is an error. CountByVol on a non-cell class is an
            // error while the COUNTED_CELL feature is on; otherwise the unit is reset to the
            // default and the fluid becomes by volume. Any other unit type is an error.
            switch (StockConcentrationUnit.Type)
            {
                case UnitType.Molarity:
                case UnitType.Mass:
                    if (IsCellClass) return true;
                    break;
                case UnitType.CountByVol:
                    if (!IsCellClass)
                    {
                        if (Globals.FeatureEnabled("COUNTED_CELL")) return true;
                        logger.Warn("Found CountByVol units, but cells not supported");
                        _StockConcentrationUnit = Units.DefaultAndLegacyStockConcentrationUnit;
                        _ByVol = true;
                    }
                    break;
                default:
                    return true;    // Concentration unknown
            }
            // After the unit checks, three more rules apply: a non-counted fluid dispensed by
            // concentration needs a stock value above 0, counted cells must not be by volume, and
            // non-counted backfill or fake fluids must be by volume.
            if (ConcentrationRequired && (StockConcentration <= 0))
            {
                return true;
            }
            if (ByVol && IsCountedCellClass) return true;
            if (!IsCountedCellClass && IsBackfillOrFake && !ByVol) return true; // Validation prevents concentration dispenses from backfill WBs
            return false;
        }
        /// <summary>
        /// The display string is blank for backfill or fake fluids and for stock values of 0 or
        /// below. Otherwise the stored value is converted from default units into the fluid's unit
        /// before formatting.
        /// </summary>
        private void RefreshConcentrationString()
        {
            if (IsBackfillOrFake)
            {
                ConcentrationString = "";
                return;
            }
            if (StockConcentration <= 0)
            {
                ConcentrationString = "";
                return;
            }
            ConcentrationString = Utils.LgConcFormat(Units.FromDefaultUnits(StockConcentration, StockConcentrationUnit), StockConcentrationUnit, true, false);
        }
        private void RefreshTotalVolumeString()
        {
            TotalVolumeString = Utils.Vol2LgVolString(TotalVolume, true, false);
        }
        private void RefreshTotalCellCountString()
        {
            TotalCellCountString = UILocalization.GetStringWithParameter((TotalCellCount == 1) ? "S.Main.CellCountSingular" : "S.Main.CellCount", TotalCellCount);
        }
        /// <summary>
        /// Nothing is reported while initialising, without a protocol, or while the protocol is
        /// loading, so bulk setup does not trigger protocol updates.
        /// </summary>
        private void InformProtocolOfChange(FluidChanges StockFluidChange)
        {
            if (Initializing) return;
            if (ParentProtocol == null) return;
            if (ParentProtocol.IsLoading) return;
            ParentProtocol.StockFluidChanged(this, StockFluidChange);
        }

        // Returns null for backfillOnly and orphan fluids
        public Fluid GetRootFluid(bool UseReportFluids = false)
        {
            // Non-derived fluids get null. Otherwise the root is looked up by ID in the report
            // fluids when UseReportFluids is set, or else in ParentProtocol, which returns null
            // when the fluid has no protocol.
            if (!IsDerivedFluid) return null;
            if (UseReportFluids) return Reports.FindReportFluidByID(RootFluidID);
            if (ParentProtocol == null) return null;
            return ParentProtocol.FindFluid(RootFluidID);
        }
          
        /// <summary>
        /// Used for root lookups, derived-fluid updates, change notices and metadata. It may be
        /// null for a copy built by GetCopy from a fluid without one.
        /// </summary>
        public Protocol ParentProtocol;

        /// <summary>
        /// The ID stays -1 throughout, which holds back the class notifications in SetClassID and
        /// the colour change notice. GetCopy uses this constructor and then overwrites the fields.
        /// The colour comes from the index, not from the protocol's next colour.
        /// </summary>
        public Fluid(Protocol Protocol, int Idx, bool LegacyUnits = false)
        {
            ParentProtocol = Protocol;
            this.Idx = Idx;
            Color = BridelorColor.Get(this.Idx);
            ID = -1;
            Fluid_Common(LegacyUnits);
            Validate();
        }

        /// <summary>
        /// Appends at the end of the current protocol, with Idx set to the current fluid count, and
        /// draws a new ID from it. DontSetColor skips the protocol's next colour so that fake
        /// fluids do not use one up.
        /// </summary>
        public Fluid(string Name, bool DontSetColor = false)
        {
            ParentProtocol = Globals.CurrentProtocol;
            this.Name = Name;
            Idx = Globals.CurrentProtocol.TotalFluidCount;
            Color = DontSetColor ? BridelorColor.BridelorColors[0] /* this color object should not be used */ : ParentProtocol.NextFluidColor();
            ID = ParentProtocol.NextFluidID();
            Fluid_Common(false);
            Validate();
        }
        /// <summary>
        /// A new fluid takes the protocol's next standard name, colour and ID. When SimilarFluid is
        /// given, its class, concentration, unit, mode, small-molecule flag, junkable flag and
        /// source plate are copied, in that order, so the class is in place before the
        /// concentration is applied.
        /// </summary>
        public Fluid(Fluid SimilarFluid = null)
        {
            ParentProtocol = Globals.CurrentProtocol;
            Name = ParentProtocol.NextStandardName();
            Idx = Globals.CurrentProtocol.TotalFluidCount;
            Color = ParentProtocol.NextFluidColor();
            ID = ParentProtocol.NextFluidID();
            Fluid_Common(false);
            if (SimilarFluid != null)
            {
                SetClassID(SimilarFluid.ClassID);
                SetConcentrationAndUnitAndByVol(SimilarFluid.StockConcentration, SimilarFluid.StockConcentrationUnit, 
                                                SimilarFluid.ByVol);
                SmallMolecule = SimilarFluid.SmallMolecule;
                IsJunkable = SimilarFluid.IsJunkable;
                SourcePlate = SimilarFluid.SourcePlate;
            }
            // Counted cell fluids get 0 as their maximum volume; every other fluid starts at 1000.
            // Both use nL as the unit.
            if (IsCountedCellClass)
            {
                MaxVolume = 0;     // special marker flagging the auto-fill below
            }
            else
            {
                MaxVolume = 1000;
            }
            MaxVolumeUnit = Units.FindUnitByStringID(Units.VolumeUnits, "nL");
            Validate();
        }

        /// <summary>
        /// Shared setup: clear the root, set the class (legacy files use the DMSO default class 0),
        /// let FluidClass.FixConcAndUnitsAndByVol adjust the global defaults to fit that class,
        /// then apply them together. The class has to come first because the fix-up depends on it.
        /// </summary>
        private void Fluid_Common(bool LegacyUnits)
        {
            RootFluidID = -1;
            SetClassID(LegacyUnits ? DEFAULT_DMSO_CLASS : Globals.DefaultFluidClassID);
            double DefaultConc = Globals.DefaultStockConcentration;
            Unit DefaultConcUnit = Globals.DefaultStockConcentrationUnit;
            SetMaxVolumeAndUnit(1000, Globals.DefaultVolumeUnit);
            bool DefaultIsByVol = Globals.DefaultDispenseByVol;
            if ( LegacyUnits) DefaultConcUnit = Units.DefaultAndLegacyStockConcentrationUnit;
            FluidClass.FixConcAndUnitsAndByVol(ClassID, ref DefaultConc, ref DefaultConcUnit, ref DefaultIsByVol);
            SetConcentrationAndUnitAndByVol(DefaultConc, DefaultConcUnit, DefaultIsByVol);
            TotalVolume = 0;
            // A weak handler is registered for every fluid, including copies, so it does not keep the fluid alive.
            PropertyChangedEventManager.AddHandler(Globals.Properties, Properties_PropertyChanged, string.Empty);
            // Starts with the current global setting; later changes arrive through the handler
            // registered just above.
            ShowMore = Globals.Properties.MoreFluidInfo;
        }
        ~Fluid()
        {
            Globals.Properties.PropertyChanged -= Properties_PropertyChanged; // removes nothing: the constructor adds the handler weakly (PropertyChangedEventManager), not with +=
        }
        public void RefreshUnits()
        {
            RefreshConcentrationString();
            RefreshTotalVolumeString();
        }
        // copy used primarily for pastes and deletes
        public Fluid GetCopy()
        {
            // Builds a detached copy with the same ID and state, marked as already initialised.
            // Private fields are written directly so that no setter logic, notifications or
            // derived-fluid updates run. The metadata list is copied into a new list so the copy
            // does not share it; the unit and colour objects are shared as they are.
            Fluid fl = new Fluid(null, Idx)
            {
                ID = ID,
                DispenseIdx = DispenseIdx,
                _ClassID = ClassID,
                RootFluidID = RootFluidID,
                DilutionFactorFromRoot = DilutionFactorFromRoot,
                _Color = _Color,
                _StockConcentration = _StockConcentration,
                _StockConcentrationUnit = _StockConcentrationUnit,
                _ConcentrationString = _ConcentrationString,
                _SmallMolecule = _SmallMolecule,
                _IsJunkable = _IsJunkable,
                _ByVol = _ByVol,
                _Name = _Name,
                _NoDispense = _NoDispense,
                _SourcePlate = _SourcePlate,
                _SourceWell = _SourceWell,
                _TotalVolume = _TotalVolume,
                _TotalVolumeString = _TotalVolumeString,
                MaxWellVolume = MaxWellVolume,
                MaxWellValue = MaxWellValue,
                IsBackfillOrFake = IsBackfillOrFake,
                ParentProtocol = ParentProtocol,
                MinDispenseVolume = MinDispenseVolume,
                Initializing = false,
            };
            if (_MetaDataIDs != null)
            {
                fl._MetaDataIDs = new List<int>(_MetaDataIDs);
            }
            return fl;
        }
        public System.Windows.Media.Color FadedBridelorColor(double Volume, double MaxVolume)
        {
            return Color.FadedBridelorColor(Volume, MaxVolume);
        }        
        /// <summary>
        /// Snapshots this fluid, then takes the root's class, a derived name and the root's
        /// concentration divided by DilutionFactorFromRoot, with the root's unit and mode. A root
        /// at 10 with factor 4 gives 2.5. Any differences found against the snapshot are written to
        /// the GxP log with both states.
        /// </summary>
        public void RootFluidChanged(Fluid RootFluid)
        {
            Fluid Was = this.GetCopy();
            SetClassID(RootFluid.ClassID);
            Name = DeriveAName(RootFluid, DilutionFactorFromRoot, ID);
            SetConcentrationAndUnitAndByVol(RootFluid.StockConcentration / DilutionFactorFromRoot,
                                            RootFluid.StockConcentrationUnit,
                                            RootFluid.ByVol);
            Validate();
            string diff = Diff(Was);
            if (!string.IsNullOrWhiteSpace(diff))
            {
                Event.LogGxP("PROTOCOL", "MODIFY", "FLUID", "Change in root fluid '" + RootFluid.Name + "' caused change in derived fluid '" + Name + "': " + diff,
                                                            Event.GxPTypeData("FLUID", ToDictionary(), ""),
                                                            Event.GxPTypeData("FLUID", Was.ToDictionary(), ""));
            }
        }
        /// <summary>
        /// Builds a stack of lines: number and name, PCR metadata, class and concentration,
        /// small-molecule and cell notes, supported cassettes, source and icons, extra text, and
        /// the class warning message. The flags remove parts; with SuppressSimpleConc only a
        /// non-DMSO class name is shown.
        /// </summary>
        public FrameworkElement MakeToolTip(bool SuppressNameAndNumber = false, bool SuppressNumber = false, 
                                            bool SuppressSimpleConc = false, bool SuppressIcons = false, string MoreText = null)
        {
            StackPanel sp = new StackPanel();
            if (!SuppressNameAndNumber)
            {
                if (SuppressNumber)
                    sp.Children.Add(Utils.TtTb(Name));
                else
                    sp.Children.Add(Utils.TtDimLabeledTb((Idx + 1).ToString(), Name));
            }
            string metastr = MetaString();
            if (metastr != null)
            {
                sp.Children.Add(Utils.TtTb(metastr));
            }
            string classstr = null;
            if (SuppressSimpleConc)
            {
                if (!IsDMSOClass)
                {
                    classstr = ClassName;
                }
            }
            else
            {
                classstr = ClassAndConcentration;
            }
            // For bulk cells with the BULK_CELL feature on, the class line is left out here; the
            // bulk cell line added further down takes its place.
            bool ShowISC = IsBulkCellClass;
            if (ShowISC && Globals.FeatureEnabled("BULK_CELL"))
            {
                // no classstr here
            }
            else
            if (!string.IsNullOrWhiteSpace(classstr))
            {
                sp.Children.Add(Utils.TtTb(classstr));
            }

            if (SmallMolecule)
            {
                sp.Children.Add(Utils.TtTb(UILocalization.GetString("S.Fluids.SmallMolecule")));
            }
            if (IsBulkCellClass && Globals.FeatureEnabled("BULK_CELL"))
            {
                sp.Children.Add(Utils.TtTb(UILocalization.GetString("S.Fluids.BulkCell")));
            }
            if (IsCountedCellClass && Globals.FeatureEnabled("COUNTED_CELL"))
            {
                sp.Children.Add(Utils.TtTb(UILocalization.GetString("S.Fluids.CountedCell")));
            }

            // Turns the cassette names into a list: two names give "A or B", three give "A, B, or
            // C", one gives just "A", and none gives the not-supported line.
            FluidClass fc = FluidClass.FindFluidClassByID(ClassID);
            List<string> SupportedCassettes = Cassette.CassettesForFluidClass(fc).Select(cassette => cassette.Name).ToList();
            string CassetteSupportString = "";
            if (SupportedCassettes.Count() >= 2)
            {
                CassetteSupportString = string.Join(", ", SupportedCassettes.Take(SupportedCassettes.Count() - 1));
                if (SupportedCassettes.Count() == 2)
                {
                    CassetteSupportString += " or " + SupportedCassettes.Last();
                }
                else
                {
                    CassetteSupportString += ", or " + SupportedCassettes.Last();
                }
            }
            else if (SupportedCassettes.Count() == 1)
            {
                CassetteSupportString = SupportedCassettes[0];
            }
            if (CassetteSupportString == "")
            {
                sp.Children.Add(Utils.TtTb("This fluid not supported by the current device", true));
            }
            else
            {
                sp.Children.Add(Utils.TtTb(CassetteSupportString + " cassette supported", true));
            }


            // Icons go in a new SP with Horizontal orientation.
            StackPanel spIcons = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };

            string srcstr = SourceString;
            // Tracks whether the source text came first, so that the first icon after it gets an
            // 8-pixel left margin.
            bool SrcStrNeedsMargin = false;
            if (!string.IsNullOrWhiteSpace(srcstr))
            {
                spIcons.Children.Add(Utils.TtTb(srcstr, false, false, 0, Brushes.DarkGray));
                SrcStrNeedsMargin = true;
            }

            if (!SuppressIcons)
            {
                if (ShowDispenseByIcon)
                {
                    DispenseByIcon db = new DispenseByIcon(DispenseBy)
                    {
                        Width = 16,
                        Height = 16
                    };
                    if (SrcStrNeedsMargin) db.Margin = new Thickness(8, 0, 0, 0);
                    spIcons.Children.Add(db);
                    SrcStrNeedsMargin = false;
                }

                if (NoDispense)
                {
                    Image img = Utils.CreateImageFromBitmap("Icons/drop-black-off.png", 16);
                    if (SrcStrNeedsMargin) img.Margin = new Thickness(8, 0, 0, 0);
                    spIcons.Children.Add(img);
                }
            }
            if (spIcons.Children.Count > 0)
            {
                sp.Children.Add(spIcons);
            }
            if (!string.IsNullOrEmpty(MoreText))
            {
                sp.Children.Add(Utils.TtTb(MoreText));
            }
            string msg = FluidClass.ClassFluidMessage(ClassID, false);
            if (!string.IsNullOrEmpty(msg))
            {
                sp.Children.Add(Utils.AddTbInformation(msg, WarningTextBrush));
            }
            if (sp.Children.Count > 0)
            {
                return sp;
            }
            return null;
        }
        /// <summary>
        /// Splits names made by DeriveAName: "Stock - 1:10" gives "Stock" and 10. The digits must
        /// end the string, so a name with a "(1)" suffix does not match. A blank root or a factor
        /// below 2 fails, and an int.Parse overflow is caught and reported as false.
        /// </summary>
        public static bool ParseDerivedFluidName(string ParseName, out string RootName, out int DilutionFactor)
        {
            RootName = null;
            DilutionFactor = 0;
            try
            {
                Match result = Regex.Match(ParseName, "(.*)" + DERIVED_SEPARATOR + "1:(\\d+)$");
                if (!result.Success) return false;
                if (result.Groups.Count != 3) return false;
                RootName = result.Groups[1].Value;
                DilutionFactor = int.Parse(result.Groups[2].Value);
                if (string.IsNullOrWhiteSpace(RootName)) return false;
                if (DilutionFactor < 2) return false;
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Collects the selected fluids and, for each root, its related fluids. Only fluids with
        /// volume in use are named in the confirmation, which is shown only when such names exist;
        /// the plural message key is used when more than one fluid will go. Cancel stops before
        /// anything changes.
        /// </summary>
        public static void PromptAndRemoveSelectedFluids(IList SelectedItems, UndoRedo.CreateUndoPointDelegate CreateUndoPoint, 
                                                         FrameworkElement Obscure = null)
        {
            List<Fluid> ToRemove = new List<Fluid>();
            string Names = "";
            foreach (object obj in SelectedItems)
            {
                Fluid fl = obj as Fluid;
                if (fl != null)
                {
                    ToRemove.Add(fl);
                    _AddToNameListIfUsed(fl, ref Names);
                    if (fl.IsRootFluid)
                    {
                        foreach (int id in fl.RelatedFluidIDs)
                        {
                            Fluid rel = Globals.CurrentProtocol.FindFluid(id);
                            if (rel != null)
                            {
                                ToRemove.Add(rel);
                                _AddToNameListIfUsed(rel, ref Names);
                            }
                        }
                    }
                }
            }
            if (Names.Length > 0)
            {
                if (Message.Show((ToRemove.Count > 1)  ? "S.Fluids.RemoveConfirm_P" : "S.Fluids.RemoveConfirm",
                                 new object[] { Names },
                                     new List<string> { "S.Cancel", "S.Remove" },
                                     new List<Results> { Results.Cancel, Results.Continue },
                                     new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary },
                                 null, Obscure) == Results.Cancel) return;
            }
            // The undo point is created before any removal, and the finally block always closes
            // the undo, clears the selection and ends the bulk change, even when a removal throws.
            CreateUndoPoint("S.Undo.RemoveFluid");
            try
            {
                Globals.CurrentProtocol.BeginFluidsBulkChange();

                List<Dictionary<string, object>> eventList = new List<Dictionary<string, object>>();
                string eventStr = "User has deleted ";

                foreach (Fluid fl in ToRemove)
                {
                    // The log counts a fluid as used when it has cells or volume, while the
                    // confirmation list looks at volume only.
                    eventStr += (((fl.TotalCellCount > 0) || (fl.TotalVolume > 0) ? "used" : "unused") + " fluid '" + fl.Label + "'");
                    if (fl.IsDerivedFluid)
                    { eventStr += " (derived from '" + fl.GetRootFluid().Label + "')"; }
                    eventStr += ", ";
                    eventList.Add(Event.GxPTypeData("FLUID", fl.ToDictionary()));
                    foreach (Plate plate in Globals.CurrentProtocol.PlateList)
                    {
                        plate.RemoveFluid(fl);
                    }
                    Globals.CurrentProtocol.Fluids.Remove(fl);
                }
                // Strips the trailing ", " left by the last fluid.
                eventStr = eventStr.Remove(eventStr.Length - 2);
                Event.LogGxP("PROTOCOL", "DELETE", "FLUID", eventStr, null, Event.GxPTypeData("FLUID LIST", eventList));
            }
            finally
            {
                UndoRedo.CloseUndo();
                Select.ClearSelection();
                Globals.CurrentProtocol.EndFluidsBulkChange();
            } 
        }
        /// <summary>
        /// Fluids with no volume are skipped; the others are appended in quotes, separated by
        /// commas.
        /// </summary>
        private static void _AddToNameListIfUsed(Fluid f, ref string names)
        {
            if (f.TotalVolume > 0)
            {
                if (!string.IsNullOrEmpty(names)) { names += ", "; }
                names += "'" + f.Name + "'";
            }
        }
        /// <summary>
        /// The new fluid gets a fresh ID and colour from the protocol. The root link, class and
        /// concentration are set while Initializing is still true, so no protocol notices are
        /// raised; a root at 100 with factor 10 gives 10. Wizard fluids are only stored in
        /// WizardFluids, while others are added and the protocol's related-fluid lists are
        /// refreshed.
        /// </summary>
        public static Fluid CreateDilutedFluid(Fluid RootFluid, int DilutionFactor, string Name, bool UseWizard = false)
        {
            Fluid difl = new Fluid(Name, false)
            {
                RootFluidID = RootFluid.ID,
                DilutionFactorFromRoot = DilutionFactor,
                SmallMolecule = RootFluid.SmallMolecule,
            };

            difl.SetClassID(RootFluid.ClassID);
            double difl_conc = RootFluid.StockConcentration / DilutionFactor;
            difl.SetConcentrationAndUnitAndByVol(difl_conc, RootFluid.StockConcentrationUnit, RootFluid.ByVol);
            difl.Validate();
            if (UseWizard)
            {
                Globals.CurrentProtocol.WizardFluids.Add(difl.ID, difl);
            }
            else
            {
                Globals.CurrentProtocol.AddFluid(difl, true);
                Globals.CurrentProtocol.UpdateRelatedFluids();
            }
            // Cleared only after the fluid is registered, so later edits to it reach the protocol
            // and its own derived fluids.
            difl.Initializing = false;
            Event.LogGxP("PROTOCOL", "CREATE", "FLUID", "User created new diluted fluid " + difl.Description + " from " + RootFluid.Name + " with dilution factor " + DilutionFactor.ToString(), Event.GxPTypeData("FLUID", difl.ToDictionary()));
            return difl;
        }
        /// <summary>
        /// Passes the SmallMolecule property, which is already false unless the unit is Mass and
        /// reduction is enabled.
        /// </summary>
        public bool HighConcentration()
        {
            return HighConcentration(StockConcentration, StockConcentrationUnit, ClassID, SmallMolecule);
        }
        public string HighConcentrationLimit()
        {
            return HighConcentrationLimit(StockConcentrationUnit);
        }

        /// <summary>
        /// Metadata is always stored on the root. A derived fluid forwards the ID to its root and
        /// drops it if the root cannot be found; Utils.EnsureInList handles adding to the root's
        /// own list.
        /// </summary>
        public void EnsureInMetaList(int MetaID)
        {
            // MetaData itself is only saved in the root fluid.
            if (!IsDerivedFluid)
            {
                Utils.EnsureInList(ref _MetaDataIDs, MetaID);
                return;
            }
            Fluid root = GetRootFluid();
            if (root == null) return;
            root.EnsureInMetaList(MetaID);
        }

        public string MetaString()
        {
            // The output of MetaString is designed for use in well contents mouseover
            MetaPCRFluid mpf = ParentProtocol.GetExistingPCRFluidMetaData(this);
            // Without PCR metadata there is no line. Otherwise the actor's localised name is used,
            // and when quantification is supported it is followed by "(biogroup)" and
            // "(reporter/quencher)", each only when defined.
            if (mpf == null) return null;
            string str = UILocalization.GetString("S.PCR." + mpf.Actor.ToString());

            if (PCR.SupportQuant)
            {
                if (!string.IsNullOrWhiteSpace(mpf.Biogroup))
                {
                    str = str + " (" + mpf.Biogroup + ")";
                }
                if (mpf.Reporter != PCRReporters.Undefined)
                {
                    str += " (" + Quant.ReporterDisplayString(mpf.Reporter);
                    if (mpf.Quencher != PCRQuenchers.Undefined)
                    {
                        str = str + "/" + Quant.QuencherString(mpf.Quencher);
                    }
                    str += ")";
                }
            }
            return str;
        }
        /// <summary>
        /// Called for each XML attribute and child element; blank values are skipped. Class, mode
        /// and concentration go straight into fields so the order of elements cannot trigger the
        /// ByVol refusal or validation halfway through. Any exception marks ParseError and is
        /// logged, leaving the other values in place.
        /// </summary>
        public void ParseAttributesAndElements(XPathNavigator nav)
        {
            if (string.IsNullOrWhiteSpace(nav.Value)) return;
            try
            {
                switch (nav.Name.ToLowerInvariant())
                {
                    case "id":   // Will default to -1 if not given.
                        ID = nav.ValueAsInt;
                        break;
                    case "classid":  // Will map to default class if not given.
                        _ClassID = nav.ValueAsInt;
                        // ValidateFluidClass later
                        break;
                    // Only recorded here; ReadFromXML later uses it to remap the class once all
                    // elements have been read.
                    case "typeid":   // legacy cell type
                        IS_LEGACY_CELL = true;
                        LEGACY_CELL_TYPE = nav.ValueAsInt;
                        break;
                    case "rootfluidid":
                        RootFluidID = nav.ValueAsInt;
                        break;
                    case "dilutionfactor":
                        DilutionFactorFromRoot = nav.ValueAsInt;
                        break;
                    case "name":
                        Name = nav.Value.Trim();
                        break;
                    case "byvol":
                        _ByVol = XML.ParseBooleanValue(nav);
                        break;
                    case "maxvolume":
                        MaxVolume = nav.ValueAsDouble;
                        break;
                    case "maxvolumeunit":
                        Unit volU = Units.FindVolumeUnitByStringID(nav.Value);
                        // Unknown units fall back to the global defaults with a warning, so the
                        // unit is never left null by a bad value.
                        if (volU != null) MaxVolumeUnit = volU;
                        else
                        {
                            logger.Warn("Invalid fluid max volume unit setting: " + nav.Value + ", defaulting to " + Globals.DefaultVolumeUnit.CleanName);
                            MaxVolumeUnit = Globals.DefaultVolumeUnit;
                        }
                        break;
                    case "concentration":
                        _StockConcentration = nav.ValueAsDouble;
                        break;
                    case "concentrationunit":
                        Unit concU = Units.FindConcentrationUnitByStringID(nav.Value);
                        if (concU != null) _StockConcentrationUnit = concU;
                        else
                        {
                            logger.Warn("Invalid fluid ConcentrationUnit setting: " + nav.Value + ", defaulting to " + Globals.DefaultStockConcentrationUnit.CleanName);
                            _StockConcentrationUnit = Globals.DefaultStockConcentrationUnit;
                        }
                        break;
                    case "isjunkable":
                        IsJunkable = XML.ParseBooleanValue(nav);
                        break;
                    case "smallmolecule":
                        SmallMolecule = XML.ParseBooleanValue(nav);
                        break;
                    case "sourceplate":
                        SourcePlate = nav.Value.Trim();
                        break;
                    case "sourcewell":
                        SourceWell = nav.Value.Trim();
                        break;
                    case "nodispense":
                        NoDispense = XML.ParseBooleanValue(nav);
                        break;
                    case "color":
                        Color = BridelorColor.Get(nav.ValueAsInt);
                        break;
                    case "meta":
                        var tmpMetaIDs = Utils.StringToIntList(nav.Value);
                        // A null result from Utils.StringToIntList keeps the existing list.
                        if (tmpMetaIDs != null) _MetaDataIDs = tmpMetaIDs;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                ParseError = true;
                logger.Warn("Exception parsing fluid " + Name + "(" + Idx + "):\n"
                                                    + Utils.ExceptionString(ex));
            }
        }

        /// <summary>
        /// Reset at the start of ReadFromXML and set by parse exceptions or validation failures; it
        /// becomes that method's return value.
        /// </summary>
        private bool ParseError = false;
        private bool IS_LEGACY_CELL = false;
        private int LEGACY_CELL_TYPE = 0;

        /// <summary>
        /// Returns true when anything went wrong. After parsing, legacy cell classes are remapped
        /// using the recorded type: class 25 becomes 100 plus the type, 26 becomes 121, and 27
        /// becomes 110 plus the type. Then the class is validated; an unknown class on a
        /// count-based fluid turns it into a by-volume fluid named "Unsupported Fluid" with the
        /// default unit.
        /// </summary>
        public bool ReadFromXML(XPathNavigator nav)
        {
            ParseError = false;
            XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
            if (IS_LEGACY_CELL)
            {
                switch (ClassID)
                {
                    case 25:
                        _ClassID = 100 + LEGACY_CELL_TYPE;
                        break;
                    case 26:
                        _ClassID = 121;
                        break;
                    case 27:
                        _ClassID = 110 + LEGACY_CELL_TYPE;
                        break;
                    default:
                        logger.Warn("Unexpected legacy cell ID " + ClassID);
                        break;
                }
            }
            bool ValidErr = ValidateFluidClassAndCellType();
            if (ValidErr) logger.Warn("Unsupported or unknown fluid found in protocol: " + Name + "(" + Idx + ") " + ClassID);
            if (ValidErr)
            {
                // Rather than warning the user, 
                // migrate a probable unsupported cell fluid into a generic by-volume fluid. 
                if (IsDispensedByCount || StockConcentrationUnit.IsCount)
                {
                    logger.Warn("Changing probable unsupported cell fluid class into generic DMSO");
                    _Name = "Unsupported Fluid";
                    _ByVol = true;
                    _StockConcentrationUnit = Units.DefaultAndLegacyStockConcentrationUnit;
                }
            }
            // When the class check has already failed, Validate is not called, thanks to the
            // short-circuit.
            if (ValidErr || Validate())
            {
                ParseError = true;
                logger.Warn("Assertion validating fluid " + Name + "(" + Idx + ")");
            }
            if (IsCountedCellClass)
            {
                MaxVolume = 0;   // Special flag value, filled automatically later
            }
            // MinDispenseVolume is session specific and not read from xml
            MinDispenseVolume = Device.MinDispenseVolume(this);
            // The concentration field was set directly during parsing, so its display string is
            // rebuilt here.
            RefreshConcentrationString();  // This prevents showing a concentration string in a warning message or report that occurs before actual object validation
            return ParseError;
        }
        /// <summary>
        /// For a protocol fluid (DataReportIdx below 0) it writes the ID, the root link and the
        /// metadata; for a report it writes the report index, class details and the normalisation
        /// flag. Concentration is written only for fluids with a real ID. UseFluidUnits converts
        /// from default units into the fluid's own units, and values are rounded to 13 digits with
        /// the invariant culture.
        /// </summary>
        public void WriteToXML(XmlWriter writer, int DefaultColorNumberByIdx, int DataReportIdx = -1, bool UseFluidUnits = false)
        //if dataReportIdx < 0, this is real fluid, and we skip the datareport only elements
        {
            bool NoReportIdx = DataReportIdx < 0;
            writer.WriteStartElement("Fluid");
            if (NoReportIdx)
                writer.WriteAttributeString("ID", ID.ToString(CultureInfo.InvariantCulture));
            else
                writer.WriteAttributeString("Index", DataReportIdx.ToString(CultureInfo.InvariantCulture));

            writer.WriteElementString("Name", Name);

            if (NoReportIdx && IsDerivedFluid)
            {
                writer.WriteElementString("RootFluidID", RootFluidID.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("DilutionFactor", DilutionFactorFromRoot.ToString(CultureInfo.InvariantCulture));
            }
            writer.WriteElementString("ByVol", ByVol.ToString(CultureInfo.InvariantCulture));

            if (ID >= 0)  // not for normalization fluids
            {
                if (UseFluidUnits)
                {
                    writer.WriteElementString("Concentration", Utils.Round(Units.FromDefaultUnits(StockConcentration, StockConcentrationUnit), 13).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteElementString("Concentration", Utils.Round(StockConcentration, 13).ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteElementString("ConcentrationUnit", StockConcentrationUnit.ID.ToString());
            }
            else
            {
                // Only for data reports
                if (!NoReportIdx)
                    writer.WriteElementString("IsNormalization", true.ToString(CultureInfo.InvariantCulture));
            }

            if (UseFluidUnits)
            {
                writer.WriteElementString("MaxVolume", Utils.Round(Units.FromDefaultUnits(MaxVolume, MaxVolumeUnit), 13).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteElementString("MaxVolume", Utils.Round(MaxVolume, 13).ToString(CultureInfo.InvariantCulture));
            }
            writer.WriteElementString("MaxVolumeUnit", MaxVolumeUnit.ID.ToString());
            if (SmallMolecule) { writer.WriteElementString("SmallMolecule", true.ToString(CultureInfo.InvariantCulture)); }
            writer.WriteElementString("ClassID", ClassID.ToString(CultureInfo.InvariantCulture));
            if (!NoReportIdx)
            {
                if (ClassID != 0)  // Non-Dmso class, subset of metadata on datareport page.
                    writer.WriteElementString("ClassAbbr", ClassAbbr);
                writer.WriteElementString("DispenseClassID", FluidClass.ROMClassIDFromClass(ClassID).ToString());
                if (IsAqueousClass)
                {
                    writer.WriteElementString("IsAqueous", true.ToString(CultureInfo.InvariantCulture));
                }
            }
            if (IsCountedCellClass)
            {
                writer.WriteElementString("IsJunkable", IsJunkable.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(SourcePlate))
            {
                writer.WriteElementString("SourcePlate", SourcePlate);
            }
            if (!string.IsNullOrEmpty(SourceWell))
            {
                writer.WriteElementString("SourceWell", SourceWell);
            }
            if (NoDispense)
            {
                writer.WriteElementString("NoDispense", true.ToString(CultureInfo.InvariantCulture));
            }
            // Writing default color in runs could mess something up if changed in the future.
            if (NoReportIdx)
            {
                // The colour is written only when it differs from the default colour for this
                // index, so the default is derived from the index when the file is read back.
                if (Color.ColorNumber != DefaultColorNumberByIdx)
                {
                    writer.WriteElementString("Color", Color.ColorNumber.ToString(CultureInfo.InvariantCulture));
                }

                Meta.WriteMetaListToXML(writer, ParentProtocol, _MetaDataIDs);
            }
            writer.WriteEndElement();

        }


        /// <summary>
        /// Gives the flat record used in GxP log entries. The root name comes from
        /// Globals.CurrentProtocol.FluidsByID, so a derived fluid's root must be registered there.
        /// Fluids with a negative ID are logged as normalisation fluids with blank concentration
        /// fields.
        /// </summary>
        public Dictionary<string, object> ToDictionary(bool UseFluidUnits = false)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "id", ID.ToString(CultureInfo.InvariantCulture) },
                { "Name", Name },
                { "LongLabel", LongLabel },
            };
            if (IsDerivedFluid)
            {
                dict.Add("RootFluidID", RootFluidID.ToString(CultureInfo.InvariantCulture));
                dict.Add("RootFluidName", Globals.CurrentProtocol.FluidsByID[RootFluidID].Name);
                dict.Add("DilutionFactor", DilutionFactorFromRoot.ToString(CultureInfo.InvariantCulture));
            }
            dict.Add("ByVol", ByVol);
            if (ID >= 0)  // not for normalization fluids
            {
                dict.Add("IsNormalization", false);
                dict.Add("Concentration", Utils.Round(StockConcentration, 13).ToString(CultureInfo.InvariantCulture));
                dict.Add("ConcentrationUnit", StockConcentrationUnit.ID.ToString());
                dict.Add("ConcentrationUnitName", StockConcentrationUnit.Name);
                dict.Add("ConcentrationInUnits", Utils.Round(Units.FromDefaultUnits(StockConcentration, StockConcentrationUnit), 13).ToString(CultureInfo.InvariantCulture) + " " + StockConcentrationUnit.ID.ToString());
                dict.Add("MaxVolume", MaxVolume.ToString());
                dict.Add("MaxVolumeUnit", MaxVolumeUnit.ID.ToString());
                dict.Add("MaxVolumeUnitName", MaxVolumeUnit.Name);
                dict.Add("MaxVolumeInUnits", Utils.Round(Units.FromDefaultUnits(MaxVolume, MaxVolumeUnit), 13).ToString(CultureInfo.InvariantCulture) + " " + MaxVolumeUnit.ID.ToString());
                dict.Add("VolumeUnit", Globals.CurrentProtocol.VolumeUnit.ID.ToString());
                dict.Add("VolumeUnitName", Globals.CurrentProtocol.VolumeUnit.Name);
            }
            else
            {
                dict.Add("IsNormalization", true);
                dict.Add("Concentration", "");
                dict.Add("ConcentrationUnit", "");
                dict.Add("ConcentrationInUnits", "");
            }
            dict.Add("SmallMolecule", SmallMolecule);
            dict.Add("IsJunkable", IsJunkable);
            dict.Add("ClassName", ClassName);
            dict.Add("ClassID", ClassID.ToString(CultureInfo.InvariantCulture));
            dict.Add("ClassAbbr", ClassAbbr);
            dict.Add("DispenseClassID", FluidClass.ROMClassIDFromClass(ClassID).ToString(CultureInfo.InvariantCulture));
            dict.Add("IsAqueous", IsAqueousClass);
            dict.Add("IsCountedCell", IsCountedCellClass);
            dict.Add("IsBulkCell", IsBulkCellClass);
            dict.Add("SourcePlate", string.IsNullOrEmpty(SourcePlate) ? "" : SourcePlate);
            dict.Add("SourceWell", string.IsNullOrEmpty(SourceWell) ? "" : SourceWell);
            dict.Add("NoDispense", NoDispense);
            dict.Add("ColorName", Color.LongName);
            dict.Add("ColorsRGB", Color.Color.ToString());
            return dict;
        }
        /// <summary>
        /// Walks up from the element to its ListBoxItem and returns that item's DataContext as a
        /// Fluid. Each failure is logged and returns null.
        /// </summary>
        public static Fluid FindFluid(DependencyObject dob)
        {
            if (dob == null) { logger.Warn("FindFluid on null object"); return null; }
            ListBoxItem lbi = dob.TryFindParent<ListBoxItem>();
            if (lbi == null) { logger.Warn("FindFluid could not find ListBoxItem parent"); return null; }
            Fluid fl = lbi.DataContext as Fluid;
            if (fl == null) { logger.Warn("Could not find fluid object"); }
            return fl;
        }
        public static Fluid CreateFakeFluid(int IDandIndex, string NameKey)
        {
            return CreateFakeFluid_Common(IDandIndex, IDandIndex, UILocalization.GetString(NameKey),
                            new BridelorColor(Colors.Transparent, false, ""));
        }
        public static Fluid CreateBackfillFluidForRun(int ID, int Index, string Name, BridelorColor Color)
        {
            return CreateFakeFluid_Common(ID, Index, Name, Color);
        }
        /// <summary>
        /// Fake and backfill fluids have no concentration. Non-counted ones are made by volume so
        /// that they never show as concentration or Other dispenses, and Validate then settles the
        /// remaining fields.
        /// </summary>
        private static Fluid CreateFakeFluid_Common(int ID, int Index, string Name, BridelorColor Color)
        {
            Fluid fakeFl = new Fluid(Name, true)
            {
                ID = ID,
                Idx = Index,
                Color = Color,
                IsBackfillOrFake = true
            };
            if (!fakeFl.IsCountedCellClass)
            {
                fakeFl._ByVol = true;    // We don't want 'other' dispenseby_type fluids appearing in UI or showing concentration for cells, so we make them byvol
            }
            fakeFl._StockConcentration = 0;
            fakeFl.ConcentrationString = "";
            fakeFl.Validate();
            return fakeFl;
        }
        /// <summary>
        /// A name that is empty after trimming is rejected first; then a name already used by
        /// another fluid, with IgnoreID excluded, is reported as a duplicate.
        /// </summary>
        public static Errors CheckName(string Name, int IgnoreID = -1)
        {
            string TrimName = Utils.NotNullTrimmed(Name);
            if (TrimName.Length < 1) return Errors.EmptyFluidName;
            if (Globals.CurrentProtocol.FluidExists(TrimName, IgnoreID))
                return Errors.DuplicateFluidName;
            return Errors.NO_ERROR;
        }
        /// <summary>
        /// Returns the position of the first fluid with a matching ID. When none matches it returns
        /// 0 for a non-empty list and -1 for an empty one.
        /// </summary>
        public static int FluidListIndex(int ID, ObservableCollection<Fluid> FluidList)
        {
            for (int i = 0; i < FluidList.Count; i++)
            {
                Fluid fl = FluidList[i];
                if (fl.ID == ID) return i;
            }
            if (FluidList.Count <= 0) return -1;
            return 0;
        }
        public static void PasteFluids()
        {
            CopyPaste.PasteFromClipboard_Threaded(CopyPaste.ClipTypes.Fluids);
        }
        public static void ReplaceFluids()
        {
            CopyPaste.PasteFromClipboard_Threaded(CopyPaste.ClipTypes.FluidsReplace_PASTE);
        }
        public static void CopyFluids()
        {
            CopyPaste.CopyToClipboard(CopyPaste.ClipTypes.Fluids);
        }
        /// <summary>
        /// CountByVol values are checked against the cell limit. Mass is exempt when the device
        /// cannot reduce mass units for the class or the fluid is a small molecule, and otherwise
        /// uses the mass limit. Every other unit type uses the molarity limit.
        /// </summary>
        public static bool HighConcentration(double Conc, Unit ConcUnit, int ClassID, bool SmallMolecule)
        {
            if (ConcUnit.Type == UnitType.CountByVol) return (Conc > HIGH_CELL_CONC_WARNING);
            if (ConcUnit.Type == UnitType.Mass)
            {
                if (!Device.ReductionEnabledMassUnits(ClassID, 1) || SmallMolecule)
                {
                    return false;
                }
                return (Conc > HIGH_MASS_CONC_WARNING);
            }
            return (Conc > HIGH_MOLARITY_CONC_WARNING);
        }
        /// <summary>
        /// Chooses the same limit by unit type, formats it in the given unit, and wraps cell and
        /// mass limits in their own localised message formats.
        /// </summary>
        public static string HighConcentrationLimit(Unit ConcUnit)
        {
            double limityvalue = HIGH_MOLARITY_CONC_WARNING;
            if (ConcUnit.Type == UnitType.CountByVol) limityvalue = HIGH_CELL_CONC_WARNING;
            if (ConcUnit.Type == UnitType.Mass) limityvalue = HIGH_MASS_CONC_WARNING;
            string limitystring = Utils.Concl2LgConcString(limityvalue, ConcUnit);
            if (ConcUnit.Type == UnitType.CountByVol) limitystring = UILocalization.GetStringWithParameter("Error.SourceConcCells.Format", limitystring);
            if (ConcUnit.Type == UnitType.Mass) limitystring = UILocalization.GetStringWithParameter("Error.SourceConcMass.Format", limitystring);
            return limitystring;
        }
    }
}
