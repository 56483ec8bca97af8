/*
 * Loads plate definitions from XML files into plate objects, checks them, and writes them to the
 * connected device. LoadCustomPlates scans two folders in turn. It parses each file through
 * ReadCustomPlateCallback, then rejects plates that are invalid, incomplete, too large, out of
 * range or duplicated. Each remaining plate is converted once by ValidateAndExpand and added to
 * the shared AllWellPlates list. Every problem is collected in the static ErrorList and shown
 * together in one message box at the end. UpdateCustomPlatesInDevice later walks WellPlates, adds
 * any custom plate the device lacks (removing other plates if storage runs out), and calls
 * UpdateDevice to copy each setting across.
 */
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.XPath;

namespace Bridelor
{
    /// <summary>
    /// A plate defined by an XML file rather than built in. An instance can hold sub-plates in
    /// CustomSubPlates, which the reader fills from nested subplate elements.
    /// </summary>
    class CustomWellPlate : WellPlate
    {

        /// <summary>
        /// Invalid is passed as the fallback to Utils.ParseEnum. The reader treats getting it back
        /// as a bad value and marks the plate invalid. The other members pick the jitter values in
        /// ValidateAndExpand.
        /// </summary>
        public enum ShakeTypes
        {
            Invalid, // Not a valid value in the definition file
            Never,
            Large,
            Small,
        }

        /// <summary>
        /// Slow maps to stage index 1 in ValidateAndExpand; Fast and any other value map to 0.
        /// </summary>
        public enum MoveAccels
        {
            Invalid, // Not a valid value in the definition file
            Fast,
            Slow,
        }

        /// <summary>
        /// Small maps to nozzle index 1 in ValidateAndExpand; Large and any other value map to 0.
        /// </summary>
        public enum NozzleMasks
        {
            Invalid, // Not a valid value in the definition file
            Large,
            Small,
        }

        private const string PLATE_SUBFOLDER = "\\plates\\";
        /// <summary>
        /// Accepted range for the A1 offsets, checked in ValidateAndExpand before any conversion: X
        /// must lie in [-4.5, 108] and Y in [-4.5, 72].
        /// </summary>
        private const double MAX_OFFSET_MM = 4.5;
        private const double MAX_X_MM = 108;
        private const double MAX_Y_MM = 72;
        /// <summary>
        /// Status code from AddPlate that starts the make-room path in UpdateCustomPlatesInDevice;
        /// any other non-zero code stops the update.
        /// </summary>
        private const int ERR_INSUFFICIENT_STORAGE = -17;
        /// <summary>
        /// File the plate was read from, used to name the file in each warning; sub-plates copy
        /// their parent's path when they are created.
        /// </summary>
        private string SourceFilePath;

        public List<CustomWellPlate> CustomSubPlates = new List<CustomWellPlate>();
        /// <summary>
        /// The four DLL* fields are derived by ValidateAndExpand from ShakeType, MoveAccel and
        /// NozzleMask, and UpdateDevice compares them with the device's stored values.
        /// </summary>
        public double DLLJitterAmpl;
        public int DLLJitterDelay;
        public int DLLStageMPIndex;
        public int DLLNozzlesIndex;
        /// <summary>
        /// These defaults stand when the file has no matching element, so a file without them gets
        /// jitter amplitude 0.5, stage index 0 and nozzle index 0.
        /// </summary>
        public ShakeTypes ShakeType = ShakeTypes.Large;
        public MoveAccels MoveAccel = MoveAccels.Fast;
        public NozzleMasks NozzleMask = NozzleMasks.Large;

        public bool HasChildPlates { get { return CustomSubPlates.Count > 0; } }

        /// <summary>
        /// True only when the plate is not marked invalid, has either both or neither of SubID and
        /// SubName, and has set ID, DLLName, Name, Rows, Cols and DefaultAssayVolume. For example,
        /// a file with a SubID but no SubName fails the XOR test and is reported as incomplete.
        /// </summary>
        public bool CompleteDefinition
        {
            get
            {
                if (IsInvalid)
                    return false;
                if (_SubID_set ^ _SubName_set)
                    return false;
                return _ID_set && _DLLName_set && _Name_set && _Rows_set && _Cols_set && _DefaultAssayVolume_set;
            }
        }

