using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace Bridelor
{
    // Define cell types that we and the outside world recognize as logically different (but we may not dispense differently)
    // Cell Types us 1 thru 4
    // For record keeping and manual dispensing:
    //   Type 0 = Manual
    //   Type -1 = legacy for liquid handler where distinction between types is not important
    // And: Cell Dispensing has records in the database with types 11 thru 14 (CellTypeID + 10)

    [System.Diagnostics.DebuggerDisplay("{ID}  {Name}")]
    public class CellType
    {   // Many outside-represented values use Capital-Case string keys for localization.  Those key-strings are also used in code, so they need to be in the source code.  Here are a few:

        public static ObservableCollection<CellType> TypeList = new ObservableCollection<CellType>   // Must be in increasing ID number, statically ordered list of CellTypes
        {
            new CellType(1,"S","S.CellTypes.Type1.Name","S.CellTypes.Type1.Desc"),
            new CellType(2,"M","S.CellTypes.Type2.Name","S.CellTypes.Type2.Desc"),
            new CellType(3,"L","S.CellTypes.Type3.Name","S.CellTypes.Type3.Desc"),
            new CellType(4,"XL","S.CellTypes.Type4.Name","S.CellTypes.Type4.Desc")
            // ID 5 and above are not recognized
        };
        // Type IDs are stored in the database and stored in the cartridge metadata rows.
        //   TypeID 0 means the cell was dispensed manually and can not be considered to be a specific type.

        // Map between type ID and type name
        public static Dictionary<int, CellType> Types = new Dictionary<int, CellType>();
        private static bool TypesAreLoaded = false;

        // Public properties
        public int ID { get; private set; }
        public string Abbr { get; private set; }  // Name to display in small analysis graphs and picks in lists
        public string NameKey { get; private set; }
        /// <summary>
        /// The name is looked up on every read, so it follows the feature flag and the current
        /// localization at the time of access.
        /// </summary>
        public string Name { get { return Globals.FeatureEnabled("CELL_DISPENSE") ? UILocalization.GetString(NameKey, false) : DefaultName(ID); } }
        public static string DefaultName(int ID) => UILocalization.GetString("S.Type", false) + " " + ID.ToString();   // For use from other places
        public string DescriptionKey { get; private set; }
        public string Description { get { return Globals.FeatureEnabled("CELL_DISPENSE") ? UILocalization.GetString(DescriptionKey, true) : ""; } }

        // Constructor
        public CellType(int ID, string Abbr, string NameKey, string DescriptionKey)
        {
            this.ID = ID;
            this.Abbr = Abbr;
            this.NameKey = NameKey;
            this.DescriptionKey = DescriptionKey;
        }

        // Common support functions
        public static string TypeAbbr(int TypeID, bool IncludeParen = false, bool AddSpace = false)
        {
            var ct = GetType(TypeID);
            var S = ct == null ? "" : ct.Abbr;
            if (IncludeParen) S = "[" + S + "]";
            // No trailing space is added when the result is empty. Bracketed output is never
            // empty, so it always gets the space.
            if (AddSpace && S.Length > 0) S += " ";
            return S;
        }
        public static string TypeName(int TypeID)
        {
            var ValidatedTypeConstant = GetValidType(TypeID);
            return ValidatedTypeConstant.Name;
        }
        public static string TypeDescription(int TypeID, bool IncludeName = false)
        {
            var ts = GetValidType(TypeID);
            var S = ts.Description;
            // Description is "" rather than null when cell dispensing is off. In that case the
            // name is followed by a bare newline.
            if (IncludeName) S = ts.Name + (S == null ? "" : "\n" + S);
            return S;
        }
        // Get a cell type from an ID or name
        public static CellType GetType(int TypeID)
        {
            // This returns null for unknown IDs, unlike GetValidType, which substitutes type 1.
            if (Types.ContainsKey(TypeID)) return Types[TypeID];
            return null;
        }
        public static bool TypeIsValid(int TypeID)
        {
            return Types.ContainsKey(TypeID);
        }
        public static bool Validate(ref int TypeID)
        {   // Validate the TypeID of a cell.  Force incorrect values into known type constants.  Return true if the type ID was unvalid
            // This returns false when the ID is already known. On true, the caller's variable has
            // been overwritten with 1.
            if (Types.ContainsKey(TypeID)) return false;
            TypeID = 1;
            return true;
        }
        public static int GetValidTypeID(int TypeID)
        {
            if (Types.ContainsKey(TypeID)) return TypeID;
            return 1;
        }
        public static CellType GetValidType(int TypeID)
        {
            if (Types.ContainsKey(TypeID)) return Types[TypeID];
            // Unknown IDs, including 0 and -1, fall back to type 1. This throws
            // KeyNotFoundException if LoadTypes has not run yet, because Types is still empty.
            return Types[1];
        }
        public static CellType GetType(string TypeAbbr)
        {
            // This is a case-insensitive match on the abbreviation and returns null when nothing
            // matches.
            return TypeList.FirstOrDefault(CellType => string.Equals(CellType.Abbr, TypeAbbr, StringComparison.InvariantCultureIgnoreCase));
        }
        public static int DisplayOrderFromTypeID(int TypeID)
        {   // For sorting column displays, return the index in the ordered TypeList that CellTpe.TypeID matched.  If missing, return a large number to push unknown types to the bottom
            // This is a linear scan by ID, so it does not depend on Types having been loaded.
            for (int i = 0; i < TypeList.Count; i++) if (TypeList[i].ID == TypeID) return i;
            // Unknown IDs sort after every known type.
            return int.MaxValue;
        }
        public static List<CellType> GetAllTypes()
        {
            // This returns a copy, so callers can reorder or trim the list without affecting
            // TypeList.
            return new List<CellType>(TypeList);
        }

        // Initialization function, must call once
        public static void LoadTypes()
        {
            // Every entry is added with Dictionary.Add, so a second call throws on the duplicate
            // IDs. A repeated ID within TypeList would throw the same way.
            TypesAreLoaded = true;
            foreach (var ct in TypeList)
            {
                Types.Add(ct.ID, ct);
                // With cell dispensing off, each abbreviation is permanently blanked. TypeAbbr
                // then yields "" (or "[]" when brackets are asked for), and GetType(string) only
                // matches an empty string.
                if (!Globals.FeatureEnabled("CELL_DISPENSE"))
                {
                    ct.Abbr = "";
                }
            }
        }

    }   // Class CellType


    // Define the colors that Bridelor recognizes and can display, in priority order.  Add to this list by adding more items to the string collection initializer

    public class BridelorColor
    {
        static int NextColorNumber = 0;

        public string ColorName => (ColorNumber + 1).ToString();
        public int ColorNumber { get; set; }       // 0 .. n

        // Public color and brush for rendering
        public Color Color { get; set; }
        /// <summary>
        /// Halfway fade, using the same interpolation as FadedBridelorColor(0.5, 1).
        /// </summary>
        public Color LightColor => FadedBridelorColor(0.5, 1);
        /// <summary>
        /// Each channel is scaled to 80% and truncated. Example: 255 becomes 204.
        /// </summary>
        public Color DarkColor => Color.FromRgb((byte)(Color.R * 0.8), (byte)(Color.G * 0.8), (byte)(Color.B * 0.8));
        public Brush Brush { get; set; }

        public bool LightTextAndIcons { get; set; }    // Use light colors because this is a dark background (else dark colors because it's a light background)
        public bool DarkTextAndIcons => !LightTextAndIcons;

        public static Color DarkTextColor = Colors.Black;  // Colors to set in DosingScreen.Opaque() for text with reverse contrast against backgrounds
        public static Color LightTextColor = Colors.White;
        public Color TextColor => LightTextAndIcons ? LightTextColor : DarkTextColor;
        public static Color DarkIconColor = Color.FromRgb(120, 120, 120);  // Colors to set in DosingScreen.Opaque() for highlightable icon lines only
        public static Color LightIconColor = Color.FromRgb(211, 211, 211);
        public Color IconColor => LightTextAndIcons ? LightIconColor : DarkIconColor;

        public static Brush DarkTextBrush = Brushes.Black;  // Brushes to set in DosingScreen.Opaque() for text with reverse contrast against backgrounds
        public static Brush LightTextBrush = Brushes.White;
        public Brush TextBrush => LightTextAndIcons ? LightTextBrush : DarkTextBrush;
        public static Brush DarkIconBrush = new SolidColorBrush(DarkIconColor);
        public static Brush LightIconBrush = new SolidColorBrush(LightIconColor);
        public Brush IconBrush => LightTextAndIcons ? LightIconBrush : DarkIconBrush;

        // List of a number of vibrant, quality colors that are not blue-color-blind friendly.  In color name, select an element on the list reward.
        public static ObservableCollection<BridelorColor> BridelorColors = new ObservableCollection<BridelorColor>{
            new BridelorColor(Colors.Crimson, true, "Crimson"),                                                              //0
            new BridelorColor(Colors.LimeGreen, false, "Lime Green"),                                                        //1
            new BridelorColor(Colors.RoyalBlue, true, "Royal Blue"),  // Not blue-color-blind-compatable
            new BridelorColor(Colors.Gold, false, "Gold"),
            
            new BridelorColor(Colors.Violet, false, "Violet"),
            new BridelorColor(Colors.DarkTurquoise, false, "Dark Turquoise"),  // Not blue-color-blind-compatable
            new BridelorColor(Colors.DarkOrchid, true, "Dark Orchid"),  // Purple.  Not blue-color-blind-compatable
            new BridelorColor(Colors.SpringGreen, false, "Spring Green"),
            
            new BridelorColor(Colors.SteelBlue, true, "Steel Blue"),   // Not blue-color-blind-compatable
            new BridelorColor(Colors.Fuchsia, true, "Fuchsia"),  // Dark Magenta purple-ish 
            new BridelorColor(Colors.Orange, false, "Orange"),
            new BridelorColor(Colors.Olive, true, "Olive"),
            
            new BridelorColor(Colors.Firebrick, true, "Firebrick"),   // Brownish red
            new BridelorColor(Colors.DarkGoldenrod, true, "Dark Goldenrod"),
            new BridelorColor(Colors.OrangeRed, false, "Orange Red"),  // Reddish orange
            new BridelorColor(Colors.Khaki, false, "Khaki"),
            
            new BridelorColor(Colors.LightSeaGreen, false, "Light Sea Green"),  // Not blue-color-blind-compatable
            new BridelorColor(Colors.Coral, false, "Coral"),  // Burnt Orange
            new BridelorColor(Colors.LightSkyBlue, false, "Light Sky Blue"),  // Not blue-color-blind-compatable
            new BridelorColor(Colors.LightGreen, false, "Light Green"),
             
            new BridelorColor(Colors.LightPink, false, "Light Pink"),  // Some blue in the color
            new BridelorColor(Colors.BlueViolet, true, "Blue Violet"), // Not blue-color-blind-compatable
            new BridelorColor(Colors.MediumBlue, true, "Medium Blue"), // Definitely very blue!  Not blue-color-blind-compatable
            new BridelorColor(Colors.LawnGreen, false, "Lawn Green"),
            
            new BridelorColor(Colors.OliveDrab, true, "Olive Drab"),
            new BridelorColor(Colors.BurlyWood, false, "Burly Wood"),  // Tan-brownsih color
            new BridelorColor(Colors.Sienna, true, "Sienna"),  // This red part of the orange/brown range
            new BridelorColor(Colors.Tomato, false, "Tomato"),  // This is the red/orange part of the orange/brown range
            
            new BridelorColor(Colors.Aqua, false, "Aqua"),
            new BridelorColor(Colors.PowderBlue, false, "Powder Blue")
        };

        // Public properties
        public string LongName { get; set; }

        // Constructor
        public BridelorColor(Color Color, bool LightTextAndIcons, string LongName = "")
        {
            // Numbers come from a static counter in construction order, so each palette entry's
            // number matches its index only because the palette is the only set of instances built
            // before it is used. Any other BridelorColor created first would shift the numbering.
            ColorNumber = NextColorNumber++;
            this.Color = Color;
            this.Brush = new SolidColorBrush(Color);
            this.LightTextAndIcons = LightTextAndIcons;
            this.LongName = LongName;
        }

        // Create a faded version of this color
        public Color FadedBridelorColor(double Value, double MaxValue)
        {
            // A zero or negative value or maximum returns plain white rather than a scaled colour.
            // This also keeps MaxValue from being a zero divisor below.
            if (Value <= 0 || MaxValue <= 0) return Colors.White;  // Safety/autoselect value
            // Value is capped at MaxValue so that Percent cannot go negative.
            Utils.EnforceMaximumRef(ref Value, MaxValue);

            // Percent runs from 0 when Value equals MaxValue (full colour) up toward 1 as Value
            // shrinks toward zero (palest). Example: Value 0.5 with MaxValue 1 gives 0.5, so each
            // channel lands halfway to its ceiling.
            double Percent = (MaxValue - Value) / (MaxValue - 0);   // Zero based

            var R = FactorRGB(Color.R, Percent);
            var G = FactorRGB(Color.G, Percent);
            var B = FactorRGB(Color.B, Percent);
            return Color.FromRgb(R, G, B);
        }   // Fade color

        private byte FactorRGB(byte darkest, double factor)  // Factor is 0 .. 1
        {   // Determine the brightest version of that color (generally < full brightness for most colors); then factor between there and the darkest value
            // The ceiling is 80% of the way from the channel to 255, so a fade never reaches pure
            // white. Example: a channel of 55 gives 255 - 0.2*200 = 215.
            byte brightest = (byte)(Math.Round(255.0 - 0.2 * (255 - darkest)));   // Keep it from fading all the way to white (0.2 fade)
            // A factor of 0 returns the channel unchanged and a factor of 1 returns the ceiling.
            // The result stays within 0..255 only while the factor stays within 0..1.
            return (byte)(Math.Round(factor * (brightest - darkest) + darkest));   // Interpolate between the brightest and least bright, taking the percentage
        }

        // Get a predefined Color object by index, with generated modulo indexing so the colors repeat/wrap in the color list.  Use this instead of referencing the base Colors.xxx 
        public static BridelorColor Get(int Idx)
        {
            if (Idx < 0) Idx = 0;
            // The index wraps around the palette. Example: with 30 colours, index 31 returns entry
            // 1. Negative indexes are clamped to 0 first because % keeps the sign of a negative
            // operand.
            Idx = Idx % BridelorColors.Count();
            return BridelorColors[Idx];
        }   // GetColor call

        // Factoring between a source RGB byte toward 0xFF (white)
        public static Color RGBFactor(Color source, double factor) => Color.FromRgb(RGBFactor(source.R, factor), RGBFactor(source.G, factor), RGBFactor(source.B, factor));
        public static byte RGBFactor(byte source, double factor)   // Factor between 0 (no change) and 1 (maximum factoring to white)
        {
            // This is the distance from full brightness. Scaling it by one minus the factor moves the
            // channel toward 255. Example: source 55 with factor 0.5 gives 255 - 100 = 155.
            int rgbDrop = (0xFF - source);    // Where we are now
            // The cast truncates the result rather than rounding it. A factor outside 0..1 pushes
            // the result out of byte range.
            return (byte)(0xFF - rgbDrop * (1 - factor));
        }

    }   // BridelorColor Class
}   // Namespace
