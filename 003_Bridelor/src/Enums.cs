/*
 * Names the int values shared across the Bridelor namespace as int-backed enums, and adds four
 * general-purpose void callback delegate types. Every enum member has an explicit value, and in
 * each enum the values run from 0 without gaps. A member therefore casts to a small int that can
 * index an array or be compared with a stored number. Nothing here holds state or behaviour.
 */
namespace Bridelor {
   /// <summary>
   /// PROCESS_COUNT is 2, the number of members before it, so it can size an array with one slot
   /// per process or bound a loop over them. A new process has to go before it, with PROCESS_COUNT
   /// renumbered, to keep that true.
   /// </summary>
   public enum BG_Process : int {
      CALC_SPLITS = 0,
      CALC_HIGHVOL_SPLITS = 1,
      PROCESS_COUNT = 2,
   }

   public enum BackfillOrders : int {
      First = 0,
      Mixed = 1,
      Last = 2,
   }

   /// <summary>
   /// Unknown is 0, so default(BackfillTypes), as in an unassigned field, reads as Unknown and not
   /// as a real backfill type.
   /// </summary>
   public enum BackfillTypes : int {
      Unknown = 0,
      ToMaxVolume = 1,
      ToVolume = 2,
      ToAssayVolumePct = 3,
      ToMaxTotalVolume = 4,
      ToTotalVolume = 5,
   }

   public enum ButtonStyle : int {
      Primary = 0,
      Secondary = 1,
      Tertiary = 2,
      Warning = 3,
      Danger = 4,
   }

   /// <summary>
   /// LowVolume has value 0, so an unassigned CassetteCapabilities field or
   /// default(CassetteCapabilities) reads as LowVolume. No member means none.
   /// </summary>
   public enum CassetteCapabilities : int {
      LowVolume = 0,
      HighVolume = 1,
      Standard = 2,
      SurfactantFree = 3,
      SurfactantFreeLegacy = 4,
      CountedCell = 5,
      BulkCell = 6,
   }

   public enum DISPENSE_NOTE : int {
      None = 0,
      UserCancelled = 1,
      CellsDebris = 2,
      CellsClumps = 3,
      CellNoPeaks = 4,
      CellQuestionable = 5,
   }

   /// <summary>
   /// Both is 3, which equals Default (1) bitwise-or Cancel (2), and Neither is 0. There is no
   /// Flags attribute, so the relation holds only through the numbers chosen.
   /// </summary>
   public enum DefaultCancel : int {
      Neither = 0,
      Default = 1,
      Cancel = 2,
      Both = 3,
   }

   /// <summary>
   /// Center is 0, the four sides take 1 to 4, and the diagonals take 5 to 8 in the order NW, NE,
   /// SE, SW. That is the same corner order Flow uses. For a diagonal d, (int)d - 5 gives its
   /// corner position; for example, SE = 7 gives 2.
   /// </summary>
   public enum Direction : int {
      Center = 0,
      N = 1,
      E = 2,
      S = 3,
      W = 4,
      NW = 5,
      NE = 6,
      SE = 7,
      SW = 8,
   }

