namespace Bridelor {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows; // For FrameworkElement
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    // Basic Fluid info encapsulated so that it can be copied without touching the "live" Fluid.

    [Serializable] // Needed for BuildRun serialization
    public class RawFluid : ISerializable {

        // Derived/Linked fluids

        public int Linked_MyID      = -1;       // ID of the fluid that spawned this: only valid in the live version!
        /// <summary>
        /// Negative while the fluid is not derived; Linked_IsDerived tests exactly this field being
        /// zero or more.
        /// </summary>
        public int Linked_RootID    = -1;       // ID of the root of the tree containing this fluid
        public int Linked_DilutionFactor;       // Dilution factor from root. <=0 means my ID is -1*this
        public bool Linked_IsRoot;              // Am I the root? If not, Stock concentration and Bulk assignment come from derived fluid links

        public Fluid Linked_RootFluid;          // The Live, non-copied "To" Fluid of the Link where this fluid was the From

        // User-Entered Fluid values

               public string      Name;
               public int         ClassID         = NULL_CLASS;
               public Double?     StockConcentration;
               public Unit        StockConcentrationUnit;
               public bool?       SmallMolecule;
               public string      SourcePlate;
               public string      SourceWell;
               public bool?       NoDispense;

            
        public bool?       ByVol;            // 1.11 format -- retained for Run future use.
        
        
        // Values I'm filling in to pass to TemplateAssignment for previewing

        public bool IsNewFluid = true;              // Am I a new fluid, or a match to an existing fluid in the library?

        public Fluid MatchingOrNewFluid;            // My matching existing Fluid in the library; null if I'm a new fluid

        public bool ChangesMatchingFluid;           // True if I'm not new but have volume/source info (ignoring DateMixed -- MatchingFluid handles that)
        public bool ChangesDerivedFluid;            // True if Stock Concentration and/or Bulk status will vary from the linked root fluid 
        
        public bool IncompatibleUnits;              // True if Stock Concentration and Volume are of types that can't be applied to each other (e.g. Wells and V/V)
        public Unit GridUnits;                      // Units of Vol or Stock Concentration, depending only on which one was larger    
        public bool DoNotCopy;                      // If my MatchingOrNewFluid is null (I have no match at all) and Lib wasn't unsigned
        public bool WasMapped = false;              // True if the fluid was mapped from the Input Channels


        // API

        public const int NULL_CLASS                 = -1;
        public const int NULL_TYPE                  = -1;

        public bool IsBulkCellClass     {get {return FluidClass.ClassIsBulkCells(ClassID);}}
        public bool IsCountedCellClass  {get {return FluidClass.ClassIsCountedCells(ClassID);}}
        public bool IsCellClass         {get {return FluidClass.ClassIsCells(ClassID);}}

        /// <summary>
        /// A fluid is derived only when it has a root ID of zero or more; the -1 default from
        /// construction means not derived.
        /// </summary>
        public bool Linked_IsDerived {get {return Linked_RootID >= 0;} }

        public bool NewOrChangedFluid {get {return IsNewFluid || ChangesMatchingFluid;}}


        // Called by D100Driver to fill in the HorizontalFluid objects, and by TemplateAssignment to preview volume entries etc

        public RawFluid (Fluid MatchingFluid = null) {
            MatchingOrNewFluid = MatchingFluid;

        }

        // Copy constructor

