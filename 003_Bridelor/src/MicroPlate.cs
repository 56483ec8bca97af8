using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Bridelor
{
    [DebuggerDisplay("{Name,nq}")]
    public class WellPlate
    {
        #region --- Types ---
        public enum ShakeTypes
        {
            /// <summary>
            /// Invalid is the zero value, so an unset enum field reads as Invalid.
            /// </summary>
            Invalid,
            /// <summary>
            /// Plates of this kind start with shaking disabled.
            /// </summary>
            Never, // never_shake and starts as 'disabled'
            /// <summary>
            /// Regular shake through robot.Shake.
            /// </summary>
            Large, // regular shake turned on via robot.Shake
            /// <summary>
            /// Smaller shake through robot.ShakeSmall.
            /// </summary>
            Small, //robot.ShakeSmall
        }
        public enum MoveAccels
        {
            Invalid,
            Fast,
            Slow,
        }
        public enum NozzleMasks
        {
            Invalid,
            Large,
            Small,
        }
        #endregion --- Types

        #region --- Constants ---
        public const string DEFAULT1536_ID = "Default1536";
        public const string DEFAULT1536_DLLNAME = "1536 Default";
        public const string DEFAULT384_ID = "Default384";
        public const string DEFAULT384_DLLNAME = "384 Default";
        public const string DEFAULT96_ID = "Default96";
        public const string DEFAULT96_DLLNAME = "96 Default";
        public const string BIOPLATE_ID = "DefaultArray0";
        public const string BIOPLATE_DLLNAME = "Array0 Default";

        /// <summary>
        /// Limits in millimetres.
        /// </summary>
        private const double MAX_OFFSET_MM = 4.5;
        private const double MAX_X_MM = 108;
        private const double MAX_Y_MM = 72;
        #endregion --- Constants ---

        #region --- DLL Variables ---
        public double DLLJitterAmpl    = 0.0;
        public int DLLJitterDelay   = 0;
        public int DLLStageMPIndex  = 0;
        public int DLLNozzlesIndex  = 0;

        /// <summary>
        /// Non-null only for child plates; IsSubPlate, FullID and FullName depend on it (a plate read
        /// from a file with a SubID is a sub plate too).
        /// </summary>
        public WellPlate ParentPlate = null;

        #endregion --- DLL Variables ---

        #region --- Members ---
        protected bool IsInvalid;

        //HasChildPlates is a flag which indicates whether or not the current plate has child plates
        public bool HasChildPlates { get { return ChildPlates.Count > 0; } }

        //IsSubPlate is a flag which indicates whether or not the current plate is one.
        public bool IsSubPlate { get { return ParentPlate != null || _SubID_set; } }

        public bool IsCustomPlate()
        {
            return this is CustomWellPlate;
        }

        private string _ID;
        protected bool _ID_set = false;
        public string ID
        {
            get { return _ID; }
            set
            {
                // Setters never throw; bad values only raise IsInvalid, which is never cleared
                // once set.
                if (string.IsNullOrWhiteSpace(value)) IsInvalid = true;
                _ID = value;
                _ID_set = true;
            }
        }
        /// <summary>
        /// Child plates append their SubID, e.g. ID "Default96" with SubID 2 gives "Default96.2".
        /// </summary>
        public string FullID { get { return ID + (IsSubPlate ? "." + SubID.ToString() : ""); } }

        private string _DLLName;
        protected bool _DLLName_set = false;
        public string DLLName
        {
            get { return _DLLName; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) IsInvalid = true;
                _DLLName = value;
                _DLLName_set = true;
            }
        }

        private string _Name;
        protected bool _Name_set = false;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) IsInvalid = true;
                _Name = value;
                _Name_set = true;
            }
        }
        /// <summary>
        /// Child plates append " - " and SubName to the name.
        /// </summary>
        public string FullName { get { return Name + (IsSubPlate ? " - " + SubName : ""); } }

        private int _Rows;
        protected bool _Rows_set = false;
        public int Rows
        {
            get { return _Rows; }
            set
            {
                if (value < 1) IsInvalid = true;
                _Rows = value;
                _Rows_set = true;
            }
        }

        private int _Cols;
        protected bool _Cols_set = false;
        public int Cols
        {
            get { return _Cols; }
            set
            {
                if (value < 1) IsInvalid = true;
                _Cols = value;
                _Cols_set = true;
            }
        }

        /// <summary>
        /// Derived each time, so it follows later Rows or Cols changes; e.g. 16 x 24 gives 384.
        /// </summary>
        public int WellQty { get { return Rows * Cols; } }

        private double _DefaultAssayVolume = 0;
        protected bool _DefaultAssayVolume_set = false;
        public double DefaultAssayVolume
        {
            get { return _DefaultAssayVolume; }
            set
            {
                // Zero or negative volume marks the plate invalid.
                if (value <= 0) IsInvalid = true;
                _DefaultAssayVolume = value;
                _DefaultAssayVolume_set = true;
            }
        }

        public bool EnableShake { get; set; }
        public bool NeverShake { get; set; }

        /// <summary>
        /// Defaults are large shake, fast move and large nozzle mask; the constructor does not set
        /// them.
        /// </summary>
        public ShakeTypes ShakeType = ShakeTypes.Large;
        public MoveAccels MoveAccel = MoveAccels.Fast;
        public NozzleMasks NozzleMask = NozzleMasks.Large;

        public bool CustomA1;
        protected bool _SubID_set = false;
        private int _SubID = -1;

        /// <summary>
        /// ID of the plate (in the larger context -- like an array's formatted barcode, or a child of a bioplate)
        /// </summary>
        public int SubID
        {
            set
            {
                // SubID starts at -1 and stays there for plates that are not children; only an
                // explicit negative assignment flags the plate invalid.
                if (value < 0) IsInvalid = true;
                _SubID = value;
                _SubID_set = true;
            }
            get { return _SubID; }
        }

        private string _SubName;
        protected bool _SubName_set = false;
        public string SubName
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value)) IsInvalid = true;
                _SubName = value;
                _SubName_set = true;
            }
            get { return _SubName; }
        }

        /// <summary>
        /// Null by default here, but the full constructor defaults it to an empty string.
        /// </summary>
        public string ImageFileName { get; set; } = null;  // full path to graphic for this plate

        //Deck-related: These values affect how the deck machinery and robot's linear stage interact with the corresponding plates 
        public double A1OffsetX { get; set; } // A1 offset position (origin) in x
        public double A1OffsetY { get; set; } // A1 offset position (origin) in y
        public double RowPitch { get; set; } // How far from well to well, in x
        public double ColPitch { get; set; } // How far from well to well, in y

        public double WellWidth { get; set; }
        public double WellHeight { get; set; }
        public double PlateWidth { get; set; } // width in mm
        public double PlateHeight { get; set; }// height in mm
        public double WidthHeightRatio { get { return PlateWidth / PlateHeight; } }

        // A1 position from the plate's corner; custom plates give theirs relative to the 384 default
        public double Abs_A1OffsetX { get; set; }
        public double Abs_A1OffsetY { get; set; }
        public double HorizontalOffset { get; set; }

        // Counted-cell heads: what one plate of this type adds to a head's plate count, and the count
        // at which the head is changed
        public int CassetteHeadPlateAddOn { get; set; }
        public int CassetteHeadPlateLimit { get; set; }

        // These exist primarily to temporarily handle for the current contents of the Bridelor.ini
        public double ExtraOffsetX { get; set; } // An extra offset or irregularity to consider, from the A1 offset position (distal to proximal)
        public double ExtraOffsetY { get; set; } // An extra offset or irregularity to consider, from the A1 offset position (proximal to distal)

        public bool IsRoundWell { get; set; }

        //Lists
        public List<WellPlate> ChildPlates = new List<WellPlate>();
        #endregion --- Members ---

        #region --- Constructors ---
        /// <summary>
        /// Leaves every field at its default and IsInvalid false, even though Rows and Cols are 0.
        /// </summary>
        public WellPlate() { }

        public WellPlate(
            string ID,
            string DLLName,
            string Name,
            int Rows,
            int Cols,
            double Default_Assay_Volume,
            bool Enable_Shake,
            bool Never_Shake,
            bool Custom_A1,
            double A1_Offset_X = 0,
            double A1_Offset_Y = 0,
            double Well_Spacing_X = 0,
            double Well_Spacing_Y = 0,
            double Well_Size_X = 0,
            double Well_Size_Y = 0,
            bool Is_Round_Well = true,
            double Plate_Width_X = 127.4,
            double Plate_Height_Y = 85.4,
            string Image_File_Name = "")
        {
            this.ID = ID;
            this.DLLName = DLLName;
            this.Name = Name;
            // Rows and Cols are assigned twice; the repeat only sets the same values again.
            this.Rows = Rows;
            this.Cols = Cols;
            this.DefaultAssayVolume = Default_Assay_Volume;
            this.EnableShake = Enable_Shake;
            this.NeverShake = Never_Shake;
            this.CustomA1 = Custom_A1;
            this.A1OffsetX = A1_Offset_X;
            this.A1OffsetY = A1_Offset_Y;
            this.Abs_A1OffsetX = A1_Offset_X;
            this.Abs_A1OffsetY = A1_Offset_Y;
            this.Rows = Rows;
            this.Cols = Cols;
            // Well_Spacing_X feeds RowPitch and Well_Spacing_Y feeds ColPitch.
            this.RowPitch = Well_Spacing_X;
            this.ColPitch = Well_Spacing_Y;
            // Well_Size_Y goes to WellHeight and Well_Size_X to WellWidth.
            this.WellHeight = Well_Size_Y;
            this.WellWidth = Well_Size_X;
            this.IsRoundWell = Is_Round_Well;
            // Default plate footprint is 127.4 x 85.4 mm.
            this.PlateWidth = Plate_Width_X;
            this.PlateHeight = Plate_Height_Y;
            this.ImageFileName = Image_File_Name;
        }
        #endregion --- Constructors ---

        #region --- MicroPlate Array (Static) ---
        public static WellPlate FindWellPlateByFullID(string FindFullID)
        {
            // Returns the first match or null; child plates are not in WellPlates, so a dotted
            // FullID is never found here.
            return WellPlates.FirstOrDefault(plate => plate.FullID == FindFullID);
        }
        public static WellPlate FindWellPlateByRowsCols(int Rows, int Cols)
        {
            // First match by grid only; two plates with the same rows and cols cannot be told
            // apart, the earlier one wins.
            return WellPlates.FirstOrDefault(plate => plate.Rows == Rows && plate.Cols == Cols);
        }
        #endregion --- MicroPlate Array (Static) ---

        #region --- MicroPlate Array (Static) ---
        //*does not include child plates
        public static ObservableCollection<WellPlate> WellPlates = new ObservableCollection<WellPlate>();
        public static bool HasValidCustomWellPlates = false;
        /// <summary>
        /// Replaces the static collection with a new instance instead of clearing it, so any
        /// binding still holding the old collection keeps the stale list.
        /// Which: callers pass "All" (every plate the device can take).
        /// </summary>
        public static ObservableCollection<WellPlate> RebuildValidWellPlates(string Which)
        {
            WellPlates = new ObservableCollection<WellPlate>();
            foreach (WellPlate plate in AllWellPlates)
            {
                // Plates with more wells than the device allows are dropped, e.g. 1536 wells (32 x
                // 48) is skipped when Device.MaxPlateWells is 384.
                if (plate.WellQty > Device.MaxPlateWells) continue;
                WellPlates.Add(plate);
            }

            return WellPlates;
        }

        public static ObservableCollection<string> RebuildValidWellPlatesCustomPlates()
        {
            ObservableCollection<string> CustomPlates = new ObservableCollection<string>();
            foreach (WellPlate plate in RebuildValidWellPlates("All"))
            {
                if (plate.IsCustomPlate()) CustomPlates.Add(plate.FullName);
            }
            return CustomPlates;
        }

        /// <summary>
        /// Standard formats in ascending well count; RebuildValidWellPlates keeps this order, and
        /// the first-match lookups depend on it.
        /// </summary>
        public static List<WellPlate> AllWellPlates = new List<WellPlate>()
        {
            new WellPlate(ID : "Default12", DLLName : "12 Default", Name : "12 well", Rows : 3, Cols : 4, Default_Assay_Volume : 8e5, Enable_Shake : true, Never_Shake : false, Custom_A1 : false, A1_Offset_X : 24.9, A1_Offset_Y : 16.8, Well_Spacing_X : 26, Well_Spacing_Y : 26, Well_Size_X : 26, Well_Size_Y : 26, Is_Round_Well : true, Plate_Width_X : 127.4, Plate_Height_Y : 85.4, Image_File_Name : ""),
            new WellPlate(ID : "Default24", DLLName : "24 Default", Name : "24 well", Rows : 4, Cols : 6, Default_Assay_Volume : 4e5, Enable_Shake : true, Never_Shake : false, Custom_A1 : false, A1_Offset_X : 16.4, A1_Offset_Y : 14.2, Well_Spacing_X : 19, Well_Spacing_Y : 19, Well_Size_X : 19, Well_Size_Y : 19, Is_Round_Well : true, Plate_Width_X : 127.4, Plate_Height_Y : 85.4, Image_File_Name : ""),
            new WellPlate(ID : "Default48", DLLName : "48 Default", Name : "48 well", Rows : 6, Cols : 8, Default_Assay_Volume : 200000, Enable_Shake : true, Never_Shake : false, Custom_A1 : false, A1_Offset_X : 18.4, A1_Offset_Y : 10.2, Well_Spacing_X : 13, Well_Spacing_Y : 13, Well_Size_X : 13, Well_Size_Y : 13, Is_Round_Well : true, Plate_Width_X : 127.4, Plate_Height_Y : 85.4, Image_File_Name : ""),
            new WellPlate(ID : "Default96", DLLName : "96 Default", Name : "96 well", Rows : 8, Cols : 12, Default_Assay_Volume : 100000, Enable_Shake : false, Never_Shake : false, Custom_A1 : false, A1_Offset_X : 14.4, A1_Offset_Y : 11.2, Well_Spacing_X : 9, Well_Spacing_Y : 9, Well_Size_X : 9, Well_Size_Y : 9, Is_Round_Well : true, Plate_Width_X : 127.4, Plate_Height_Y : 85.4, Image_File_Name : ""),
            new WellPlate(ID : "Default384", DLLName : "384 Default", Name : "384 well", Rows : 16, Cols : 24, Default_Assay_Volume : 5e4, Enable_Shake : false, Never_Shake : false, Custom_A1 : false, A1_Offset_X : 12.1, A1_Offset_Y : 9, Well_Spacing_X : 4.5, Well_Spacing_Y : 4.5, Well_Size_X : 4.5, Well_Size_Y : 4.5, Is_Round_Well : true, Plate_Width_X : 127.4, Plate_Height_Y : 85.4, Image_File_Name : ""),
            new WellPlate(ID: "Default1536", DLLName: "1536 Default", Name: "1536 well", Rows: 32, Cols: 48, Default_Assay_Volume: 1e4, Enable_Shake: false, Never_Shake: true, Custom_A1: true, A1_Offset_X: 11.005, A1_Offset_Y: 7.865, Well_Spacing_X: 2.25, Well_Spacing_Y: 2.25, Well_Size_X: 2.25, Well_Size_Y: 2.25, Is_Round_Well: true, Plate_Width_X: 127.4, Plate_Height_Y: 85.4, Image_File_Name: "")
        };

        #endregion --- MicroPlate Array (Static) ---
    }
}