   /// <summary>
   /// NO_ERROR is 0, so default(Errors) means no error. The codes run from 0 to 146 without gaps. A
   /// code appended after PasteFromClipboard would take 147 and leave every existing number
   /// unchanged, whereas inserting one mid-list would shift all later values.
   /// </summary>
   public enum Errors : int {
      NO_ERROR = 0,
      NotImplemented = 1,
      UnexpectedError = 2,
      BadProtocol = 3,
      ParseProtocol = 4,
      ParseProtocolPlate = 5,
      ParseProtocolFluid = 6,
      ParseProtocolPlateFluid = 7,
      CopyToClipboard = 8,
      ClipType = 9,
      ClipNoSelection = 10,
      ClipSizeSame = 11,
      ClipCopyMulti = 12,
      ClipFluidParse = 13,
      ClipWellValue = 14,
      ClipPasteMulti = 15,
      ClipPasteLoc = 16,
      ClipPastePlateLocked = 17,
      ClipPasteLocked = 18,
      ClipFluidNames = 19,
      ClipEmpty = 20,
      ClipNegNotValid = 21,
      ClipConcAboveStock = 22,
      ClipIncompatibleUnits = 23,
      ClipPasteChgDerived = 24,
      ClipPasteDerived = 25,
      ClipPasteDerivedExist = 26,
      ClipIncompatibleGridUnits = 27,
      ClipNotFluids = 28,
      ClipNotWellFluids = 29,
      ClipNotRandomization = 30,
      ClipRandomPlateSize = 31,
      ClipPasteRand = 32,
      ClipGridNoUnits = 33,
      NothingToDispense = 34,
      NothingToDispenseLater = 35,
      AutoReportFail = 36,
      ReportFail = 37,
      InvalidAssayVol = 38,
      InvalidBackfillLim = 39,
      UnknownPlateType = 40,
      ExitWhileRunning = 41,
      RandCopyCut = 42,
      RandLock = 43,
      RandBackfill = 44,
      RandBackfillRemove = 45,
      RandRemoveFluid = 46,
      NoCassette = 47,
      NoGoodHeads = 48,
      NoGoodHead = 49,
      WrongCassetteType = 50,
      UnsupportedCassette = 51,
      EmptyFluidName = 52,
      DuplicateFluidName = 53,
      InvalidConc = 54,
      NoConcRoot = 55,
      InvalidClassUnits = 56,
      FWUpdateFailed = 57,
      Device = 58,
      FindingDocument = 59,
      OpeningDocument = 60,
      SynergyFluids = 61,
      QuickPlateFluids = 62,
      WizardSizeLimit = 63,
      HomeStage = 64,
      UnexpectedRunError = 65,
      FluidCreate = 66,
      FileVersion = 67,
      NoRandPlates = 68,
      SourceConc = 69,
      RandCorrupt = 70,
      AqTooManyWells = 71,
      AqWithFluidShake = 72,
      CannotRemoveAllPlates = 73,
      CannotAddCustomPlate = 74,
      LowVolPlate = 75,
      LowVolLayer = 76,
      LowVolSplitPlate = 77,
      LowVolSplitLayer = 78,
      SelectBackfillLock = 79,
      PlateIDEmpty = 80,
      PlateIDNoMatch = 81,
      EnzymeFluids = 82,
      PCRFluids = 83,
      CantRunAqueous = 84,
      AqPlateWarning = 85,
      AqPlateCantRun = 86,
      DeprecatedMMWarning = 87,
      UnsupportedFluids = 88,
      UnsupportedBackfillFluids = 89,
      UnsupportedDevice = 90,
      CellsOnly = 91,
      CellsOnePlate = 92,
      PCRLayoutSC = 93,
      PCRLayoutNTC = 94,
      PCRLayoutRep = 95,
      PCRLayoutFit = 96,
      Mastermix1536 = 97,
      NoStaticAbove96 = 98,
      DuplicateLayoutName = 99,
      EmptyLayoutName = 100,
      EmptyLayoutRefreshName = 101,
      EmptyLayoutExportName = 102,
      UnsavedPatternRefresh = 103,
      EmptyPatternExportName = 104,
      EmptyOrInvalidFields = 105,
      InvalidLayoutRows = 106,
      InvalidLayoutCols = 107,
      DuplicatePatternName = 108,
      EmptyPatternName = 109,
      SiteCreate = 110,
      CannotWriteLayouts = 111,
      CannotWritePatterns = 112,
      InvalidShiftLoc = 113,
      NoFixedVol = 114,
      PatternCreate = 115,
      CopyTitration = 116,
      NoNewDilution = 117,
      DeviceNoCountedCells = 118,
      DevicePlateWells = 119,
      CannotEditFluid = 120,
      ClipPasteInvalidVector = 121,
      ClipPasteGrid1 = 122,
      ClipPasteGridFit = 123,
      ClipCopyGrid = 124,
      PatNormNotByVol = 125,
      NoLibraryPattern = 126,
      NoLibraryLayout = 127,
      PatternTooLarge = 128,
      TooManyDotsPerHead = 129,
      NoMyDocuments = 130,
      CantCopyInstall = 131,
      CantCreateInstallFolder = 132,
      UnsupportedProtocol = 133,
      UnsupportedClass = 134,
      MetaCreate = 135,
      NoPCRReportData = 136,
      DuplicateReporters = 137,
      MultipleSamples = 138,
      NoTarget = 139,
      NoSampleInStd = 140,
      InvalidSaveTemplate = 141,
      NoMultipleFile = 142,
      NoCountedCellFluid = 143,
      UserDefinedJunkWellInDispense = 144,
      NoUserDefinedJunkWellWhenRequired = 145,
      PasteFromClipboard = 146,
   }

