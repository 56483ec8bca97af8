/*
 * Builds a static catalogue of fluid classes, grouped into fluid groups, and answers questions
 * about them by numeric class ID or abbreviation. The per-category lists are built when the type
 * is first used. LoadClasses must run before any lookup: it fills the dictionary Classes with
 * every class, supported or not, and the observable ClassList with only the supported ones, in
 * display order. Feature flags and a cassette lookup decide which classes count as supported. The
 * static helpers then read Classes or ClassList to return names, descriptions, flags and display
 * order, and to fill in or correct a fluid's stock concentration, unit and by-volume setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace Bridelor
{
    /// <summary>
    /// The debugger label evaluates Name, so it goes through the localization lookup and the
    /// CELL_DISPENSE feature check.
    /// </summary>
    [DebuggerDisplay("{ID}  {Name}")] 
    public class FluidClass
    {
        public static bool include_aq_SF = true;  // SEF-1302

        /// <summary>
        /// Static field initializers run in the order they are written. This list must stay above
        /// every ClassList_ field, because each of their entries calls FindFluidGroupByType, which
        /// reads it; moved lower, it would still be null and type initialization would fail.
        /// </summary>
        public static List<FluidGroup> FluidGroupList = new List<FluidGroup>()
        {
            new FluidGroup(FluidGroupType.DMSO, "DMSO", ""),
            new FluidGroup(FluidGroupType.Acetonitrile, "Acetonitrile", ""),
            new FluidGroup(FluidGroupType.Aqueous, "Aqueous", ""),
            new FluidGroup(FluidGroupType.Proteomics, "Proteomics", ""),
            new FluidGroup(FluidGroupType.MasterMix, "Master Mix", ""),
            new FluidGroup(FluidGroupType.StandardCells, "Cells", ""),
            new FluidGroup(FluidGroupType.StickyCells, "Sticky Cells", "Slow moving cells require more clearing volume"),
            new FluidGroup(FluidGroupType.Beads, "[HP] Beads", "Polystyrene beads"),
            new FluidGroup(FluidGroupType.BulkCells, "Bulk Cells", ""),
        };

        /// <summary>
        /// DMSO is the only shown entry built with IsAqueous false, so ClassIsDMSO is true for ID
        /// 0. ID 0 is also the fallback that Validate, GetValidClassID, GetValidClass and
        /// ROMClassIDFromClass return.
        /// </summary>
        public static List<FluidClass> ClassList_DMSO = new List<FluidClass>()                   
        {
            new FluidClass(0, 0, FindFluidGroupByType(FluidGroupType.DMSO), false, false, 0, "DMSO", "S.Classes.DMSO.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        /// <summary>
        /// The proteomics classes reach ClassList only when the PROTEOMICS_FLUIDS feature is on;
        /// otherwise LoadClasses marks them unsupported. IDs 61, 62 and 63 are the only shown
        /// entries with SEFVMaxOverride set.
        /// </summary>
        public static List<FluidClass> ClassList_Proteomics = new List<FluidClass>()              
        {
            new FluidClass(60, 26, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "IAM_SF", "S.Classes.Proteomics_IAM.Name", "", "S.Classes.Proteomics_IAM.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(61, 27, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "Tryp_SF", "S.Classes.Proteomics_Trypsin.Name", "", "S.Classes.Proteomics_Trypsin.Desc", "", true, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(62, 28, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "TFA_SF", "S.Classes.Proteomics_TFA.Name", "", "S.Classes.Proteomics_TFA.Desc", "", true, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(63, 29, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "FA_SF", "S.Classes.Proteomics_FA.Name", "", "S.Classes.Proteomics_FA.Desc", "", true, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(64, 30, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "TCEP_SF", "S.Classes.Proteomics_TCEP.Name", "", "S.Classes.Proteomics_TCEP.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(65, 31, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "DTT_SF", "S.Classes.Proteomics_DTT.Name", "", "S.Classes.Proteomics_DTT.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(66, 32, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "HA_SF", "S.Classes.Proteomics_HA.Name", "", "S.Classes.Proteomics_HA.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
            new FluidClass(67, 33, FindFluidGroupByType(FluidGroupType.Proteomics), true, false, 0, "TEAB_SF", "S.Classes.Proteomics_TEAB.Name", "", "S.Classes.Proteomics_TEAB.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }),
        };
        /// <summary>
        /// LoadClasses inserts two more entries (IDs 50 and 7) at the front of this list, so it
        /// holds eight entries once loading has run.
        /// </summary>
        public static List<FluidClass> ClassList_Aqueous = new List<FluidClass>()
        {
            new FluidClass(2, 4, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+B", "S.Classes.Brij.Name", "", "S.Classes.Brij.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(5, 11, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+B+g", "S.Classes.BrijG.Name", "", "S.Classes.BrijG.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(3, 1, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+TX", "S.Classes.Triton.Name", "", "S.Classes.Triton.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(6, 3, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+TX+g", "S.Classes.TritonG.Name", "", "S.Classes.TritonG.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(1, 1, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+Tw", "S.Classes.Tween.Name", "", "S.Classes.Tween.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(4, 3, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+Tw+g", "S.Classes.TweenG.Name", "", "S.Classes.TweenG.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        /// <summary>
        /// Each master-mix entry passes ByVolOnly true and MaxWellCount 384. LoadClasses merges
        /// this list with the next several vendor lists and sorts the result by localized name
        /// before adding it.
        /// </summary>
        public static List<FluidClass> ClassList_MM_Thermo = new List<FluidClass>()
        {
            new FluidClass(15, 6, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "PUSG", "S.Classes.mmPUSG.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(16, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "PSG", "S.Classes.mmPSG.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(17, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "SYS", "S.Classes.mmSS.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(18, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "TU", "S.Classes.mmTMU.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(19, 8, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "FSG", "S.Classes.mmFSG.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(20, 8, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "TGE", "S.Classes.mmTMGE.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(21, 8, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "TRNA", "S.Classes.mmTMRNA.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        /// <summary>
        /// LoadClasses always loads these with force_unsupported true. They go into Classes but
        /// never into ClassList.
        /// </summary>
        public static List<FluidClass> ClassList_MM_Thermo_Exclusive = new List<FluidClass>()
        {
            new FluidClass(29, 10, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "PTSG", "S.Classes.mmPTSG.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(30, 10, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "TPRT", "S.Classes.mmTPRT.Name", "", "S.Classes.mmTPRT.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(31, 10, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "TMFV", "S.Classes.mmTMFV.Name", "", "S.Classes.mmTMFV.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        public static List<FluidClass> ClassList_MM_Agilent = new List<FluidClass>()
        {
            new FluidClass(12, 9, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "B2SG", "S.Classes.mmBrII.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(13, 9, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "B3USG", "S.Classes.mmBrIII.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(14, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "BM", "S.Classes.mmBrM.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        public static List<FluidClass> ClassList_MM_BioRad = new List<FluidClass>()
        {
            new FluidClass(22, 6, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "SUSG", "S.Classes.mmSAU.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(23, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "iQSG", "S.Classes.mmiQSG.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        public static List<FluidClass> ClassList_MM_Qiagen = new List<FluidClass>()
        {
            new FluidClass(24, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "QSG", "S.Classes.mmQTG.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        /// <summary>
        /// These are merged into the master-mix list only when the BETA_MASTER_MIX feature is on;
        /// otherwise they are never loaded. PRB shares ROM class 5 with the bulk-cell class, so
        /// ClassNotCellsUsingBulkDH(32) returns true.
        /// </summary>
        public static List<FluidClass> ClassList_MM_BETA = new List<FluidClass>()
        {
            new FluidClass(32, 5, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "PRB", "S.Classes.mmPRB.Name", "", "S.Classes.mmPRB.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };
        /// <summary>
        /// Its capability list already holds LowVolume, so the constructor adds no HighVolume;
        /// LowVolumeOnly is therefore true. It is the only shown class with a fluid message key.
        /// </summary>
        public static List<FluidClass> ClassList_Acetonitrile = new List<FluidClass>()
        {
            new FluidClass(28, 24, FindFluidGroupByType(FluidGroupType.Acetonitrile), true, false, 0, "ACT", "S.Classes.Acetonitrile.Name", "", "S.Classes.Acetonitrile.Desc", "S.Classes.Acetonitrile.FluidMessage", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard, CassetteCapabilities.LowVolume }),
        };
        /// <summary>
        /// Each base ID is the first ID of a size range: standard cells use 100–103 (plus 99 below
        /// the base), sticky cells 110–113, and beads 120–123.
        /// </summary>
        public const int STANDARD_CELL_BASE_ID = 100;
        public const int HIGHVOL_CELL_BASE_ID = 110;
        public const int BEAD_CELL_BASE_ID = 120;
        /// <summary>
        /// Every counted-cell entry lists CountedCell and LowVolume. IsCountedCells and
        /// LowVolumeOnly are therefore true for all of them, and FixConcAndUnitsAndByVol switches
        /// them to count units.
        /// </summary>
        public static List<FluidClass> ClassList_Counted_Cells = new List<FluidClass>()
        {
            new FluidClass(99, 25, FindFluidGroupByType(FluidGroupType.StandardCells), true, false, 0, "CELL+XS", "S.Classes.StdCellXS.Name", "S.Classes.StdCellXS.SubName", "S.Classes.StdCellXS.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(STANDARD_CELL_BASE_ID, 12, FindFluidGroupByType(FluidGroupType.StandardCells), true, false, 0, "CELL+S", "S.Classes.StdCellS.Name", "S.Classes.StdCellS.SubName", "S.Classes.StdCellS.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(101, 13, FindFluidGroupByType(FluidGroupType.StandardCells), true, false, 0, "CELL+M", "S.Classes.StdCellM.Name", "S.Classes.StdCellM.SubName", "S.Classes.StdCellM.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(102, 14, FindFluidGroupByType(FluidGroupType.StandardCells), true, false, 0, "CELL+L", "S.Classes.StdCellL.Name", "S.Classes.StdCellL.SubName", "S.Classes.StdCellL.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(103, 15, FindFluidGroupByType(FluidGroupType.StandardCells), true, false, 0, "CELL+XL", "S.Classes.StdCellXL.Name", "S.Classes.StdCellXL.SubName", "S.Classes.StdCellXL.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(HIGHVOL_CELL_BASE_ID, 20, FindFluidGroupByType(FluidGroupType.StickyCells), true, false, 0, "StC+S", "S.Classes.StickyCellS.Name", "S.Classes.StickyCellS.SubName", "S.Classes.StickyCellS.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(111, 21, FindFluidGroupByType(FluidGroupType.StickyCells), true, false, 0, "StC+M", "S.Classes.StickyCellM.Name", "S.Classes.StickyCellM.SubName", "S.Classes.StickyCellM.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(112, 22, FindFluidGroupByType(FluidGroupType.StickyCells), true, false, 0, "StC+L", "S.Classes.StickyCellL.Name", "S.Classes.StickyCellL.SubName", "S.Classes.StickyCellL.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(113, 23, FindFluidGroupByType(FluidGroupType.StickyCells), true, false, 0, "StC+XL", "S.Classes.StickyCellXL.Name", "S.Classes.StickyCellXL.SubName", "S.Classes.StickyCellXL.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
        };
        public static List<FluidClass> ClassList_Bead_Cells = new List<FluidClass>()
        {
            new FluidClass(BEAD_CELL_BASE_ID, 16, FindFluidGroupByType(FluidGroupType.Beads), true, false, 0, "BeadS", "S.Classes.BeadS.Name", "", "S.Classes.BeadS.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(121, 17, FindFluidGroupByType(FluidGroupType.Beads), true, false, 0, "Bead+M", "S.Classes.BeadM.Name", "", "S.Classes.BeadM.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(122, 18, FindFluidGroupByType(FluidGroupType.Beads), true, false, 0, "BeadL", "S.Classes.BeadL.Name", "", "S.Classes.BeadL.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
            new FluidClass(123, 19, FindFluidGroupByType(FluidGroupType.Beads), true, false, 0, "BeadXL", "S.Classes.BeadXL.Name", "", "S.Classes.BeadXL.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.CountedCell, CassetteCapabilities.LowVolume }),
        };

        /// <summary>
        /// The BulkCell capability alone gets LowVolume and HighVolume added by the constructor.
        /// This class's ID 7 is also used by the aqueous "a+g" entry that LoadClasses inserts;
        /// because the aqueous list is loaded first, Classes[7] and FixConcAndUnitsAndByVol both
        /// resolve ID 7 to the aqueous entry.
        /// </summary>
        public static List<FluidClass> ClassList_Bulk_Cells = new List<FluidClass>()
        {
            new FluidClass(7, 5, FindFluidGroupByType(FluidGroupType.BulkCells), true, true, 0, "BulkC", "S.Classes.BulkCells_D100.Name", "", "S.Classes.BulkCells_D100.Desc", "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.BulkCell }),
        };
        // SEF-2163
        public static List<FluidClass> ClassList_MM_Deprecated = new List<FluidClass>()
        {
            new FluidClass(8, 6, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "MM1", "S.Classes.MM1.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(9, 7, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "MM2", "S.Classes.MM2.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(10, 8, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "MM3", "S.Classes.MM3.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
            new FluidClass(11, 9, FindFluidGroupByType(FluidGroupType.MasterMix), true, true, 384, "MM4", "S.Classes.MM4.Name", "", null, "", false, new List<CassetteCapabilities>(){ CassetteCapabilities.Standard }),
        };

        /// <summary>
        /// This list is empty, so loading it changes nothing.
        /// </summary>
        public static List<FluidClass> ClassList_Unsupported = new List<FluidClass>() 
        {
        };

        /// <summary>
        /// FixConcAndUnitsAndByVol is the only reader of this list. It searches the lists in this
        /// order and stops at the first match. Because the deprecated and unsupported lists are
        /// left out, IDs 8–11 are not found there even though Classes holds them.
        /// </summary>
        private static List<List<FluidClass>> ListOfClassList = new List<List<FluidClass>>()
        {
            ClassList_DMSO,
            ClassList_Acetonitrile,
            ClassList_Aqueous,
            ClassList_Proteomics,
            ClassList_MM_Thermo,
            ClassList_MM_Thermo_Exclusive,
            ClassList_MM_Agilent,
            ClassList_MM_BioRad,
            ClassList_MM_Qiagen,
            ClassList_MM_BETA,
            ClassList_Counted_Cells,
            ClassList_Bead_Cells,
            ClassList_Bulk_Cells,
        };

        /// <summary>
        /// Holds only the classes that passed the support check during loading, in load order.
        /// DisplayOrderFromClassID and the abbreviation lookup use their index and membership here.
        /// As an ObservableCollection, it raises change notifications when entries are added.
        /// </summary>
        public static ObservableCollection<FluidClass> ClassList = new ObservableCollection<FluidClass>();

        public int ID { get; private set;  } // Portofino ClassID
        public int ROMClassID { get; private set;  } // ROM ClassID

        /// <summary>
        /// Keyed by ID. It holds every loaded class, including unsupported ones. When two classes
        /// share an ID, the first one added is kept.
        /// </summary>
        public static Dictionary<int, FluidClass> Classes = new Dictionary<int, FluidClass>();
        private static bool ClassesAreLoaded = false;

        // Fluid parent structure
        public FluidGroup Fluid_Group { get; set; }

        /// <summary>
        /// Set only by _LoadClasses_Add and never cleared. It can differ from IsSupported, which
        /// re-runs the cassette lookup on every read.
        /// </summary>
        public bool Unsupported { get; private set; }
        /// <summary>
        /// For unsupported classes, loading rewrites this into a wrapped form, so the shown table
        /// values then no longer match.
        /// </summary>
        public string Abbr { get; private set; }

        /// <summary>
        /// Produces the fallback abbreviation for IDs missing from Classes; for example, 42 gives
        /// "(42)".
        /// </summary>
        public static string UnknownClassAbbr(int ID)
        {
            return "(" + ID + ")";
        }

        public string NameKey { get; private set; }
        /// <summary>
        /// Falls back to NameKey when the constructor receives an empty string.
        /// </summary>
        public string SubGroupNameKey { get; private set; }
        public string SubGroupName
        {
            // IsSupported runs the cassette lookup on every read. An unsupported class gets a
            // fixed marker appended to its localized subgroup name.
            get {
                if(IsSupported)
                    return UILocalization.GetString(SubGroupNameKey, false);
                else
                    return UILocalization.GetString(SubGroupNameKey, false) + " ***UNSUPPORTED FLUID***";
            }
            
        }
        public string Name
        {
            get {
                // Cell classes hide their localized name while CELL_DISPENSE is off and show the
                // generic label with the ID instead, such as the "S.Class" text followed by "
                // 100".
                if (IsCells && !Globals.FeatureEnabled("CELL_DISPENSE"))
                    return DefaultName(ID);
                else 
                    return UILocalization.GetString(NameKey, false); 
            }
        }
        public static string DefaultName(int ID) { return UILocalization.GetString("S.Class", false)+" "+ID; }
        /// <summary>
        /// The key is passed to the localization lookup with true as its second argument, unlike
        /// the name keys, and entries with no description pass null.
        /// </summary>
        public string DescriptionKey { get; private set; }
        /// <summary>
        /// Stores a localization key, not display text. An empty string means the class has no
        /// message, which HasFluidMessage and ClassFluidMessage test for.
        /// </summary>
        public string FluidMessage { get; private set; }
        public bool SEFVMaxOverride { get; private set; }
        public string Description
        {
            get {
                // Cell descriptions are blanked to an empty string under the same feature rule
                // that hides their names.
                if (IsCells && !Globals.FeatureEnabled("CELL_DISPENSE"))
                    return "";
                else 
                    return UILocalization.GetString(DescriptionKey, true); 
            }
        }
        public bool IsAqueous { get; private set; }
        /// <summary>
        /// This works together with the constructor, which adds both LowVolume and HighVolume only
        /// when neither is listed. For example, a class listing Standard ends with both, so this is
        /// false, while CountedCell plus LowVolume stays without HighVolume, so this is true.
        /// </summary>
        public bool LowVolumeOnly { get { return SupportedCassetteCapabilities.Contains(CassetteCapabilities.LowVolume) && !SupportedCassetteCapabilities.Contains(CassetteCapabilities.HighVolume); } }
        public bool IsBulkCells { get { return SupportedCassetteCapabilities.Contains(CassetteCapabilities.BulkCell); } }
        public bool IsCountedCells { get { return SupportedCassetteCapabilities.Contains(CassetteCapabilities.CountedCell); } }
        /// <summary>
        /// Both cell flags come from capability entries rather than from the fluid group, so a
        /// class in a cell group without those capabilities would not count as cells.
        /// </summary>
        public bool IsCells { get { return IsBulkCells || IsCountedCells; } }
        public bool IsNotCells { get { return !IsCells; } }
        public bool ByVolOnly { get; private set; }

        /// <summary>
        /// The shown tables set 384 for master mixes and 0 for everything else. Nothing in this
        /// class reads it.
        /// </summary>
        public int MaxWellCount { get; private set; }

        public bool IsSupported 
        {
            get 
            { 
                // A class is supported when the cassette lookup returns at least one entry for it.
                // The count is recomputed on every read.
                int FitCassetteCount = Cassette.CassettesForFluidClass(this).Count();
                if (FitCassetteCount < 1)
                   return false;
                return true;
            }
        }

        public List<CassetteCapabilities> SupportedCassetteCapabilities { get; private set; }

        /// <summary>
        /// Every argument after ROMClassID has a default, but all shown call sites pass every
        /// argument positionally.
        /// </summary>
        public FluidClass(int ID, 
                          int ROMClassID, 
                          FluidGroup Fluid_Group = null,
                          bool IsAqueous = true,
                          bool ByVolOnly = true,          // Normally we'd use MaxWellCount == 0 to indicate this, but for new fluids we may mark it by volume only for a while.
                          int MaxWellCount = 0,
                          string Abbr = "",
                          string NameKey = "", 
                          string SubGroupNameKey = "",
                          string DescriptionKey = null,
                          string FluidMessage = "",
                          bool SEFVMaxOverride = false, 
                          List<CassetteCapabilities> SupportedCassetteCapabilities = null)
        {
            this.ID = ID;
            this.ROMClassID = ROMClassID;
            this.Fluid_Group = Fluid_Group;
            this.IsAqueous = IsAqueous;
            this.ByVolOnly = ByVolOnly;
            this.MaxWellCount = MaxWellCount;
            this.Abbr = Abbr;
            this.NameKey = NameKey;
            // A null SubGroupNameKey is not equal to "", so it is stored as null rather than
            // replaced by NameKey.
            if (SubGroupNameKey != "")
                this.SubGroupNameKey = SubGroupNameKey;
            else
                this.SubGroupNameKey = NameKey;
            this.DescriptionKey = DescriptionKey;
            this.FluidMessage = FluidMessage;
            // A null list becomes an empty list, which leaves IsCells and LowVolumeOnly false.
            if (SupportedCassetteCapabilities == null)
                this.SupportedCassetteCapabilities = new List<CassetteCapabilities>();
            else
            {
                // The caller's list is stored as passed, not copied, so these additions change the
                // literal lists built in the table initializers.
                if (!SupportedCassetteCapabilities.Contains(CassetteCapabilities.LowVolume) && 
                    !SupportedCassetteCapabilities.Contains(CassetteCapabilities.HighVolume))
                {
                    SupportedCassetteCapabilities.Add(CassetteCapabilities.LowVolume);
                    SupportedCassetteCapabilities.Add(CassetteCapabilities.HighVolume);
                }
                this.SupportedCassetteCapabilities = SupportedCassetteCapabilities;
            }
            this.SEFVMaxOverride = SEFVMaxOverride;
        }

        /// <summary>
        /// First throws InvalidOperationException when no group has the requested type, so every
        /// FluidGroupType used in the tables needs an entry in FluidGroupList.
        /// </summary>
        public static FluidGroup FindFluidGroupByType(FluidGroupType group_type)
        {
            return FluidGroupList.Where(group => group.GroupType == group_type).First();

        }

        /// <summary>
        /// This must run before any ID lookup, because the dictionary and ClassList start empty.
        /// Each call inserts two more aqueous entries and appends to ClassList again; only Classes
        /// is protected against repeats, by its key check.
        /// </summary>
        public static void LoadClasses()
        {
            ClassesAreLoaded = true;

            int ClassCount = Device.Singleton.Ram.GetFluidClassCount();
            if (ClassCount > 0)
                ClassCount--;

            // Gathers the vendor master-mix lists into one list so they can be sorted together by
            // localized name, and are not grouped by vendor.
            List<FluidClass> MasterMixList = new List<FluidClass>();
            MasterMixList.AddRange(ClassList_MM_Thermo);
            MasterMixList.AddRange(ClassList_MM_Agilent);
            MasterMixList.AddRange(ClassList_MM_BioRad);
            MasterMixList.AddRange(ClassList_MM_Qiagen);
            // The exclusive master mixes are loaded before everything else. Since they are forced
            // unsupported, loading them first leaves ClassList order unaffected, but it does give
            // their IDs first claim in Classes.
            _LoadClasses_Add(ClassList_MM_Thermo_Exclusive, true); // Only a few fluids are supported for these, and not through decodes forks, so they're unsupported
            if (Globals.FeatureEnabled("BETA_MASTER_MIX"))
                MasterMixList.AddRange(ClassList_MM_BETA);
            // The sort uses localized names, so the display order of master mixes depends on the
            // active language.
            MasterMixList.Sort(new CompareFluidClassSiteOrder());

            // SEF-1302  "STAT based fluid class demux"
            int NoSFClassID = 7;
            int SFClassID = 50;
                // Both Insert calls use index 0, so the later one (ID 50) ends up first and ID 7
                // second, ahead of the six literal aqueous entries.
                ClassList_Aqueous.Insert(0, new FluidClass(NoSFClassID, 35, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "a+g", "S.Classes.AqueousGLY.Name", "", "S.Classes.AqueousGLY.Desc", "", false, new List<CassetteCapabilities>() { CassetteCapabilities.SurfactantFree }));

                    ClassList_Aqueous.Insert(0, new FluidClass(SFClassID, 34, FindFluidGroupByType(FluidGroupType.Aqueous), true, false, 0, "Aq_SF", "S.Classes.AqueousSF.Name", "", "S.Classes.AqueousSF.Desc", "", false, new List<CassetteCapabilities>() { CassetteCapabilities.SurfactantFree, CassetteCapabilities.SurfactantFreeLegacy }));

            // The order of these calls is the display order in ClassList and decides which object
            // wins a shared ID in Classes. DMSO, acetonitrile, aqueous and the sorted master mixes
            // come first, followed by the feature-dependent groups.
            _LoadClasses_Add(ClassList_DMSO, false);
            _LoadClasses_Add(ClassList_Acetonitrile, false);
            _LoadClasses_Add(ClassList_Aqueous, false);
            _LoadClasses_Add(MasterMixList, false);

            // Every feature-gated group is still loaded when the feature is off, just forced
            // unsupported, so its IDs still resolve through Classes and ROMClassIDFromClass.
            if (Globals.FeatureEnabled("PROTEOMICS_FLUIDS"))
                _LoadClasses_Add(ClassList_Proteomics, false);
            else
                _LoadClasses_Add(ClassList_Proteomics, true);
            _LoadClasses_Add(ClassList_Counted_Cells, false);
            if (Globals.FeatureEnabled("BEAD_CELL"))
                _LoadClasses_Add(ClassList_Bead_Cells, false);
            else
                _LoadClasses_Add(ClassList_Bead_Cells, true);
            if (Globals.FeatureEnabled("BULK_CELL"))
                _LoadClasses_Add(ClassList_Bulk_Cells, false);
            else
                _LoadClasses_Add(ClassList_Bulk_Cells, true);
            // Deprecated master mixes are always forced unsupported. ClassIsDeprecatedMM and
            // ClassIsValidOrDeprecatedMM exist so callers can still accept these IDs.
            _LoadClasses_Add(ClassList_MM_Deprecated, true);
            _LoadClasses_Add(ClassList_Unsupported, true);
        }

        /// <summary>
        /// The cassette lookup in IsSupported runs first, before force_unsupported is checked, so
        /// it runs for every class. A class goes into ClassList only if it passes and is not
        /// forced; otherwise it is flagged and its abbreviation is wrapped in parentheses with the
        /// localized unsupported label.
        /// </summary>
        private static void _LoadClasses_Add(List<FluidClass> classes_to_add, bool force_unsupported = false)
        {
            foreach (FluidClass fc in classes_to_add)
            {  
                if (fc.IsSupported && !force_unsupported)
                    ClassList.Add(fc);
                else
                {
                    fc.Unsupported = true;
                    fc.Abbr = '(' + UILocalization.GetString("S.Unsupported", false) + ' ' + fc.Abbr + ')';
                }
                // Without this check, a repeated ID would make Dictionary.Add throw. With it, a
                // second class with the same ID is silently left out of Classes.
                if (!Classes.ContainsKey(fc.ID))
                    Classes.Add(fc.ID, fc);
            }
        }


        // Global Functions

        public static string ClassAbbr(int ClassID, bool IncludeParen = false, bool AddSpace = false)
        {
            // The result falls back to UnknownClassAbbr for unknown IDs, then optionally adds
            // brackets and a trailing space. For example, ClassAbbr(999, true, true) gives
            // "[(999)] ". The space is skipped only for an empty abbreviation.
            FluidClass reference_class = GetClass(ClassID);
            string return_string = (reference_class == null)? UnknownClassAbbr(ClassID) : reference_class.Abbr;

            if (IncludeParen)
                return_string = '[' + return_string + ']';

            if (AddSpace && return_string.Length > 0)
                return_string += " ";

            return return_string;
        }

        /// <summary>
        /// Unlike the Name property, this ignores the CELL_DISPENSE feature and always returns the
        /// localized name for known IDs. Unknown IDs get the generic label plus the ID.
        /// </summary>
        public static string ClassName(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return DefaultName(ClassID);
            else
                return UILocalization.GetString(reference_class.NameKey, false);
        }

        /// <summary>
        /// Returns null for unknown IDs. With IncludeName and a null description, concatenating
        /// null leaves just the localized name, with no newline.
        /// </summary>
        public static string ClassDescription(int ClassID, bool IncludeName = false)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return null;

            string description = UILocalization.GetString(reference_class.DescriptionKey, true);
            if (IncludeName)
                description = UILocalization.GetString(reference_class.NameKey, false) + (description != null ? "\n" + description : null); 

            return description;
        }

        /// <summary>
        /// Unknown IDs give null, while known IDs with no message give an empty string, so callers
        /// can tell the two cases apart.
        /// </summary>
        public static string ClassFluidMessage(int ClassID, bool IncludeName = false)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return null;

            string return_string = string.Empty;
            if (reference_class.FluidMessage == "") // No fluid message for this class
                return reference_class.FluidMessage;

            return_string = UILocalization.GetString(reference_class.FluidMessage, false);
            if (IncludeName)
                return_string = UILocalization.GetString(reference_class.NameKey, false) + (return_string != null ? "\n" + return_string : null);

            return return_string;
        }


        /// <summary>
        /// A class is treated as DMSO whenever it is not aqueous, including unknown classes.
        /// </summary>
        public static bool ClassIsDMSO(int ClassID)
        {
          // Only the DMSO table entry has IsAqueous false, so every other known class reports
          // false here.
          return !FluidClass.ClassIsAqueous(ClassID);
        }

        /// <summary>
        /// Re-runs the cassette lookup instead of reading the Unsupported flag, so a class forced
        /// unsupported at load time can still return true here.
        /// </summary>
        public static bool ClassIsSupported(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.IsSupported;
        }
        public static bool ClassIsAqueous(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.IsAqueous;
        }
        
        public static bool ClassIsByVolOnly(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.ByVolOnly;
        }

        public static bool ClassIsBulkCells(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.IsBulkCells;
        }

        public static bool ClassIsCountedCells(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.IsCountedCells;
        }

        public static bool ClassIsCells(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.IsCells;
        }

        /// <summary> 
        /// True if the class maps to the bulk ROM class but is not itself a cell fluid.
        /// </summary>
        
        public static bool ClassNotCellsUsingBulkDH(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            // ROM class 5 is shared by the bulk-cell class and the PRB master mix. Here ID 7
            // resolves to the aqueous class (ROM 35) and returns false, while ID 32 returns true.
            return (reference_class.ROMClassID == 5) && (!reference_class.IsCells);
        }
        
        // True if the fluid class is actually surfactant free
        public static bool ClassIsSurfactantFree(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            // Both the current and the legacy capability count. The aqueous ID 50 entry, which
            // lists both, and ID 7, which lists only SurfactantFree, are each treated as
            // surfactant free.
            return reference_class.SupportedCassetteCapabilities.Contains(CassetteCapabilities.SurfactantFree) ||
                   reference_class.SupportedCassetteCapabilities.Contains(CassetteCapabilities.SurfactantFreeLegacy);
        }

        public static bool ClassIsLowVolumeOnly(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;
            return reference_class.LowVolumeOnly;
        }

        /// <summary>
        /// Returns null rather than throwing for unknown IDs. Most helpers below rely on this and
        /// return false or a default on null.
        /// </summary>
        public static FluidClass GetClass(int ClassID)
        {
            if (Classes.ContainsKey(ClassID))
                return Classes[ClassID];
            else
                return null;
        }

        // True if the ClassID exists and that class is supported on this ROM.
        public static bool ClassIsValid(int ClassID)
        {
            // This reads the flag stored at load time, not the live cassette check.
            // Forced-unsupported groups, such as proteomics with its feature off, are invalid
            // here.
            return Classes.ContainsKey(ClassID) && !Classes[ClassID].Unsupported;
        }

        // True if the ClassID belongs to a deprecated MasterMix
        public static bool ClassIsDeprecatedMM(int ClassID)
        {
            // An unknown ID gives null. The list holds no null entries, so Contains returns false.
            FluidClass fluidClass = FluidClass.GetClass(ClassID);
            return (FluidClass.ClassList_MM_Deprecated.Contains(fluidClass));
        }
        public static bool ClassIsValidOrDeprecatedMM(int ClassID)
        {
            return (ClassIsValid(ClassID) || ClassIsDeprecatedMM(ClassID));
        }

        // Helper function for validating a classID. Automatically sets to 0 (the NULL FluidClass) if it doesn't exist.
        // Returns true if it had to make a change.
        public static bool Validate(ref int ClassID)
        {
            // This resets any ID missing from Classes to 0, the DMSO class. Before LoadClasses has
            // run, every ID is reset.
            if (Classes.ContainsKey(ClassID))
                return false;
            else
            {
                ClassID = 0;
                return true;
            }
        }
        // Helper function for getting a valid classID that you'll use. Returns 0 (the NULL FluidClass) if it doesn't exist.
        // Does not validate the ClassID that you have.
        public static int GetValidClassID(int ClassID)
        {
            if (Classes.ContainsKey(ClassID))
                return ClassID;
            else
                return 0;
        }
        /// <summary>
        /// The Classes[0] fallback needs LoadClasses to have run; before that the dictionary is
        /// empty and the indexer throws KeyNotFoundException.
        /// </summary>
        public static FluidClass GetValidClass(int ClassID)
        {
            if (Classes.ContainsKey(ClassID))
                return Classes[ClassID];
            else
                return Classes[0];
        }

        // GetClass
        // gets a fluidClass associated with the fluid's abbriviated name when displayed in the UI
        // do not use this for finding a fluidclass, as it does not always map to an ROM class
        // use FindFluidClassByID or FindFluidClassByRomID instead
        public static FluidClass GetClass(string ClassAbbr)
        {
            // The search covers only ClassList, so unsupported classes, whose abbreviations were
            // rewritten anyway, are never matched. The comparison ignores case using the invariant
            // culture, and null is returned when nothing matches.
            return ClassList.FirstOrDefault(fluidclass => string.Equals(fluidclass.Abbr, ClassAbbr, StringComparison.InvariantCultureIgnoreCase));
        }
        public static FluidClass FindFluidClassByID(int classID)
        {
            // Every dictionary key equals its value's ID, so this finds the same object as
            // Classes[classID]. For a missing ID, First throws InvalidOperationException rather
            // than returning null.
            List<KeyValuePair<int, FluidClass>> matches = Classes.Where(pair => pair.Value.ID == classID).ToList();
            List<int> keys = matches.Select(pair => pair.Key).ToList();
            List<FluidClass> values = matches.Select(pair => pair.Value).ToList();
            return values.First();
        }

        public static FluidClass FindFluidClassByRomID(int targetROMClassID)
        {           
            // Many classes share a ROM class ID (ROM 7, for example, appears for several master
            // mixes). Which one comes first follows the dictionary's enumeration, and First throws
            // when none match.
            List<KeyValuePair<int, FluidClass>> matches = Classes.Where(pair => pair.Value.ROMClassID == targetROMClassID).ToList();
            List<int> keys = matches.Select(pair => pair.Key).ToList();
            List<FluidClass> values = matches.Select(pair => pair.Value).ToList();
            return values.First();
        }

        // Even if fluid is unsupported, you can obtain the ROM ClassID.  So, this works even for unsupported ones.
        public static int ROMClassIDFromClass(int ClassID, int TypeID = 0)
        {
            // Classes includes unsupported entries, so their ROM IDs are still returned. The
            // TypeID argument is not used.
            if (Classes.ContainsKey(ClassID))
                return Classes[ClassID].ROMClassID;
            else
                return 0; // NULL FluidClass for 'DMSO' 
        }

        /// <summary>
        /// The display order is the class's index in ClassList. For example, the DMSO class, added
        /// first, gets 0 when it is supported.
        /// </summary>
        public static int DisplayOrderFromClassID(int ClassID)
        {
            // Could use LINQ but it's actually more effort to type.

            for(int i=0; i< ClassList.Count; i++)
            {
                if (ClassList[i].ID == ClassID)
                    return i; // Lower index numbers have higher priority (appear first).
            }
            // Unknown and unsupported IDs are absent from ClassList, so they get int.MaxValue and
            // sort after every listed class.
            return int.MaxValue; // No match, invaild, or Unknown.  We want those items to appear last.
        }

        public static bool HasFluidMessage(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            if (reference_class == null)
                return false;

            if (reference_class.FluidMessage == "") // No fluid message for this class
                return false;

            return true;
        }

        public static string GetFluidMessage(int ClassID)
        {
            FluidClass reference_class = GetClass(ClassID);
            // Returns the stored localization key, not the localized text that ClassFluidMessage
            // produces.
            return reference_class.FluidMessage;
        }

#region Filtering and Sorting Helpers

        public static List<FluidClass> GetAllClasses()
        {
            // The copy is shallow: callers can reorder or filter it without touching ClassList,
            // but its elements are the shared FluidClass objects.
            List<FluidClass> all_classes = new List<FluidClass>(ClassList);
            return all_classes;
        }


        /// <summary>
        /// Returns all loaded classes except counted cell classes.
        /// </summary>
        /// <returns></returns>
        public static List<FluidClass> GetAllClassesForBackfill()
        {
            List<FluidClass> class_list = new List<FluidClass>();
            foreach(FluidClass fluidClass in ClassList)
            {
                // Only counted-cell classes are skipped; bulk-cell classes stay in the result.
                if (fluidClass.IsCountedCells)
                    continue;
                class_list.Add(fluidClass);
            }
            return class_list;
        }
        
        /// <summary>
        /// Is this fluid SEFV Max, even though this corresponding aqueous or DMSO equivalent is not?
        /// </summary>
        /// <returns></returns>
        public static bool ClassIsSEFV(int ClassID)
        {
            FluidClass fluidClass = GetClass(ClassID);

            // Reads the flag stored by the constructor. In the shown tables it is true only for
            // IDs 61, 62 and 63.
            return fluidClass.SEFVMaxOverride;
        }

#endregion
        
        
        // This function fixes the stock, units and byvol properties associated with a class for certian classes.
        // Note that var is passed around by reference
        public static bool FixConcAndUnitsAndByVol(int classid, ref double stockconc, ref Unit unit, ref bool byvol)
        {
            // This routine corrects the caller's values in place, in four ordered steps. It
            // returns true only when the ID is in none of the searched lists, and then leaves
            // every argument unchanged.
            FluidClass fluidClass = null;

            // The search walks ListOfClassList instead of Classes. It sees the two aqueous entries
            // only after LoadClasses has inserted them, and it never sees the deprecated master
            // mixes.
            foreach(var classList in ListOfClassList)
	        {
                fluidClass =  classList.FirstOrDefault(element => element.ID == classid);
                if (fluidClass != null)
                    break;
	        }
    
            if(fluidClass == null)
                return true;

            // By-volume-only classes (master mixes and bulk cells) are forced to zero stock in the
            // default unit, measured by volume.
            if(fluidClass.ByVolOnly) 
            {
                stockconc = 0; 
                unit = Units.DefaultAndLegacyStockConcentrationUnit;       
                byvol = true;
            }
    
            // Counted cells always switch to the count unit. Bulk cells switch only when their
            // unit is not already a count-by-volume type, and a negative stock is clamped to 0
            // here.
            if(fluidClass.IsCountedCells || (fluidClass.IsBulkCells && unit.Type != UnitType.CountByVol))
            {
                unit = Globals.DefaultCountConcentrationUnit;
                if(stockconc < 0) stockconc = 0;
            }
    
            // This runs after the cell step so it can replace a null unit, a count unit on a
            // non-cell class, or an unnormalized ratio with the default stock unit.
            if((unit == null) || (!fluidClass.IsCells && unit.Type == UnitType.CountByVol) || (unit.Type == UnitType.Unnormalized_Ratio))
                unit = Units.DefaultAndLegacyStockConcentrationUnit;
    
            // A missing stock defaults to 10 converted from the current unit. For example, DMSO
            // with stockconc 0 and byvol false becomes ToDefaultUnits(10.0, unit). A by-volume
            // class with stock 0 and byvol true keeps 0, except counted cells, which still get 10.
            if ((stockconc < 0) || ((stockconc == 0) && (!byvol || fluidClass.IsCountedCells)))
                stockconc = Units.ToDefaultUnits(10.0, unit);

            return (false);
        }

        // FixRawFluidConcAndUnits checks for presence of values for stock, unit, and byvol, and fills in 
        // non-existent values that it can fill in. 
        public static bool FixRawFluidConcAndUnitsAndByVol(int classid, ref double? stockconc, ref Unit unit, ref bool? byvol)
        {
            double _stockconc = -1;
            Unit _unit = Units.DefaultAndLegacyStockConcentrationUnit;
            bool _byvol = false;

            if (stockconc != null)
                _stockconc = (double)stockconc;
            if (unit != null)
                _unit = unit;
            if (byvol != null)
                _byvol = (bool)byvol;

            // The routine always works on the local copies, and results are copied back only to
            // arguments that were not null. A null stock stays null even though the routine
            // computed a default for it.
            bool ret_val = FluidClass.FixConcAndUnitsAndByVol(classid, ref _stockconc, ref _unit, ref _byvol);

            // Check if we were passed in a null, and only change it if we weren't.
            if (stockconc != null)
                stockconc = _stockconc;
            if (unit != null)
                unit = _unit;
            if (byvol != null)
                byvol = _byvol;
            
            // This second lookup uses Classes, so it also reaches IDs the routine above missed.
            // For example, ID 8 (deprecated, by volume only) is left unchanged there but still
            // gets stock 0, the default unit and byvol true here.
            FluidClass fluidClass = FluidClass.GetClass(classid);
            // We can fill in default values for these independent of the others.
            if (fluidClass != null && fluidClass.ByVolOnly)
            {
                // These assignments apply even when the caller passed null, which the write-back
                // above deliberately skips.
                stockconc = 0;
                unit = Units.DefaultAndLegacyStockConcentrationUnit;
                byvol = true;
            }
            // Cell classes get a zero stock instead of null, so later code has a number to work
            // with.
            if (fluidClass != null && fluidClass.IsCells && stockconc == null)
                stockconc = 0;

            // Passes through the routine's result: true only when the class was not found in
            // ListOfClassList.
            return ret_val;
        }
        // For SEF-2080 only, this function is temporary and should be deleted when we figure out and implement improvements to bulk fluid code
        public static void AddBulkCell()
        {
            // Loading again does not replace the Classes entry, because ID 7 is already present. A
            // class flagged in an earlier load keeps its Unsupported flag and wrapped
            // abbreviation, since _LoadClasses_Add never clears them.
            _LoadClasses_Add(ClassList_Bulk_Cells, false);
        }

        // Orders fluid classes by their localized names.
        public class CompareFluidClassSiteOrder : IComparer<FluidClass>
        {
            /// <summary>
            /// Only the localized names are compared, so two classes with the same display name
            /// compare as equal, and List.Sort may leave such ties in any order.
            /// </summary>
            public int Compare(FluidClass x, FluidClass y)
            {                
                string xName = UILocalization.GetString(x.NameKey, false);
                string yName = UILocalization.GetString(y.NameKey, false);
                // string.CompareTo uses the current culture, so the master-mix display order can
                // change with the user's locale as well as with the translations.
                return xName.CompareTo(yName);
            }
        }
    }
}
