/*
 * Holds the fixed branding values the application reads: display and folder names, protocol and
 * template file suffixes with their open and save dialog filters, the file names of bundled PDF
 * manuals, splash layout positions, and the software's OEM ID. Every member is a compile-time
 * constant except the four static lists at the end. Those lists hold older folder names and
 * abbreviations, and the device OEM IDs grouped with this software.
 */
using System.Collections.Generic;
using static Bridelor.Utils;

namespace Bridelor
{
    public static class Branding
    {
        public const string ThisAppName = "UnoControl";
        public const string TitleBarAppName = "UnoControl";
        public const string UserFolderName = "UnoControl";
        public const string VersionModifier = "";
        /// <summary>
        /// The open filter also accepts .aldanix, but protocols are saved only as .tdd.
        /// </summary>
        public const string ProtocolSuffix = ".tdd";
        /// <summary>
        /// Dialog filters are label|pattern pairs joined by vertical bars, and several patterns
        /// inside one pair are separated by semicolons. The open filter offers two protocol
        /// extensions plus an all-files entry, while the save filter offers only the one suffix.
        /// </summary>
        public const string OpenProtocolFileFilters = "Protocol files|*.tdd;*.aldanix|All files|*.*";
        public const string SaveProtocolFileFilters = "Protocol files|*.tdd";
        public const string TemplateSuffix = ".tddt";
        public const string OpenTemplateFileFilters = "Template files|*.tddt|All files|*.*";
        public const string SaveTemplateFileFilters = "Template files|*.tddt";
        public const bool UseNameLogo = true;
        public const string AppDataFolderCompany = "Garlario";
        public const string DispenseManualFilename = "Single Cell Dispensing Software User Guide.pdf";
        public const string PatternManualFilename = "Patterning Software User Guide.pdf";
        public const string MoreFeaturesFilename = "";
        public const string D300eFilename = "D300e Digital Dispenser Operating Manual.pdf";
        public const string D300Filename = "D300 Digital Dispenser Operating Manual.pdf";
        public const string D100Filename = "Single Cell Dispenser Operating Manual.pdf";
        public const string DispenseRevisionDocFilename = "Dispensing Software Revision History.pdf";
        public const string PatternRevisionDocFilename = "Patterning Software Revision History.pdf";
        public const string SupportDocFilename = "Garlario Digital Dispenser Service and Support.pdf";
        public const string AboutMessage1 = "Download software updates from:";
        public const string AboutMessage2 = "www.garlario.com/UnoControl";

        /// <summary>
        /// The software's own OEM ID; the same value appears in CompatibleDeviceOEMIDs, which holds
        /// 0, 1 and 2.
        /// </summary>
        public const int SoftwareOEMID = 2;

        public const bool UseGraphicSplash = false;
        public const int GraphicTextRGB = 0;
        public const double StatusLeft = 0d;
        public const double StatusTop = 0d;
        public const double CopyrightLeft = 0d;
        public const double CopyrightTop = 0d;
        public const double NameLeft = -1d;
        public const double NameTop = -1d;
        public const double CompanyLeft = -1d;
        public const double CompanyTop = -1d;

        public static List<string> LegacyAppDataFolderCompany = new List<string>() { "Garlario" };
        public static List<string> LegacyAppDataFolder = new List<string>() { "D300eControl" };
        public static List<string> LegacyAppAbbreviation = new List<string>() { "dispenser" };
        public static List<int> CompatibleDeviceOEMIDs = new List<int>() { 0, 1, 2 };
    }
}