   public enum EventTypes : int {
      RunStart = 0,
      Dispense = 1,
      PlateLoad = 2,
      CassetteLoad = 3,
      HeadLoad = 4,
      RunComplete = 5,
      RunAbort = 6,
      UserSuspended = 7,
      DeviceError = 8,
      RunResumed = 9,
   }

   /// <summary>
   /// There are two members per corner, and the corners come in the order NW, NE, SE, SW. Value / 2
   /// gives the corner position, and value % 2 picks the H member (0) or the V member (1). For
   /// example, SE_V_S = 5 gives 5 / 2 = 2, the third corner, and 5 % 2 = 1, the V member.
   /// </summary>
   public enum Flow : int {
      NW_H_S = 0,
      NW_V_S = 1,
      NE_H_S = 2,
      NE_V_S = 3,
      SE_H_S = 4,
      SE_V_S = 5,
      SW_H_S = 6,
      SW_V_S = 7,
   }

   /// <summary>
   /// DMSO is 0, so an unassigned FluidGroupType reads as DMSO. No member marks a group as unset.
   /// </summary>
   public enum FluidGroupType : int {
      DMSO = 0,
      Acetonitrile = 1,
      Aqueous = 2,
      Proteomics = 3,
      StandardCells = 4,
      StickyCells = 5,
      BulkCells = 6,
      Beads = 7,
      MasterMix = 8,
   }

   /// <summary>
   /// QTY is 6, the count of the sizes before it, so (int)FontSizes.QTY can size an array with one
   /// entry per font size.
   /// </summary>
   public enum FontSizes : int {
      Normal = 0,
      Small = 1,
      Large = 2,
      XL = 3,
      XL2 = 4,
      XL3 = 5,
      QTY = 6,
   }

   public enum GlobalEvents : int {
      ProtocolChange = 0,
      FluidModeChange = 1,
      UnitsChange = 2,
      LanguageChange = 3,
      SelectionChange = 4,
      SelectedWellsChange = 5,
      AccessLevelChange = 6,
      RandomizeViewChange = 7,
      BackfillViewChange = 8,
      ViewFluidChange = 9,
      FluidListChange = 10,
      NoDispenseChange = 11,
      CurrentPlateAttributeChange = 12,
      FluidCountsChange = 13,
      UndoOccured = 14,
      WarningsChange = 15,
      BackfillOrderChange = 16,
   }

   /// <summary>
   /// Unknown is 0, so a HeadStates field that has not been assigned reads as Unknown.
   /// </summary>
   public enum HeadStates : int {
      Unknown = 0,
      Good = 1,
      Bad = 2,
      Filled = 3,
      Skipped = 4,
   }

   public enum HiLoDirection : int {
      HighToLow = 0,
      LowToHigh = 1,
   }

   public enum LogLin : int {
      Logarithmic = 0,
      Linear = 1,
   }

   public enum NewCassetteStates : int {
      OK = 0,
      NoIDRead = 1,
      WrongType = 2,
      UnsupportedType = 3,
      AllUsedOrBad = 4,
      PartiallyUsed = 5,
   }

   /// <summary>
   /// What a wizard layout step did to its place in the plate region.
   /// </summary>
   public enum NewRowColResult : int {
      Normal = 0,
      NewRowCol = 1,
      RegionFull = 2,
      NewPlate = 3,
   }

   public enum Notifications : int {
      Raw = 0,
      Debug = 1,
      Homing = 2,
      UpdatingFW = 3,
      Pausing = 4,
      Aborting = 5,
      WritingReport = 6,
      Undoing = 7,
      ShakeWellsSet = 8,
      CopyEmpty = 9,
      ExportSuccessful = 10,
      TargetReorder = 11,
      CopyGrid = 12,
      PasteGrid = 13,
      DispenseDelay = 14,
      CellClogError = 15,
      CellTimeoutError = 16,
      CellFluidEmptyError = 17,
      PrimeDetect = 18,
   }