        public static RawFluid FromFluid (Fluid SourceFluid) {

            // Built through the parameterless constructor, so MatchingOrNewFluid stays null and
            // IsNewFluid stays true; the copy is never tied back to a library match.
            var NewFluid = new RawFluid();

            NewFluid.Name                   = SourceFluid.Name;
            NewFluid.StockConcentration     = SourceFluid.StockConcentration;
            NewFluid.StockConcentrationUnit = SourceFluid.StockConcentrationUnit;
            NewFluid.ClassID                = SourceFluid.ClassID;
            NewFluid.SmallMolecule          = SourceFluid.SmallMolecule;
            NewFluid.SourcePlate            = SourceFluid.SourcePlate;
            NewFluid.SourceWell             = SourceFluid.SourceWell;
            NewFluid.NoDispense             = SourceFluid.NoDispense;
            NewFluid.ByVol                  = SourceFluid.GetByVol();
            
            // Copies the live ID. The comment on Linked_MyID notes it only holds in the live
            // version, so this value is not a lookup key once the copy has moved on.
            NewFluid.Linked_MyID            = SourceFluid.ID;
            NewFluid.Linked_RootID          = SourceFluid.RootFluidID;
            NewFluid.Linked_DilutionFactor  = SourceFluid.DilutionFactorFromRoot;

            return NewFluid;
        }

        /// <summary>
        /// Determine the concentration/units from old and new properties
        /// </summary>

        public Fluid.DispenseType? DispenseBy { get{ 
            // With ByVol not true and no unit there is nothing to classify, so null is returned
            // and the tooltip shows no dispense-by icon.
            if (ByVol != true && StockConcentrationUnit == null)
                return null;

            // ByVol wins over any unit. A fluid marked by volume dispenses by volume even when a
            // concentration unit is set.
            if (ByVol == true)
                return Fluid.DispenseType.Volume;

            // Reached only with a unit present, because a null unit together with ByVol not true
            // has already returned.
            switch (StockConcentrationUnit.Type) {
                case UnitType.Molarity:
                case UnitType.Mass:
                    return Fluid.DispenseType.Concentration;

                case UnitType.CountByVol:
                    // Count-by-volume units count as a CountByVol dispense only for counted-cell
                    // classes; any other class falls back to Other.
                    return IsCountedCellClass ? Fluid.DispenseType.CountVolume : Fluid.DispenseType.Other;

                default:
                    return Fluid.DispenseType.Other;
            }
        }}

        #region Display Helpers


        // Example:  "OLC 50 uM"
        public string ClassAndConcentration {get {
            // Both value and unit are needed to format. If either is missing the result is empty,
            // not a class-only string.
            if (!StockConcentration.HasValue || StockConcentrationUnit == null)
                return "";

            String classAbbr = FluidClass.ClassAbbr(ClassID);
            String concentration = Utils.LgConcFormat(Units.FromDefaultUnits(StockConcentration.Value, StockConcentrationUnit), StockConcentrationUnit);
            
            // The separating space goes in only when both parts are non-blank, so "OLC" alone or
            // "50 uM" alone has no stray space.
            if (!String.IsNullOrWhiteSpace(classAbbr) && !String.IsNullOrWhiteSpace(concentration))
                classAbbr += " ";
            
            return classAbbr + concentration;

        }}

        // "Cancer Cells (Live)", or "Unassigned" if class is invalid
        public string ClassName { get { return FluidClass.ClassName(ClassID); } }