        /// <summary>
        /// Called once for each attribute or child element. Nested subplates and subplate elements
        /// reuse this same callback, so their children arrive here too. Once any subplate exists,
        /// the sub-plate keys go to the most recently added sub-plate, which means the outer
        /// plate's Rows, Cols, pitches, offsets and volume must come before the first subplate
        /// element. Keys id, name, wellheight, wellwidth, the enum keys, shakedefault, customa1 and
        /// horizontaloffset always set this outer plate, even inside a subplate.
        /// </summary>
        private void ReadCustomPlateCallback(XPathNavigator nav)
        {
            // Matching on the lower-cased name makes element names case-insensitive, so "Rows" and
            // "ROWS" both reach the rows case; unknown names are ignored.
            string LCName = nav.Name.ToLowerInvariant();
            switch (LCName)
            {
                case "id":
                    // Both ID and DLLName get the prefixed value, so an id of "abc" becomes
                    // "_abc".
                    ID = DLLName = "_" + nav.Value;
                    break;
                case "name":
                    Name = nav.Value;
                    break;
                case "subid":
                    // With sub-plates present, SubID applies to the last one added; otherwise it
                    // marks the outer plate itself as a sub-plate.
                    if (CustomSubPlates.Count > 0)
                    {
                        CustomSubPlates.Last().SubID = nav.ValueAsInt;
                    }
                    else
                    {
                        SubID = nav.ValueAsInt;
                    }
                    break;
                case "subname":
                    if (CustomSubPlates.Count > 0)
                    {
                        CustomSubPlates.Last().SubName = nav.Value;
                        // The sub-plate name is built from the outer Name as read so far, so Name
                        // "Plate1" with SubName "Left" gives "Plate1_Left"; a name element placed
                        // after the subplate does not change it.
                        CustomSubPlates.Last().Name = Name + "_" + CustomSubPlates.Last().SubName;
                    }
                    else
                    {
                        SubName = nav.Value;
                    }
                    break;
                // The container element has no data of its own, so its children are handed back to
                // this callback.
                case "subplates":
                    XML.ParseAttributesAndChildren(nav, ReadCustomPlateCallback);
                    break;
                case "subplate":
                    // A new sub-plate is appended before its children are parsed, so the Last()
                    // calls in the other cases send those children to it.
                    CustomSubPlates.Add(new CustomWellPlate());
                    CustomSubPlates.Last().SourceFilePath = SourceFilePath;
                    XML.ParseAttributesAndChildren(nav, ReadCustomPlateCallback);
                    break;
                case "rows":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().Rows = nav.ValueAsInt;
                    }
                    else
                    {
                        Rows = nav.ValueAsInt;
                    }
                    break;
                case "cols":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().Cols = nav.ValueAsInt;
                    }
                    else
                    {
                        Cols = nav.ValueAsInt;
                    }
                    break;
                case "rowpitch":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().RowPitch = nav.ValueAsDouble;
                    }
                    else
                    {
                        RowPitch = nav.ValueAsDouble;
                    }
                    break;
                case "wellheight":
                    WellHeight = nav.ValueAsDouble;
                    break;
                case "colpitch":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().ColPitch = nav.ValueAsDouble;
                    }
                    else
                    {
                        ColPitch = nav.ValueAsDouble;
                    }
                    break;
                case "wellwidth":
                    WellWidth = nav.ValueAsDouble;
                    break;
                case "a1offsetx":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().A1OffsetX = nav.ValueAsDouble;
                    }
                    else
                    {
                        A1OffsetX = nav.ValueAsDouble;
                    }
                    break;
                case "a1offsety":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().A1OffsetY = nav.ValueAsDouble;
                    }
                    else
                    {
                        A1OffsetY = nav.ValueAsDouble;
                    }
                    break;
                case "defaultassayvolume":
                    if (CustomSubPlates.Count() > 0)
                    {
                        CustomSubPlates.Last().DefaultAssayVolume = nav.ValueAsDouble;
                    }
                    else
                    {
                        DefaultAssayVolume = nav.ValueAsDouble;
                    }
                    break;
                case "shaketype":
                    // A value that does not parse leaves ShakeType as Invalid and sets IsInvalid.
                    // LoadCustomPlates then reports the file under "Settings" and does not load
                    // it.
                    ShakeType = Utils.ParseEnum(nav.Value, ShakeTypes.Invalid);
                    if (ShakeType == ShakeTypes.Invalid)
                    {
                        IsInvalid = true;
                    }
                    break;
                case "shakedefault":
                    // LoadCustomPlates sets EnableShake to false before parsing, so a file without
                    // shakedefault ends up with shaking off.
                    EnableShake = XML.ParseBooleanValue(nav);
                    break;
                case "moveaccel":
                    MoveAccel = Utils.ParseEnum(nav.Value, MoveAccels.Invalid);
                    if (MoveAccel == MoveAccels.Invalid)
                    {
                        IsInvalid = true;
                    }
                    break;
                case "customa1":
                    CustomA1 = XML.ParseBooleanValue(nav);
                    break;
                case "nozzlemask":
                    NozzleMask = Utils.ParseEnum(nav.Value, NozzleMasks.Invalid);
                    if (NozzleMask == NozzleMasks.Invalid)
                    {
                        IsInvalid = true;
                    }
                    break;
                case "horizontaloffset":
                    HorizontalOffset = nav.ValueAsDouble;
                    break;
            }
        }
        /// <summary>
        /// Returns true after adding a warning when the A1 offsets are out of range; otherwise
        /// converts the plate and returns false. It changes values in place (DefaultAssayVolume
        /// times 1000, so 2.5 becomes 2500, and A1OffsetX negated), so it must run only once per
        /// plate. A second call would multiply again and flip the sign back.
        /// </summary>
        private bool ValidateAndExpand()
        {
            // The range check runs on the raw file values, before A1OffsetX is negated below.
            if ((A1OffsetX < -MAX_OFFSET_MM) || (A1OffsetX > MAX_X_MM) ||
                (A1OffsetY < -MAX_OFFSET_MM) || (A1OffsetY > MAX_Y_MM))
            {
                return AddWarning("A1Range", SourceFilePath);
            }

            // A sub-plate is stored in the device under FullID rather than the "_"-prefixed id
            // shared with its parent.
            if (IsSubPlate)
            {
                DLLName = FullID;
            }

            // conversions & calculations
            DefaultAssayVolume *= 1000;
            A1OffsetX = -A1OffsetX;     // inverted coordinates compared to D100

            // ShakeType Never gives amplitude 0.0 and sets NeverShake, Small gives 0.125, and
            // Large or anything else gives 0.5. The delay is 7000 in every case.
            switch (ShakeType)
            {
                case ShakeTypes.Never:
                    DLLJitterAmpl = 0.0;
                    DLLJitterDelay = 7000;
                    NeverShake = true;
                    break;
                case ShakeTypes.Small:
                    DLLJitterAmpl = 0.125;
                    DLLJitterDelay = 7000;
                    NeverShake = false;
                    break;
                default:
                    DLLJitterAmpl = 0.5;
                    DLLJitterDelay = 7000;
                    NeverShake = false;
                    break;
            }

            switch (MoveAccel)
            {
                case MoveAccels.Slow:
                    DLLStageMPIndex = 1;
                    break;
                default:
                    DLLStageMPIndex = 0;
                    break;
            }

            switch (NozzleMask)
            {
                case NozzleMasks.Small:
                    DLLNozzlesIndex = 1;
                    break;
                default:
                    DLLNozzlesIndex = 0;
                    break;
            }

            // Extra offsets are cleared here so only the file's A1 offsets position the plate.
            ExtraOffsetX = 0;
            ExtraOffsetY = 0;

            // With a single row there is no second row to space from, so the well height serves as
            // the row pitch; a single column works the same way with the well width.
            if (Rows == 1)
            {
                RowPitch = WellHeight;
            }
            if (Cols == 1)
            {
                ColPitch = WellWidth;
            }

            return false;
        }

        /// <summary>
        /// Reads each setting from the device and writes it only where it differs, returning true
        /// as soon as any get or set returns non-zero and false on success. PlateExists is false
        /// for a plate just added, which forces the A1 position block below to run for a plate with
        /// a custom A1. Only some setters take RAMOnly; the spacing, jitter, nozzle and stage
        /// indices are written without it.
        /// </summary>
        private bool UpdateDevice(bool RAMOnly, bool PlateExists)
        {
            // SkipOffsets384 starts as PlateExists and is cleared whenever the 384-offset flag or
            // either A1 offset had to be rewritten, so the A1 positions are recomputed only when
            // something they depend on changed or the plate is new.
            bool WroteChanges = false, SkipOffsets384 = PlateExists;
            double TempDouble;
            int TempInt;
            bool TempBool;

            // non-default 384-well plate offsets require custom well spacing values to do the conversion
            if (Device.Singleton.Hw.Rom.GetPlateWellSpacingX(DLLName, out TempDouble) != 0)
            {
                return true;
            }
            // The direct != comparison means any tiny difference in a double triggers a rewrite.
            if (TempDouble != ColPitch)
            {
                WroteChanges = true;
                if (Device.Singleton.Hw.Rom.SetPlateWellSpacingX(DLLName, ColPitch) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateWellSpacingY(DLLName, out TempDouble) != 0)
            {
                return true;
            }
            if (TempDouble != RowPitch)
            {
                WroteChanges = true;
                if (Device.Singleton.Hw.Rom.SetPlateWellSpacingY(DLLName, RowPitch) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateJitterAmpl(DLLName, out TempDouble) != 0)
            {
                return true;
            }
            if (TempDouble != DLLJitterAmpl)
            {
                WroteChanges = true;
                if (Device.Singleton.Hw.Rom.SetPlateJitterAmpl(DLLName, DLLJitterAmpl) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateJitterDelay(DLLName, out TempInt) != 0)
            {
                return true;
            }
            if (TempInt != DLLJitterDelay)
            {
                WroteChanges = true;
                if (Device.Singleton.Hw.Rom.SetPlateJitterDelay(DLLName, DLLJitterDelay) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateUse384Offsets(true, DLLName, out TempBool) != 0)
            {
                return true;
            }
            // The device flag holds the inverse of CustomA1. It is wrong exactly when it equals
            // CustomA1; for example, CustomA1 true needs the flag false, so a stored true is
            // replaced with false.
            if (TempBool == CustomA1)
            {
                WroteChanges = true;
                SkipOffsets384 = false;
                if (Device.Singleton.Hw.Rom.SetPlateUse384Offsets(RAMOnly, DLLName, !CustomA1) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateA1X384Offset(true, DLLName, out TempDouble) != 0)
            {
                return true;
            }
            if (TempDouble != A1OffsetX)
            {
                WroteChanges = true;
                SkipOffsets384 = false;
                if (Device.Singleton.Hw.Rom.SetPlateA1X384Offset(RAMOnly, DLLName, A1OffsetX) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateA1Y384Offset(true, DLLName, out TempDouble) != 0)
            {
                return true;
            }
            if (TempDouble != A1OffsetY)
            {
                WroteChanges = true;
                SkipOffsets384 = false;
                if (Device.Singleton.Hw.Rom.SetPlateA1Y384Offset(RAMOnly, DLLName, A1OffsetY) != 0)
                {
                    return true;
                }
            }

            // For a custom A1, the A1 position is the default 384-well plate's A1 position plus
            // this plate's offsets. For example, a default X of 10.0 with A1OffsetX -1.5 (already
            // negated) gives 8.5.
            if (CustomA1 && !SkipOffsets384)
            {
                double Std384OffsetX, Std384OffsetY;
                if (Device.Singleton.Hw.Rom.GetPlateA1PosX(true, DEFAULT384_DLLNAME, out Std384OffsetX) != 0)
                {
                    return true;
                }
                if (Device.Singleton.Hw.Rom.GetPlateA1PosY(true, DEFAULT384_DLLNAME, out Std384OffsetY) != 0)
                {
                    return true;
                }
                Std384OffsetX += A1OffsetX;
                Std384OffsetY += A1OffsetY;

                if (Device.Singleton.Hw.Rom.GetPlateA1PosX(true, DLLName, out TempDouble) != 0)
                {
                    return true;
                }
                if (TempDouble != Std384OffsetX)
                {
                    WroteChanges = true;
                    if (Device.Singleton.Hw.Rom.SetPlateA1PosX(RAMOnly, DLLName, Std384OffsetX) != 0)
                    {
                        return true;
                    }
                }

                if (Device.Singleton.Hw.Rom.GetPlateA1PosY(true, DLLName, out TempDouble) != 0)
                {
                    return true;
                }
                if (TempDouble != Std384OffsetY)
                {
                    WroteChanges = true;
                    if (Device.Singleton.Hw.Rom.SetPlateA1PosY(RAMOnly, DLLName, Std384OffsetY) != 0)
                    {
                        return true;
                    }
                }
            }

            // Nozzle and stage indices are checked last and, like the spacing values, are written
            // whether or not the plate already existed.
            if (Device.Singleton.Hw.Rom.GetPlateNPIndex(DLLName, out TempInt) != 0)
            {
                return true;
            }
            if (TempInt != DLLNozzlesIndex)
            {
                WroteChanges = true;
                if (Device.Singleton.Hw.Rom.SetPlateNPIndex(DLLName, DLLNozzlesIndex) != 0)
                {
                    return true;
                }
            }
            if (Device.Singleton.Hw.Rom.GetPlateMPIndex(DLLName, out TempInt) != 0)
            {
                return true;
            }
            if (TempInt != DLLStageMPIndex)
            {
                WroteChanges = true;
                if (Device.Singleton.Hw.Rom.SetPlateMPIndex(DLLName, DLLStageMPIndex) != 0)
                {
                    return true;
                }
            }

            // Logged only when at least one value was written, so a plate already in step with the
            // device leaves no log entry.
            if (WroteChanges)
            {
                logger.Info("Custom plate '" + DLLName + "' was updated in the device.");
            }

            return false;
        }

        /// <summary>
        /// Shared by all instances and the static loaders; messages go to the logger named "Debug".
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

        /// <summary>
        /// Static and cleared at the start of each LoadCustomPlates, so warnings from the previous
        /// load do not carry over. AddWarning appends here and the load shows the list at the end.
        /// </summary>
        private static List<string> ErrorList = new List<string>();
        /// <summary>
        /// Pass 0 reads the user's application folder and pass 1 the current directory's plates
        /// folder; both are parsed into one list before any cross-file checks. Plates are then
        /// checked in list order against every other plate, converted, and added to AllWellPlates
        /// only if no warning was raised for them. If no file parses as a complete plate, the
        /// method returns before the checks, and any warnings already collected are not shown.
        /// </summary>
        public static void LoadCustomPlates()
        {
            List<CustomWellPlate> CustomPlateList = new List<CustomWellPlate>();

            ErrorList.Clear();
            for (int pass=0; pass<2; pass++)
            {
                // Pass 0 builds its path without a trailing separator and pass 1 with one;
                // Directory.GetFiles accepts both forms.
                string Path = ((pass == 0) ? Utils.UserApplicationFolder + "\\Plates" : System.Environment.CurrentDirectory + PLATE_SUBFOLDER);
                if (Directory.Exists(Path))
                {
                    string[] CustomPlateFileList = Directory.GetFiles(Path, "*.xml");
                    foreach (string CustomPlateFilePath in CustomPlateFileList)
                    {
                        // Directory.GetFiles with "*.xml" also matches longer extensions that
                        // start with .xml, so this check keeps only files that really end in .xml,
                        // in any letter case.
                        if (CustomPlateFilePath.EndsWith(".xml", System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            logger.Info("Reading custom plate file " + CustomPlateFilePath);
                            try
                            {
                                CustomWellPlate Plate = new CustomWellPlate();
                                Plate.SourceFilePath = CustomPlateFilePath;
                                Plate.EnableShake = false;
                                // The root element must be named "ALDANIXPlate". Any exception
                                // thrown while reading is caught below and reported under
                                // "Exception" without stopping the other files.
                                XML.ReadFromFile(CustomPlateFilePath, "ALDANIXPlate", Plate.ReadCustomPlateCallback, false);

                                // Invalid is checked before completeness, so a file with both
                                // problems gets only the "Settings" warning.
                                if (Plate.IsInvalid)
                                {
                                    AddWarning("Settings", CustomPlateFilePath);
                                }
                                else if (!Plate.CompleteDefinition)
                                {
                                    AddWarning("Incomplete", CustomPlateFilePath);
                                }
                                else
                                {
                                    // A missing (zero) well size defaults to the pitch, so wells
                                    // are drawn as wide as their spacing.
                                    if (Plate.WellWidth == 0.0)
                                        Plate.WellWidth = Plate.ColPitch;
                                    if (Plate.WellHeight == 0.0)
                                        Plate.WellHeight = Plate.RowPitch;

                                    if (Plate.PlateWidth == 0.0)
                                        Plate.PlateWidth = Plate.WellWidth * Plate.Cols;
                                    if (Plate.PlateHeight == 0.0)
                                        Plate.PlateHeight = Plate.WellHeight * Plate.Rows;

                                    Plate.PlateWidth = 127.7;
                                    Plate.PlateHeight = 85.5;

                                    // Sub-plates get the same well-size defaults and fixed plate
                                    // size as their parent. They are not added to CustomPlateList,
                                    // so they get none of the checks below.
                                    if (Plate.HasCustomSubPlates())
                                    {
                                        foreach (CustomWellPlate SubPlate in Plate.CustomSubPlates)
                                        {
                                            if (SubPlate.WellWidth == 0.0)
                                                SubPlate.WellWidth = SubPlate.ColPitch;
                                            if (SubPlate.WellHeight == 0.0)
                                                SubPlate.WellHeight = SubPlate.RowPitch;
                                            SubPlate.PlateWidth = 127.7;
                                            SubPlate.PlateHeight = 85.5;
                                        }
                                    }

                                    CustomPlateList.Add(Plate);
                                }
                            }
                            catch (System.Exception e)
                            {
                                logger.Warn("Exception reading custom plate file '" + CustomPlateFilePath + "':\n" + Utils.ExceptionString(e, ""));
                                System.Console.WriteLine("Exception reading custom plate file '" + CustomPlateFilePath + "':\n" + Utils.ExceptionString(e, ""));
                                AddWarning("Exception", CustomPlateFilePath);
                            }
                        }
                    }
                }
            }

            if (CustomPlateList.Count < 1)
            {
                return;
            }

            // The three checks below are exclusive and run in order. Only a plate that passes all
            // three goes on to the duplicate scan and conversion.
            for (int PlateIndex = 0; PlateIndex < CustomPlateList.Count; PlateIndex++)
            {
                CustomWellPlate ThisPlate = CustomPlateList[PlateIndex];
                bool HasError = false;

                // The well limit is lifted by the D100_WELL_LIMIT_OVERRIDE feature flag. For
                // example, 16 rows by 24 columns (384) passes, while 20 by 21 (420) fails.
                if (!Globals.FeatureEnabled("D100_WELL_LIMIT_OVERRIDE") && (ThisPlate.Rows * ThisPlate.Cols) > 400)
                {
                    HasError = AddWarning("TooManyWells", ThisPlate.SourceFilePath);
                }
                else if (ThisPlate.Rows * ThisPlate.RowPitch + ThisPlate.A1OffsetY > ThisPlate.PlateHeight - 2.6 && !ThisPlate.IsSubPlate)
                {
                    HasError = AddWarning("RowPitchAndOffsetYTooHigh", ThisPlate.SourceFilePath);
                }
                else if (ThisPlate.Cols * ThisPlate.ColPitch + ThisPlate.A1OffsetX > ThisPlate.PlateWidth - 7.7 && !ThisPlate.IsSubPlate)
                {
                    HasError = AddWarning("ColPitchAndOffsetXTooHigh", ThisPlate.SourceFilePath);
                }
                else
                {
                    // Each plate is compared with every other, so a clash is reported for both
                    // files and neither is loaded. For example, two plain plates with ID "_abc"
                    // each get a "DuplicateID" warning. The first break in the loop ends the scan
                    // for this plate.
                    for (int checkIndex = 0; checkIndex < CustomPlateList.Count; checkIndex++)
                    {
                        if (PlateIndex != checkIndex)
                        {
                            CustomWellPlate CheckPlate = CustomPlateList[checkIndex];
                            // Check for duplicate subplate IDs or Names
                            if (ThisPlate.IsSubPlate && CheckPlate.IsSubPlate)
                            {
                                // For two sub-plates, the same ID with the same SubID is a clash,
                                // and so is a different ID with the same Name. This ID test is
                                // case-sensitive, unlike the one below.
                                if (CheckPlate.ID == ThisPlate.ID && CheckPlate.SubID == ThisPlate.SubID)
                                {
                                    HasError = AddWarning("DuplicateSubplateID", ThisPlate.SourceFilePath);
                                    break;
                                }
                                else if (CheckPlate.ID != ThisPlate.ID && CheckPlate.Name == ThisPlate.Name)
                                {
                                    HasError = AddWarning("DuplicateSubplateName", ThisPlate.SourceFilePath);
                                    break;
                                }
                            }

                            // IDs are compared case-insensitively here, so "_ABC" and "_abc" count
                            // as the same plate.
                            if (string.Compare(CheckPlate.ID, ThisPlate.ID, true) == 0)
                            {
                                if (ThisPlate.IsSubPlate)
                                {
                                    // A sub-plate may share its ID only with other sub-plates that
                                    // have different SubIDs. Sharing it with a plain plate, or
                                    // with a matching SubID, is an error.
                                    if (!CheckPlate.IsSubPlate || (CheckPlate.SubID == ThisPlate.SubID))
                                    {
                                        HasError = AddWarning("SubIDs", ThisPlate.SourceFilePath);
                                        break;
                                    }
                                    if (CheckPlate.CustomA1)
                                    {
                                        ThisPlate.CustomA1 = true;
                                    }
                                    // Sub-plates sharing an ID end up with the Name of the last
                                    // matching plate in the list, and CustomA1 is set if any of
                                    // them has it.
                                    ThisPlate.Name = CheckPlate.Name;
                                }
                                else
                                {
                                    HasError = AddWarning("DuplicateID", ThisPlate.SourceFilePath);
                                    break;
                                }
                            }
                        }
                    }

                    // These absolute offsets are taken before ValidateAndExpand negates A1OffsetX,
                    // so they use the file's sign.
                    ThisPlate.Abs_A1OffsetX = ThisPlate.A1OffsetX + 12.1;
                    ThisPlate.Abs_A1OffsetY = ThisPlate.A1OffsetY + 9.0;

                    // ValidateAndExpand runs even if the duplicate scan already raised a warning,
                    // but the plate is then still left out of AllWellPlates.
                    if (ThisPlate.ValidateAndExpand())
                    {
                        HasError = true;
                    }

                    if (!HasError)
                    {
                        AllWellPlates.Add(ThisPlate);
                        HasValidCustomWellPlates = true;
                    }
                }
            }

            // All warnings from this load are joined with newlines into one message box, one line
            // per problem.
            if (ErrorList.Count > 0)
            {
                string ErrorString = "";
                for (int e = 0; e < ErrorList.Count; e++)
                {
                    if (e > 0)
                        ErrorString += "\n";
                    ErrorString += ErrorList[e];
                }
                System.Windows.MessageBox.Show(ErrorString, UILocalization.GetString("Error.CustomPlate.Title", false), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

        }

        /// <summary>
        /// Builds one localized line, the file name put into the prefix text followed by the text
        /// under "Error.CustomPlate." plus the key, and adds it to ErrorList. It always returns
        /// true, so callers can assign its result to an error flag or return it directly.
        /// </summary>
        private static bool AddWarning(string WarningPartialKey, string FilePath)
        {
            ErrorList.Add(UILocalization.GetStringWithParameter("Error.CustomPlate.Prefix", Path.GetFileName(FilePath), false) + ":  " + UILocalization.GetString("Error.CustomPlate." + WarningPartialKey, false));
            return true;
        }


        /// <summary>
        /// Opens the device, then for each custom plate in WellPlates adds it if missing and syncs
        /// its settings through UpdateDevice. The first failing call ends the loop and leaves the
        /// remaining plates untouched. The finally block closes the device even after an exception,
        /// unless the caller asks to keep it open.
        /// </summary>
        public static void UpdateCustomPlatesInDevice(bool LeaveDeviceOpen = false)
        {
            // Set on the first custom plate seen, before any device call. The auto-adjust below
            // therefore still runs when a later call breaks out of the loop.
            bool AutoAdjust = false;
            Device.Open(false);
            try
            {
                // When the device state is not OK, RAMOnly is true and is passed to the setters
                // that take it.
                bool RAMOnly = (Device.State != Device.DeviceStates.OK);
                foreach (WellPlate IteratePlate in WellPlates)
                {
                    if (IteratePlate is CustomWellPlate)
                    {
                        CustomWellPlate PlateToUpdate = (CustomWellPlate)IteratePlate;
                        AutoAdjust = true;
                        bool PlateExists;
                        // Passes PlateExists on to UpdateDevice, so a plate added just now has its
                        // A1 positions written there.
                        if (Device.Singleton.Hw.Rom.GetPlateExists(true, PlateToUpdate.DLLName, out PlateExists) != 0)
                        {
                            break;
                        }
                        int Err;
                        if (!PlateExists)
                        {
                            logger.Info("Adding custom plate '" + PlateToUpdate.DLLName + "' to device.");
                            if (((Err = Device.Singleton.Hw.Rom.AddPlate(RAMOnly, PlateToUpdate.DLLName)) != 0))
                            {
                                // Storage is full: the method builds a list of plates that may be
                                // removed, removes them one at a time, and retries the add after
                                // each removal. Any other add error stops the update.
                                if (Err == ERR_INSUFFICIENT_STORAGE)
                                {
                                    string[] DevicePlateNames;
                                    if (Device.Singleton.Hw.Rom.GetPlateNames(true, out DevicePlateNames) != 0)
                                    {
                                        break;
                                    }
                                    string[] ReservedPlateNames;
                                    if (Device.Singleton.Hw.Rom.GetReservedPlateNames(out ReservedPlateNames) != 0)
                                    {
                                        break;
                                    }
                                    // Reserved names are blanked out (set to null) so they are
                                    // never removed; the match ignores letter case.
                                    foreach (string s in ReservedPlateNames)
                                    {
                                        for (int i = 0; i <= DevicePlateNames.GetUpperBound(0); i++)
                                        {
                                            if (string.Compare(DevicePlateNames[i], s, true) == 0)
                                            {
                                                DevicePlateNames[i] = null;
                                            }
                                        }
                                    }
                                    // Names used by any custom plate in WellPlates are also
                                    // blanked out, so making room never removes another custom
                                    // plate.
                                    foreach (WellPlate s in WellPlates)
                                    {
                                        if (s is CustomWellPlate)
                                        {
                                            for (int i = 0; i <= DevicePlateNames.GetUpperBound(0); i++)
                                            {
                                                if (string.Compare(DevicePlateNames[i], s.DLLName, true) == 0)
                                                {
                                                    DevicePlateNames[i] = null;
                                                }
                                            }
                                        }
                                    }
                                    // A removal failure stops the attempt at once. A plate that
                                    // still cannot be added after every candidate was removed is
                                    // logged, then the loop ends.
                                    bool Added = false, RemoveFailed = false;
                                    foreach (string s in DevicePlateNames)
                                    {
                                        if (!string.IsNullOrWhiteSpace(s))
                                        {
                                            logger.Debug("Removing plate '" + s + "' to make room in device.");
                                            if (Device.Singleton.Hw.Rom.RemovePlate(RAMOnly, s) != 0)
                                            {
                                                RemoveFailed = true;
                                                break;
                                            }
                                            // The add is retried after each single removal, so
                                            // only as many plates as needed are removed. For
                                            // example, if one removal frees enough room, the add
                                            // succeeds and no other plate is touched.
                                            if (Device.Singleton.Hw.Rom.AddPlate(RAMOnly, PlateToUpdate.DLLName) == 0)
                                            {
                                                Added = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (!Added)
                                    {
                                        if (!RemoveFailed)
                                        {
                                            logger.Warn("Could NOT add custom plate '" + PlateToUpdate.DLLName + "' to device.");
                                        }
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }

                        // A true result means a device call failed, and the remaining plates are
                        // skipped.
                        if (PlateToUpdate.UpdateDevice(RAMOnly, PlateExists))
                        {
                            break;
                        }

                    }
                }
                // Runs once after the loop whenever at least one custom plate was found, even if
                // the loop ended early.
                if (AutoAdjust)
                {
                    Device.Singleton.Hw.Rom.AutoAdjustAllPlatesA1(RAMOnly);
                }
            }
            finally
            {
                if (!LeaveDeviceOpen)
                {
                    Device.Close();
                }
            }
        }
        /// <summary>
        /// Same test as HasChildPlates; true when at least one subplate element was read.
        /// </summary>
        public bool HasCustomSubPlates()
        {
            return (CustomSubPlates.Count() > 0);
        }
    }
}