   /// <summary>
   /// INVALID is 0, so default(OBID) is the invalid id and not any real one.
   /// </summary>
   public enum OBID : int {
      INVALID = 0,
      REBUILD_VP = 1,
      RUN_SHOW = 2,
      OPEN_PROTOCOL = 3,
      BG_TASK = 4,
      WIZARD = 5,
      PAUSE = 6,
      PATTERN_INFO = 7,
      ALIGN = 8,
   }

   /// <summary>
   /// Each delegate type returns void. The object parameters take any value, with value types boxed
   /// at the call, so a handler must cast each argument back to its real type.
   /// </summary>
   public delegate void OneBoolDelegate(bool b);
   public delegate void OneParamDelegate(object o);
   public delegate void TwoParamDelegate(object o1, object o2);
   public delegate void ThreeParamDelegate(object o1, object o2, object o3);

   /// <summary>
   /// Undefined is 0 here and in PCRQuenchers, PCRReporters and PCRTasks, so a default value of any
   /// of these reads as Undefined.
   /// </summary>
   public enum PCRActors : int {
      Undefined = 0,
      MM = 1,
      Primer = 2,
      Sample = 3,
   }

   public enum PCRQuenchers : int {
      Undefined = 0,
      NFQ_MGB = 1,
      TAMRA = 2,
   }

   public enum PCRReporters : int {
      Undefined = 0,
      ABY = 1,
      CY5 = 2,
      FAM = 3,
      JUN = 4,
      MustangPurple = 5,
      NED = 6,
      ROX = 7,
      SYBR = 8,
      TAMRA = 9,
      VIC = 10,
      OTHER = 11,
   }

   /// <summary>
   /// Unknown (1) is a separate member from Undefined (0). A default PCRTasks value is Undefined,
   /// not Unknown.
   /// </summary>
   public enum PCRTasks : int {
      Undefined = 0,
      Unknown = 1,
      Standard = 2,
      NTC = 3,
   }

   public enum PasteStyles : int {
      Region = 0,
      Wells = 1,
   }

   public enum ReportOverwriteModes : int {
      MakeUnique = 0,
      AppendDateTime = 1,
      Overwrite = 2,
   }

   /// <summary>
   /// None is 0, so default(Results) is None, which differs from every answer such as OK or Cancel.
   /// </summary>
   public enum Results : int {
      None = 0,
      OK = 1,
      Close = 2,
      Yes = 3,
      No = 4,
      Continue = 5,
      Retry = 6,
      Cancel = 7,
      TimeoutOrKilled = 8,
      Special = 9,
      ReloadCassetteRetry = 10,
   }

   public enum Spacings : int {
      HalfLog = 0,
      ThirdLog = 1,
      FourthLog = 2,
      OneToTwo = 3,
      OneToThree = 4,
      OneToFour = 5,
      OneToN = 6,
      Linear = 7,
   }

   /// <summary>
   /// µL is 0, so an unassigned UnitID reads as µL. Several member names contain the µ character,
   /// so Enum.ToString and Enum.Parse produce and expect that character as written.
   /// </summary>
   public enum UnitID : int {
      µL = 0,
      nL = 1,
      pL = 2,
      M = 3,
      mM = 4,
      µM = 5,
      nM = 6,
      pM = 7,
      logM = 8,
      mg_mL = 9,
      µg_mL = 10,
      ng_mL = 11,
      pg_mL = 12,
      count = 13,
      count_µL = 14,
      count_mL = 15,
   }

   /// <summary>
   /// Volume is 0, so a default UnitType reads as Volume.
   /// </summary>
   public enum UnitType : int {
      Volume = 0,
      Molarity = 1,
      Mass = 2,
      CountByVol = 3,
      /// <summary>
      /// No unit in Units has this type; a unit that has it is replaced by the default stock unit.
      /// </summary>
      Unnormalized_Ratio = 4,
   }

   /// <summary>
   /// Normal is 0, so default(VisualModes) is Normal.
   /// </summary>
   public enum VisualModes : int {
      Normal = 0,
      Run = 1,
      Wizard = 2,
      Cache = 3,
   }
}
