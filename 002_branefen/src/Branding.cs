/*
 * Fixed text used for the window title, the per-user folder, the app-data company folder and the
 * manual file name, as compile-time constants.
 */
namespace branefen
{
    public static class Branding
    {
        public const string ThisAppName = "D300eControl Data Merge";
        public const string TitleBarAppName = "D300eControl Data Merge";
        public const string UserFolderName = "D300eControl Data Merge";         //no slashes
        public const string AppDataFolderCompany = "Garlario";
        public const string ManualFilename = "Data Merge User Guide.pdf";
    }
}
