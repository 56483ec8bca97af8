namespace Bridelor {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Linq;
    [DebuggerDisplay("{Cassette.Name,nq}  {Fluid.Name} {Fluid.Color.LongName} Subsplits={SubSplits.Count}  Fill idx={FillHeadIdx}  Prefill idx={PreFillHeadIdx} DispensedFrom={HasBeenDispensedFrom}")]


    public class Split : PropertyChangedBase {

        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        private const double MAX_COUNTED_CELL_VOL_NL = 1000.0;

        #region Fields

        private int _PreFillHeadIdx = -1;

        private Fluid _Fluid;

        private bool _IsBackfillFluid;

        private string _FluidStringLeft = "";
        private string _FluidStringRight = "";
        private string _FluidSecondaryString = "";
        private string _LoadVolumeString = "";

        #endregion

        #region Properties

        public int PreFillHeadIdx {
            get {
                return _PreFillHeadIdx; 
            }
            set {
                _PreFillHeadIdx = value;
                OnPropertyChanged("PreFillHeadIdx");
            }
        }
        
        public int FillHeadIdx { get; set; } = -1;

        private void SetFluidConcentrationAndUnits(Fluid fluid)
        {
            
            // Only concentration-type units set these fields. Other fluids keep FluidConcentration
            // at 0 and AllowReduction false.
            if (fluid.StockConcentrationUnit.IsConcentrationType)
            {
                FluidConcentration = Units.FromDefaultUnits(fluid.StockConcentration, fluid.StockConcentrationUnit.D300ConcUnit);
                FluidConcUnits = fluid.StockConcentrationUnit.D300FlConcUnit;
                // Reduction is allowed only when the fluid is not a small molecule.
                AllowReduction = !fluid.SmallMolecule;
            }
        }

        /// <summary>
        /// The HPD This/Last Splits are stored so we can change the fluid or volume later if we need to.
        /// Layer-level splits are treated as contiguous, and don't generally have more than one entry.
        /// Scenario-level splits are split into a by-plate list, because we might use non-contiguous plates.
        /// </summary>
        public Fluid Fluid {
            get {
                return _Fluid;
            }
            set {
                _Fluid = value;
                if (_Fluid == null) {
                    // A null fluid is shown as the normalization label, with no class,
                    // concentration or source text.
                    FluidStringLeft = UILocalization.GetString("S.Normalization", false);
                    FluidStringRight = FluidSecondaryString = "";
                } else {
                    FluidStringLeft = value.Name;
                    FluidStringRight = value.ClassAndConcentration;
                    FluidSecondaryString = value.SourceString;
                }
                OnPropertyChanged("Fluid");
            }
        }

        public bool IsBackfillFluid {
            get {
                return _IsBackfillFluid;
            }
            set {
                _IsBackfillFluid = value;
                OnPropertyChanged("IsBackfillFluid");
            }
        }

        // Load Volume, as it'll dispense in nL
        public double MinLoadVolume {
            get;
            private set;
        }
        public string MinLoadVolumeString {
            get {
                // Formatted with whichever cassette is current, so the string can change once
                // Cassette is set.
                return Utils.FormatLoadVolume(_CassetteType, MinLoadVolume);
            }
        }

        public string FluidStringLeft {
            get {
                return _FluidStringLeft;
            }
            set {
                _FluidStringLeft = value;
                OnPropertyChanged("FluidStringLeft");
            }
        }

        public string FluidStringRight {
            get {
                return _FluidStringRight;
            }
            set {
                _FluidStringRight = value;
                OnPropertyChanged("FluidStringRight");
            }
        }

        public string FluidSecondaryString {
            get {
                return _FluidSecondaryString;
            }
            set {
                _FluidSecondaryString = value;
                OnPropertyChanged("FluidSecondaryString");
            }
        }

        public string LoadVolumeString {
            get {
                return _LoadVolumeString;
            }
            set {
                _LoadVolumeString = value;
                OnPropertyChanged("LoadVolumeString");
            }
        }

        public double TotalLoadVolume
        {
            get {
                return _TotalLoadVolume;
            }
            set {
                _TotalLoadVolume = value;
                // Setting the volume refreshes the label through LoadVolumeString, which raises
                // its own change notice.
                UpdateLoadVolumeString();
            }
        }
        private double _TotalLoadVolume;
        private void UpdateLoadVolumeString()
        {
            LoadVolumeString = Utils.FormatLoadVolume(_CassetteType, TotalLoadVolume);
        }

        public Cassette _CassetteType;

        // Families are no longer used to show icons on page, just to appropriately label backfill fluids
        public Device.CassetteFamily CasFamily;

        /// <summary>
        /// Only valid for fluids that will be consolidated into a set of different cas-size splits. This is the cassette we chose.
        /// </summary>
        public Cassette Cassette
        {
            get
            {
                return _CassetteType;
            }
            set
            {
                _CassetteType = value;
                // The label depends on the cassette type, so changing the cassette has to reformat
                // it.
                UpdateLoadVolumeString();
            }
        }

        
        public DateTime LoadTime { get; set; }

        // When the device cancels a head, all fluid splits assigned to it report that fact here
        public bool HeadWasCancelled;


        /// <summary>
        /// OutOfBoundsCount is to show users the BPsets they need to adjust if they see North Damned Dots messages.
        /// It records how many times the head was dispensed beyond a plate border during that fluid's run
        /// It is used by the Run Dialog (PrerunChecklist modal dlg) to show a visual warning to users
        /// of potential North Damned Dots onscreen print marker issues.
        /// </summary>

        public int OutOfBoundsCount;

        public bool OutOfFluid;
        public bool CCTimeout;
        /// <summary>
        /// This is used to phrase the Cassette Too Low alert differently. Other out of fluid gets
        /// the generic OutOfFluid readout
        /// </summary>
        public bool IsBelowBulkThreshold;

        public bool IsFilled {
            get {
                // A head index of -1 means never filled. A cancelled head counts as not filled
                // even though its index stays set.
                return FillHeadIdx >= 0 && !HeadWasCancelled;
            }
        }

        public bool NotFilled {
            get {
                return !IsFilled;
            }
        }

        public bool HasBeenDispensedFrom;

        public bool HasUnassignedSubsplits {
            get {
                return SubSplits.Count > 0 && NotFilled;
            }
        }

        public bool HasNeverAssignedSubsplits {
            get {
                // Unlike HasUnassignedSubsplits, this ignores a cancelled head: it is true only
                // when no fill head was ever chosen.
                return SubSplits.Count > 0 && FillHeadIdx < 0;
            }
        }

        public bool HasAssignedSubsplits {
            get {
                return SubSplits.Count > 0 && IsFilled;
            }
        }

        //
        // This is the concentration as computed by the HPD consolidation process. Do not check against the
        // overage-adjusted concentration. This is used to check if the cassette is too low, as it uses the cassette's
        // BulkThresholdPercent to establish the fluid level that is too low.
        //
        public double FluidConcentration;
        public HPD.D100.FlConcUnits FluidConcUnits;

        public bool AllowReduction;
        #endregion


        // The index of the cassette in CurrentRun.Cassettes.
        // Not used to compare splits to see if they're on the same Cassette. Use Cassette==Cassette for that
        public int CassetteIdx = -1;

        /// <summary>
        ///  Not assigned in Smart Fill/Mapping. Only valid after a DispenseData is loaded and the splits have been assigned
        /// to IDisp/D100Head objects in D100Run --which is only after a mapping is made.
        /// </summary>
        public int DispenseGroup = -1;

        // Where we display the plates that we have to calculate a Load Protocol on each Cassette
        public List<HPD.D100.PlateFluidDataSplit> SubSplits;

        // Called when building an incomplete/invalid fluid split, e.g. backfill with no volume
        public Split(int PlateOrLayerIdx, Fluid theFluid) {

            // LayerIdx never changes from 0 and UseCustomDispensePoints stays false, so only the
            // wellData branch below is filled in.
            int PlateIdx = 0, LayerIdx = 0;
            bool UseCustomDispensePoints = false;


            // Subsplit DispenseData
            List<HPD.D100.WellOrderData> wellData = new List<HPD.D100.WellOrderData>();
            List<Point> customDispenseData = new List<Point>();
            List<HPD.D100.DispensePoint> customDispensePoints = new List<HPD.D100.DispensePoint>();
            List<Point> junkWellData = new List<Point>();

            PlateIdx = PlateOrLayerIdx;

            Plate plate = Globals.CurrentPlates[PlateOrLayerIdx];
            Well[,] wells = plate.Wells;

            // Cols, not Wells, because they're arrayed x/y points, even though a ij indexer is the argument
            for (int col = 0; col < plate.Cols; ++col) {
                for (int row = 0; row < plate.Rows; ++row) {

                    Well checkwell = wells[row, col];

                    // A randomized location reads volumes from the well now placed there, not from
                    // the grid cell.
                    if (checkwell.IsRandomized)
                        checkwell = checkwell.RandomizedWellAtThisLocation;

                    Point p = new Point(col, row);

                    int numCells = 0;
                    double volume = 0.0;

                    if (theFluid.IsCountedCellClass) {

                        // Counted-cell wells are added even at zero count, with zero volume; the
                        // volume check is skipped on this branch.
                        numCells = (int)checkwell.GetConcentrationOrCount(theFluid.ID);

                        // For counted-cell dispenses, we don't dispense round concentration/volume to cell count,
                        // we round cell count to volume. The error is smaller this way, since the count calc/round
                        // was the part that really introduced non-linearities
                        if (numCells > 0) {
                            if (numCells > 1)
                                RunUX.Singleton.RunIncludesNCell = true;

                            // Every well with cells gets the fluid's full MaxVolume in nL,
                            // whatever its count; counts above one only set a flag on the run.
                            volume = Units.ConvertBetweenUnits(theFluid.MaxVolume, theFluid.MaxVolumeUnit, Units.FindUnitByName("nL"));
                        }

                        // Show a custom dispense icon in the halftone view.
                        if (checkwell.JunkWell) {
                            junkWellData.Add(p);
                            RunUX.Singleton.RunIncludesUserDefinedJunkWell = true;
                        }
                    } else {
                        // A negative fluid ID marks a backfill, so its volume comes from the
                        // class's backfill volume.
                        volume = ((theFluid.ID >= 0) ? checkwell.GetVolume(theFluid.ID) : checkwell.GetBackfillVolumeForClass(theFluid.ClassID));

                        // Wells with nothing to dispense are left out of the list.
                        if (volume <= 0.0)
                            continue;

                    }


                    HPD.D100.WellOrderData wellOrderData = new HPD.D100.WellOrderData {
                        Coord = p,
                        CellCount = numCells,
                        Volume = volume
                    };
                    wellData.Add(wellOrderData);
                }
            }


            // Plate and Fluid assignments
            HPD.D100.PlateFluidDataSplit[] tempDataSplits = new HPD.D100.PlateFluidDataSplit[1] {
                new HPD.D100.PlateFluidDataSplit()
            };
            tempDataSplits[0].PlateNumber = PlateIdx;   // 1-based display in the file, 0-based in memory
            tempDataSplits[0].LayerNumber = LayerIdx;   // 1-based display in the file, 0-based in memory
            // Built for one plate, so this split always has exactly one subsplit.
            tempDataSplits[0].FluidNumber = theFluid.DispenseIdx;
            int RomClassId = FluidClass.ROMClassIDFromClass(theFluid.ClassID);
            tempDataSplits[0].FluidClassIndex = RomClassId;
            // A negative ID here also sets IsBackfillFluid below.
            tempDataSplits[0].IsNormalizationFluid = theFluid.ID < 0;

            tempDataSplits[0].IsCountedCellDispense = theFluid.IsCountedCellClass;

            // D200 custom well locations, either from a custom dispense schedule or because we're manual dispensing
            tempDataSplits[0].UseCustomDispensePoints = UseCustomDispensePoints;

            if (UseCustomDispensePoints)
                tempDataSplits[0].CustomDispensePointsOrdered = customDispensePoints.ToArray();
            else {
                tempDataSplits[0].WellsOrdered = wellData.ToArray();
                tempDataSplits[0].WellsJunk = junkWellData.ToArray();
            }

            SubSplits = new List<HPD.D100.PlateFluidDataSplit>(tempDataSplits);

            IsBackfillFluid = (theFluid.ID < 0);
            // Set after IsBackfillFluid, so the Fluid change notice is raised once the backfill
            // flag is already current.
            Fluid = theFluid;
            SetFluidConcentrationAndUnits(theFluid);

            // A placeholder volume marks the split as incomplete. No cassette is set, so the label
            // is formatted with a null cassette.
            TotalLoadVolume = -1234.0;
        }

        #region Create Split from a Serialized HPD Consolidation Result
        public Split(HPD.D100.DHDispenseData HPDSplit, Fluid fluid) {

            Fluid = fluid;
            SetFluidConcentrationAndUnits(fluid);


            IsBackfillFluid = HPDSplit.SplitData[0].IsNormalizationFluid;

            // MinLoadVolume is only ever set here and so keeps this starting load even if
            // TotalLoadVolume is changed later.
            MinLoadVolume = TotalLoadVolume = HPDSplit.TotalVolumeLoad;

            // Surfactant-free cassettes are picked only for compatible, non-optional fluids, and
            // only while the YUKON_SF_CASSETTES feature is off.
            var validSFCass = !fluid.IsOptionalSurfactantFree
                && fluid.IsSurfactantFreeStarCompatible
                && !Globals.FeatureEnabled("YUKON_SF_CASSETTES");
            Cassette = Cassette.FindCassetteByDHType(Device.Map(HPDSplit.DhType), validSFCass);


            // Depends on FindCassetteByDHType returning a cassette, since Family is read from it
            // directly.
            CasFamily = Cassette.Family;

            SubSplits = new List<HPD.D100.PlateFluidDataSplit>(HPDSplit.SplitData);

        }
        #endregion
        #region Helpers for Display and Dispense Decisions

        /// <summary>
        /// These two are used to figure out which fluid table splits to show. Layers are always contiguous,
        /// thus only one subsplit to compare. Scenario splits can be non-contiguous (non-zero-offset
        /// mapping) but use a Plate numbers IE so we're using plate no as our basis for comparison.
        /// </summary>
        public int FirstPlate {
            get {
                // Both properties assume at least one subsplit and throw on an empty list.
                return SubSplits[0].PlateNumber;
            }
        }
        public int LastPlate {
            get {
                return SubSplits[SubSplits.Count - 1].PlateNumber;
            }
        }

        /// <summary>
        /// With a positive Limit, no more than Limit plates are listed and ",..." is added. For
        /// example, plates 0,1,2 with Limit 2 gives "... 1, 2,...".
        /// </summary>
        public string DispenseTo(int Limit = 0) {
            var n = SubSplits.Count;
            if (n < 1)
                return "";
            var s = UILocalization.GetPluralString("S.Run.DispenseToPlate", n);
            for (int i = 0; i < n; ++i) {
                if (Limit > 0 && i >= Limit) {
                    s += ",...";
                    break;
                }
                s += (i == 0 ? " " : ", ");
                // Plate numbers are 0-based in memory and shown 1-based.
                s += (SubSplits[i].PlateNumber + 1).ToString();
            }
            return s;
        }

        public Dictionary<string, object> ToDictionary(bool UseFluidUnits = false) {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            dict.Add("Fluid", Fluid.ToDictionary(false));
            // Throws when Cassette is null, as it is for splits made by the plate/fluid
            // constructor.
            dict.Add("Cassette", Cassette.ToDictionary(false));
            dict.Add("CassetteIdx", CassetteIdx);
            dict.Add("FillHeadIdx", FillHeadIdx);
            dict.Add("CurrentFillHeadIdx", RunUX.Singleton.CurrentFillHeadIdx);
            dict.Add("DispensingHeadIdx", RunUX.Singleton.DispenseHead);
            dict.Add("LoadVolume", LoadVolumeString);

            return dict;

        }
        #endregion
    }
}