        public string SourceString { get {
            // NotNull keeps the result a string even when SourcePlate is null, so " / A1" can be
            // appended with only a well.
            string ret = Utils.NotNull(SourcePlate);
            if (!String.IsNullOrWhiteSpace(SourceWell))
                ret += " / " + SourceWell;

            return ret;    
        }}

        
        // This is used both in the Fluid Library and when mousing over Fluids in the Fluid Setup window
        // MoreText allows for modifications that depend on the outside world, like pressing Shift to view the calculated volume
        public FrameworkElement MakeToolTip(bool SuppressSimpleClassConc = false, bool SuppressIcons = false, 
            string MoreText = null) {

            // Holds the source text and the dispense-by icon on one horizontal line; it is added
            // only if it ends up holding something.
            StackPanel ConcSourcePanel;

            var panel = new StackPanel();

            // First line: name
            panel.Children.Add(Utils.TtTb(Name));

            // Second line: Conc Class
            string s = null;
            // In library mode the concentration is left out and the class name is shown unless the
            // class is DMSO.
            if (SuppressSimpleClassConc) {

                // Library doesn't show it if no class
                if (!FluidClass.ClassIsDMSO(ClassID))
                    s = ClassName;

            } else
                // Fluid Setup shows class name even if unassigned
                // Prints the rounded concentration, as that's what's really being used for the dispense.
                s = ClassAndConcentration;

            if (!String.IsNullOrWhiteSpace(s))
                panel.Children.Add(Utils.TtTb(s));


            // Third line (whole thing skipped if not visible/applicable): plate icons and dispense-by icon
            ConcSourcePanel = new StackPanel();
            ConcSourcePanel.Orientation = Orientation.Horizontal;

            // Set once source text exists, so the icon gets an 8-unit left gap only when it
            // follows text.
            bool AdornToLeft = false;
            // Source
            s = SourceString;
            if (!String.IsNullOrWhiteSpace(s)) {
                ConcSourcePanel.Children.Add(Utils.TtTb(s, color:Brushes.DarkGray));
                AdornToLeft = true;
            }

            if(!SuppressIcons) {

                // Dispense by
                if (DispenseBy.HasValue) {
                    var dispenseByIcon = new DispenseByIcon(DispenseBy.Value);
                    dispenseByIcon.Width = dispenseByIcon.Height = 16.0;
                    if (AdornToLeft)
                        dispenseByIcon.Margin = new Thickness(8,0,0,0);

                    ConcSourcePanel.Children.Add(dispenseByIcon);
                }

            }
            // An empty third line is left out, so no blank row appears in the tooltip.
            if (ConcSourcePanel.Children.Count > 0)
                panel.Children.Add(ConcSourcePanel);
            
            if (MoreText != null)
                panel.Children.Add(Utils.TtTb(MoreText));
            
            // Returns null when nothing was added. Callers must handle a tooltip that is null.
            if (panel.Children.Count > 0)
                return panel;

            else
            return null;

        }
        #endregion

        #region ISerializable implementation
        /// <summary>
        /// Writes a missing unit, NoDispense or ByVol as null, and the constructor reads it back
        /// as null.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("Name", Name);
            info.AddValue("StockConcentration", StockConcentration);
            // The unit is stored by its string ID and looked up again on read, so a unit with no
            // matching concentration unit will not round-trip.
            info.AddValue("StockConcentrationUnit", StockConcentrationUnit == null ? null : StockConcentrationUnit.ID.ToString());
            info.AddValue("ClassID", ClassID);
            info.AddValue("SourcePlate", SourcePlate);
            info.AddValue("SourceWell", SourceWell);
            info.AddValue("NoDispense", NoDispense);
            info.AddValue("ByVol", ByVol);

            // Keys here must match the reads in the deserializing constructor, including the
            // "Linked_ID" key that maps to Linked_MyID.
            info.AddValue("Linked_ID", Linked_MyID);
            info.AddValue("Linked_RootID", Linked_RootID);
            info.AddValue("Linked_DilutionFactor", Linked_DilutionFactor);
        }

        /// <summary>
        /// Restores only the serialized fields. Linked_RootFluid, MatchingOrNewFluid and the
        /// preview flags keep their field initializers or defaults.
        /// </summary>
        protected RawFluid(SerializationInfo info, StreamingContext context) {

            Name                    = info.GetString("Name");
            // Read as a Double?, so a value written as a null Double? reads back as null.
            StockConcentration      = (Double?)info.GetValue("StockConcentration", typeof(Double?));
            StockConcentrationUnit  = Units.FindConcentrationUnitByStringID(info.GetString("StockConcentrationUnit"));
            ClassID                 = info.GetInt32("ClassID");
            SourcePlate             = info.GetString("SourcePlate");
            SourceWell              = info.GetString("SourceWell");
            NoDispense              = (bool?)info.GetValue("NoDispense", typeof(bool?));
            ByVol                   = (bool?)info.GetValue("ByVol", typeof(bool?));

            Linked_MyID             = info.GetInt32("Linked_ID");
            Linked_RootID           = info.GetInt32("Linked_RootID");
            Linked_DilutionFactor   = info.GetInt32("Linked_DilutionFactor");

        }
        #endregion
    }
}
