/*
 * Loads and saves the user's settings as an XML config file under the roaming application-data
 * folder. At start-up ReadPersistentValues resets SettingsWindow and MainWindow to defaults. It
 * then looks for the current config file and then legacy ones, and hands each top-level element to
 * ReadPersistentCallback, which routes it to the class that owns it. Changes are reported through
 * PersistentValuesChanged, which marks the data dirty and restarts a five-second Throttle; when
 * that fires, WritePersistentValues writes the run count, version and the same sections back, with
 * write_busy deferring any write that overlaps another.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Windows;
using System.Globalization;
using log4net;

namespace Bridelor {
	//
	// For reading and saving user-based settings
	// between application executions
	//
	public static class Persist {
		static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
		/// <summary>
		/// Set by PersistentValuesChanged and cleared only after a write that completes without an
		/// exception.
		/// </summary>
		public static bool IsDirty = false;
		static Throttle WritePersistentDelay = null;

		public static long RunCount = 0;
		/// <summary>
		/// Read only after a config file fails to load: zero is handled as a file without GxP
		/// management, any other value as a hash mismatch.
		/// </summary>
		public static int GxPFoundHash = 0;
		public static string XMLRootElement = "Persist";

		static bool write_busy = false;

		public static void ReadPersistentValues() {
			string persist_path = "";

			// Defaults are applied first, so a missing file or an element absent from the file
			// leaves these values in place.
			SettingsWindow.SetDefaults();
			MainWindow.SetDefaults();

			// Called at application START

			//
			// Scan current location first, then legacy locations
			//
			try {
				string Company = "Garlario";
				string RelPath = Globals.ThisAppDataFolder;
				string FileName = Globals.ThisAppAbbreviation + ".config";

				// Index 0 uses the current company, folder and abbreviation, and index n uses
				// legacy entry n-1, so two legacy abbreviations give three paths to try. The
				// legacy company and folder lists must be at least as long as the abbreviation
				// list.
				for (int path_n = 0; path_n <= Branding.LegacyAppAbbreviation.Count; path_n++) {
					if (path_n > 0) {
						Company = Branding.LegacyAppDataFolderCompany[path_n - 1];
						RelPath = Branding.LegacyAppDataFolder[path_n - 1];
						FileName = Branding.LegacyAppAbbreviation[path_n - 1] + ".config";
					}
					persist_path = Environment.GetFolderPath(
						Environment.SpecialFolder.ApplicationData) + "\\" +
						Company + "\\" +
						RelPath + "\\" +
						FileName;

					if (File.Exists(persist_path)) {
						Event.LogTrace("SOFTWARE", "CONFIG", "FILE", persist_path);
						// A successful read ends the search; on failure the GxP checks below
						// decide whether the application may continue.
						if (XML.ReadFromGxPFile(persist_path, XMLRootElement, ReadPersistentCallback, false)) {
							break;
						} 

						bool configFail = false;

						if(GxPFoundHash == 0 ) {
							// Only a GxP administrator may accept the unmanaged file; answering
							// Yes lets start-up continue.
							if (Globals.IsGxPAdmin) {
								MessageBoxResult gxpres = MessageBox.Show(
								"The configuration file for this application is not GxP managed.  Would you " +
								"like to import and move this file to GxP management?",
								"Non-GxP Managed Configuration File ",
								MessageBoxButton.YesNo, MessageBoxImage.Warning);
								if (gxpres == MessageBoxResult.No) { 
									Event.LogGxP("GXP FILE", "IMPORT", "CONFIGURATION", "Admin user has declined importing non-GxP controlled configuration file.", null, null, null, true);
									configFail = true;
								} else {
									Event.LogGxP("GXP FILE", "IMPORT", "CONFIGURATION", "Admin user has imported non-GxP managed configuration file.  It will be saved with GxP configuration.", null, null, null, true);
								}
							} else {
								Event.LogGxP("GXP FILE", "INVALID", "CONFIGURATION", "The user attempted to open the application with a non-GxP managed configuration file.   Because they do not have administrative access, they are not allowed to run the application.", null, null, null, true);
								MessageBox.Show("The configuration file for this application is not GxP managed, and cannot be imported.  Only a GxP Administrator can import this file.", "Non-GxP Managed Configuration File ", MessageBoxButton.OK, MessageBoxImage.Stop);
								configFail = true;
							}

						} else {
							Event.LogGxP("GXP FILE", "INVALID", "CONFIGURATION", "An attempt was made to open the configuration file, but failed as the GxP hashcode does not match.  This means the file was modified outside of this software.", null, null, null, true);
							MessageBox.Show("The configuration file for this application can't be validated, and has been modified external to this application.", "Non-GxP Managed Configuration File ", MessageBoxButton.OK, MessageBoxImage.Stop);
							configFail = true;
						}

						// Any refusal or mismatch logs a shutdown, closes the GxP log and exits
						// the process with code 0.
						if (configFail) { 
							Event.LogGxP("APPLICATION", "SHUTDOWN", "", "Application has been closed", null, null, null, true);
							Event.CloseGxP();
							System.Environment.Exit(0);
						}

						// The first existing file ends the search whether or not it loaded, so
						// later legacy paths are not tried.
						break; // found old file
					}
				}
			} catch (Exception e) {
				// Read errors are only logged, and start-up continues with whatever values are
				// set.
				logger.Warn("Exception reading persistence file '" + persist_path + "':\n" +
					Utils.ExceptionString(e, ""));
			}
		}

		static void ReadPersistentCallback(XPathNavigator nav) {
			// Element names are matched case-insensitively, and unknown elements are ignored.
			switch (nav.Name.ToLowerInvariant()) {
				//
				// Count the number of runs
				//
				case "runcount":
					RunCount = nav.ValueAsLong;
					break;
				//
				// Version
				//
				case "version":
					Globals.LastSoftwareVersionNumber = nav.ValueAsDouble;
					break;
				//
				// Application Settings
				//
				case "settings":
					SettingsWindow.ReadFromXML(nav);
					break;
				//
				// Window settings
				//
				case "windows":
					MainWindow.ReadFromXML(nav);
					break;
				//
				// MRU settings
				//
				case "mru":
					// In screenshot mode the stored recent-files list is not loaded.
					if (Globals.ScreenshotMode)
						break;
					MRU.ReadFromXML(nav);
					break;
				default:
					break;
			}
		}

		public static void PersistentValuesChanged() {
			IsDirty = true;
			// Each call restarts the five-second delay, so a burst of changes produces one write
			// five seconds after the last change.
			if (WritePersistentDelay == null)
				WritePersistentDelay = new Throttle("Persist",
					new TimeSpan(0, 0, 0, 5, 0),
					DelayedWritePersistent);

			// Causes a throttled event to call WritePersistentValues
			WritePersistentDelay.Trigger();
		}

		private static void DelayedWritePersistent() {
			WritePersistentValues();
		}

		public static void WritePersistentValues() {
			string PersistPath = "";
			// A write already in progress reschedules this one through the throttle instead of
			// running two writes at once.
			if (write_busy) {
				PersistentValuesChanged();
				return;
			}

			try {
				write_busy = true;
				if (Utils.AtDebugLevel1)
					logger.Debug("Writing persistent values");
				PersistPath = Utils.AppDataPath;
				if (Utils.AtDebugLevel1)
					logger.Debug("AppDataPath = " + PersistPath);
				if (!Directory.Exists(PersistPath)) {
					if (Utils.AtDebugLevel1)
						logger.Debug("Creating directory");
					Directory.CreateDirectory(PersistPath);
				}
				PersistPath += "\\" + Globals.ThisAppAbbreviation + ".config";
				if (Utils.AtDebugLevel1)
					logger.Debug("Full path = " + PersistPath);
				XML.WriteToFile(PersistPath, "Persist",
						WritePersistentCallback);
				IsDirty = false;
			} catch (Exception e) {
				logger.Warn("Exception writing persistence file '" + PersistPath + "':\n" +
					Utils.ExceptionString(e, ""));
			} finally { 
				// Reset in finally, so a failed write does not block later ones.
				write_busy = false;
			}
		}

		private static void WritePersistentCallback(XmlWriter writer) {
			// After lower-casing, these element names match the cases in ReadPersistentCallback;
			// the version is written with the invariant culture, so its decimal separator does not
			// depend on the locale.
			writer.WriteElementString("RunCount", RunCount.ToString());
			writer.WriteElementString("Version", Globals.SoftwareVersionNumber.ToString(CultureInfo.InvariantCulture));

			SettingsWindow.WriteToXML(writer);
			MainWindow.WriteToXML(writer);
			MRU.WriteToXML(writer);
		}
	}
}
