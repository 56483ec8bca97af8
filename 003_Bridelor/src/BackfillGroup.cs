using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Windows;
using log4net;

namespace Bridelor
{
    /// <summary>
    /// Each well can be backfilled specially - volumes of liquid that is added to bring liquid to a common volume
    /// or without evaporation, both means to isolate cells from edge effects.
    /// </summary>
    [Serializable]
    public class BackfillGroup
    {

        static ILog logger = LogManager.GetLogger("Debug");

        /// <summary>
        /// IDs are the keys of Protocol.BackfillGroups, so two groups in one protocol must never
        /// share one.
        /// </summary>
        public int ID { get; set; }                                     // ID number in collection, start at 0, default group

        public int ClassID { get; set; }                                // ID of FluidClass for backfilling
        public BackfillTypes Type { get; set; }                         // Style
        public double Param { get; set; }			                    // Global value for some backfill to "volume" styles

        /// <summary>
        /// ToMaxTotalVolume counts as both a max-volume and a total-volume backfill.
        /// </summary>
        public bool IsMaxVolBackfill { get { return Type == BackfillTypes.ToMaxVolume || Type == BackfillTypes.ToMaxTotalVolume; } }
        public bool IsTotalVolBackfill { get { return Type == BackfillTypes.ToTotalVolume || Type == BackfillTypes.ToMaxTotalVolume; } }
        // ----------------------------------------------------------------

        public static string ParamString(BackfillTypes Type, double Param)
        {
            // Percentage types show Param as a percent; every other type shows it as a well
            // volume.
            return Type == BackfillTypes.ToAssayVolumePct ? Utils.PercentString(Param, false)
                                                          : Utils.WellVol2VolString(Param);
        }

        public static string LabelString(BackfillTypes Type, double Param, int ClassID, bool Shorten = false)
        {
            // The message key is built from the enum name, so renaming a BackfillTypes value needs
            // a matching localized string.
            return UILocalization.GetStringWithParameters("S.SelectBackfill" + (Shorten ? "_short" : "") + "." + Type,
                                      ParamString(Type, Param), FluidClass.ClassAbbr(ClassID));
        }

        public string Label                             // Canned label for current settings
        {
            get
            {
                return LabelString(Type, Param, ClassID);
            }
        }

        // Not serialized - changing ID's would break undo/redo, available temporarily for implementing checkmarks and
        // current wells during builds

        const int MAX_BACKFILLID = 1000;            ///< the max Backfill ID

        /// <summary>
        /// return the lowest Backfill ID not yet used in the protocol
        /// </summary>
        static int NextBackfillID(Protocol parentProtocol)
        {
            // Returns the lowest free ID, so IDs freed by removal are reused; with 0..999 all
            // taken it returns MAX_BACKFILLID.
            for (int bfNum = 0; bfNum < MAX_BACKFILLID; bfNum++)
            {
                if (!parentProtocol.BackfillGroups.ContainsKey(bfNum)) return bfNum;
            }
            logger.Error("Internal error calcluating next backfill ID");
            return MAX_BACKFILLID;
        }
        /// <summary>
        /// Each entry packs plate, row and column into one int through Utils.MakePRC.
        /// </summary>
        public List<int> ParsedOrClippedWells = new List<int>();       ///< wells in this backfill - P-R-C #s
        [NonSerialized]
        public int WellCount;                       ///< total number of wells in list

        public BackfillGroup(Protocol ParentProtocol)
        {
            BackfillGroup_common(ParentProtocol, true);
        }
        public BackfillGroup(Protocol ParentProtocol, BackfillTypes Type, double Param, int ClassID, bool AddToBackfillGroups = true)
        {
            BackfillGroup_common(ParentProtocol, AddToBackfillGroups);

            this.Type = Type;
            this.Param = Param;
            this.ClassID = ClassID;
        }
        private void BackfillGroup_common(Protocol ParentProtocol, bool AddToBackfillGroups)
        {
            // Unknown is a placeholder; the typed constructor overwrites it straight after.
            Type = BackfillTypes.Unknown;                   // Force selection of a sef type
            ID = NextBackfillID(ParentProtocol);
            // Dictionary.Add throws on a duplicate key, so the ID must be unused in this protocol.
            if (AddToBackfillGroups) ParentProtocol.BackfillGroups.Add(ID, this);
        }

