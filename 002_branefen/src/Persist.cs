/*
 * Saves and restores user settings as an XML file under the roaming application data folder. On
 * reading, each element goes to a callback that assigns the matching Globals field or window
 * state. On writing, a callback emits one element per setting, named so that its lowercase form
 * matches a read case. Reading is best effort: any exception is swallowed, and settings assigned
 * before the failure keep their new values.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace branefen
{
    public static class Persist
    {
        const string FileName = "datamerge.config";

        public static string AppDataFolder
        {
            get
            {
                // Uses forward slashes as the separator, and the same path is used for both
                // reading and writing.
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Garlario/DataMerge";
            }
        }
        /// <summary>
        /// A missing file leaves every setting unchanged.
        /// </summary>
        public static void ReadPersistentValues()
        {
            string FullPath = "";

            try
            {
                FullPath = AppDataFolder + "/" + FileName;
                if (File.Exists(FullPath))
                {
                    XML.ReadFromFile(FullPath, "Persist", "", ReadPersistentCallback, false);
                    // This check runs only if the read completes. A custom-character delimiter
                    // with a blank custom character falls back to Regional, so the delimiter is
                    // never left empty.
                    if (Globals.DelimiterType == DelimOpts.CustomChar && string.IsNullOrWhiteSpace(Globals.CustomDelimiter))
                    {
                        Globals.DelimiterType = DelimOpts.Regional;
                    }
                }
            }
            catch
            {
                //Ignore
            }
        }

        /// <summary>
        /// Called once for each element. Element names are compared in lowercase, so their case in
        /// the file does not matter, and unknown names are ignored.
        /// </summary>
        private static void ReadPersistentCallback(XPathNavigator nav)
        {
            switch (nav.Name.ToLowerInvariant())
            {
                case "window":
                    MainWindow.ReadFromXML(nav);
                    break;
                case "datafolder":
                    // Folder paths are trimmed of surrounding whitespace; CustomDelimiter is not
                    // trimmed, so a space or tab can be kept as the delimiter.
                    Globals.DataFolder = nav.Value.Trim();
                    break;
                case "aldanixfolder":
                    Globals.ALDANIXFolder = nav.Value.Trim();
                    break;
                case "outputfolder":
                    Globals.OutputFolder = nav.Value.Trim();
                    break;
                case "layout":
                    Globals.LayoutType = Globals.ParseLayoutOpt(nav.Value);
                    break;
                case "delimiter":
                    Globals.DelimiterType = Globals.ParseDelimOpt(nav.Value);
                    break;
                case "customdelimiter":
                    Globals.CustomDelimiter = nav.Value;
                    break;
                case "numberformat":
                    Globals.NumberFormatType = Globals.ParseFormatOpt(nav.Value);
                    break;
                case "customculture":
                    Globals.CustomCulture = Globals.ParseCultureOpt(nav.Value);
                    break;
                case "platerows":
                    // ValueAsInt throws if the text is not an integer. That ends the read in the
                    // catch of ReadPersistentValues, and later elements are then not applied.
                    Globals.PlateRows = nav.ValueAsInt;
                    break;
                case "platecols":
                    Globals.PlateCols = nav.ValueAsInt;
                    break;
                case "headerrows":
                    Globals.HeaderRows = nav.ValueAsInt;
                    break;
                case "headercols":
                    Globals.HeaderCols = nav.ValueAsInt;
                    break;
                case "gaprows":
                    Globals.GapRows = nav.ValueAsInt;
                    break;
                case "outformat":
                    Globals.OutFormat = Globals.ParseOutFormatOpt(nav.Value);
                    break;
                case "outbyrowsorcols":
                    Globals.OutByRowsOrCols = Globals.ParseOutByRowsOrColsOpt(nav.Value);
                    break;
                case "derandomize":
                    Globals.DeRandomize = XML.ParseBooleanValue(nav);
                    break;
                case "condense":
                    Globals.Condense = XML.ParseBooleanValue(nav);
                    break;
                case "concentrationout":
                    Globals.ConcentrationOut = XML.ParseBooleanValue(nav);
                    break;
                case "volumeout":
                    Globals.VolumeOut = XML.ParseBooleanValue(nav);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Creates the folder first, and CreateDirectory also creates any missing parent folders.
        /// Exceptions here are not caught, unlike when reading.
        /// </summary>
        public static void WritePersistentValues()
        {
            string FullPath = AppDataFolder;
            if (!Directory.Exists(FullPath))
            {
                Directory.CreateDirectory(FullPath);
            }
            FullPath += "/" + FileName;
            XML.WriteToFile(FullPath, "Persist", WritePersistentCallback);
        }

        private static void WritePersistentCallback(XmlWriter writer)
        {
            // Window state is written first, and read back through the "window" case.
            MainWindow.WriteToXML(writer);

            writer.WriteElementString("DataFolder", Globals.DataFolder);
            writer.WriteElementString("ALDANIXFolder", Globals.ALDANIXFolder);
            writer.WriteElementString("OutputFolder", Globals.OutputFolder);
            // Enum settings are written by their names, such as "Grid" or "ByRows". Boolean
            // settings are written as "True" or "False".
            writer.WriteElementString("Layout", Globals.LayoutType.ToString());
            writer.WriteElementString("Delimiter", Globals.DelimiterType.ToString());
            writer.WriteElementString("CustomDelimiter", Globals.CustomDelimiter.ToString());
            writer.WriteElementString("NumberFormat", Globals.NumberFormatType.ToString());
            // The culture is stored by its Name and read back through ParseCultureOpt.
            writer.WriteElementString("CustomCulture", Globals.CustomCulture.Name);
            writer.WriteElementString("PlateRows", Globals.PlateRows.ToString());
            writer.WriteElementString("PlateCols", Globals.PlateCols.ToString());
            writer.WriteElementString("HeaderRows", Globals.HeaderRows.ToString());
            writer.WriteElementString("HeaderCols", Globals.HeaderCols.ToString());
            writer.WriteElementString("GapRows", Globals.GapRows.ToString());
            writer.WriteElementString("OutFormat", Globals.OutFormat.ToString());
            writer.WriteElementString("OutByRowsOrCols", Globals.OutByRowsOrCols.ToString());
            writer.WriteElementString("DeRandomize", Globals.DeRandomize.ToString());
            writer.WriteElementString("Condense", Globals.Condense.ToString());
            writer.WriteElementString("ConcentrationOut", Globals.ConcentrationOut.ToString());
            writer.WriteElementString("VolumeOut", Globals.VolumeOut.ToString());
        }
    }
}