        // For undo/redo.  Careful, no id or check marks involved
        public void AddToBackfillGroups(Protocol ParentProtocol)
        {
            // Reuses the ID given at construction, so calling this twice for one protocol throws.
            ParentProtocol.BackfillGroups.Add(ID, this);
        }

        // XML parsing methods
        [NonSerialized]
        bool ParseError;
        [NonSerialized]
        int ParsedWellPlate, ParsedWellRow, ParsedWellCol;              ///< loading PRC of a well

        // Result parsing subroutines 
        // Parse a well PRC for backfilling wells
        public void ParsePRC(XPathNavigator nav)
        {
            // Blank values are skipped, leaving the field at -1 so ParseWells rejects the well.
            if (string.IsNullOrWhiteSpace(nav.Value)) return;
            try
            {
                switch (nav.Name.ToLowerInvariant())
                {
                    case "p": ParsedWellPlate = nav.ValueAsInt; break;
                    case "r": ParsedWellRow = nav.ValueAsInt; break;
                    case "c": ParsedWellCol = nav.ValueAsInt; break;
                }
            }
            catch (Exception ex)
            {
                ParseError = true;
                logger.Warn("Exception parsing PRC in Backfill Well:\n" + Utils.ExceptionString(ex, ""));
            }
        }

        private void ParseWells(XPathNavigator nav)
        {
            string tag = nav.Name.ToLowerInvariant();
            if (tag == "well")
            {
                // Reset to -1 for each well so a value from the previous well cannot fill in a
                // missing P, R or C.
                ParsedWellPlate = ParsedWellRow = ParsedWellCol = -1;
                XML.ParseAttributesAndChildren(nav, ParsePRC);
                if (ParsedWellPlate < 0 || ParsedWellRow < 0 || ParsedWellCol < 0)
                {
                    ParseError = true;
                    logger.Warn("Missing P, R or C in Backfill Well");
                    return;
                }
                ParsedOrClippedWells.Add(Utils.MakePRC(ParsedWellPlate, ParsedWellRow, ParsedWellCol));
            }
        }

        public void ParseAttributesAndElements(XPathNavigator nav)
        {
            try
            {
                switch (nav.Name.ToLowerInvariant())
                {
                    // Backfill before assay volume computation exists
                    case "classid": ClassID = nav.ValueAsInt; if (ClassID < 0) ClassID = 0; break;  // For backward compatibility -1/05/15   
                    case "type": Type = Utils.ParseEnum<BackfillTypes>(nav.Value, BackfillTypes.Unknown); break;
                    case "param": Param = nav.ValueAsDouble; break;
                    case "wells":
                        // Type must come before wells in the XML; otherwise the well list is
                        // rejected.
                        if (Type == BackfillTypes.Unknown)
                        {
                            ParseError = true;
                            logger.Warn("Backfill Type not specified");
                            return;
                        }
                        // Cleared first, so a second wells element replaces the list instead of
                        // adding to it.
                        ParsedOrClippedWells.Clear();
                        XML.ParseAttributesAndChildren(nav, ParseWells);
                        break;
                }
            }
            catch (Exception ex)
            {
                ParseError = true;
                logger.Warn("Exception parsing backfill:\n" + Utils.ExceptionString(ex, ""));
            }
        }

        /// <summary>
        /// Returns true when parsing failed, not when it succeeded.
        /// </summary>
        public bool ReadFromXML(XPathNavigator nav)
        {
            ParseError = false;
            XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
            return ParseError;
        }
    }
}
