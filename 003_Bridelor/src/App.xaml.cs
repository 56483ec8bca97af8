/*
 * Runs the WPF application's lifetime. Startup sets culture-dependent formats, logging, device,
 * plate and template data, and creates the main, titration and editor windows. It then initializes
 * the device and opens a protocol named on the command line or by the autoload setting. A registry
 * flag read first decides whether GxP audit logging runs, and shutdown checks that flag again.
 * UI-thread exceptions are logged, reported and marked handled, except out-of-memory, which ends
 * the process; a periodic handler writes system info to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Input;
using System.Diagnostics;
using Bridelor.FluidPlateEditor;

using log4net;
using log4net.Config;

using Microsoft.Win32;


namespace Bridelor
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// The three loggers are assigned only in Application_Startup and stay null until log4net
		/// has been configured there.
		/// </summary>
		private static ILog logger;
		private static ILog user_logger;
		private static ILog event_logger;
		/// <summary>
		/// Counted in the same units that PeriodicTimerEventHandler adds to InfoLogCounter, five
		/// per call.
		/// </summary>
		private const int InfoLogInterval = 15 * 60;   // Log info every 15 minutes
		private static int InfoLogCounter = 0;

		public List<Feature> Features;

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			// Log app exit
			Event.LogGxP("APPLICATION", "SHUTDOWN", "", "Application has ended normally");

			// Closing only applies when the registry flag read by CheckGxPEnabled turned GxP
			// logging on; the shutdown entry above is logged before the close.
			if (Globals.EnableGxP)
			{
				Event.CloseGxP();
			}

			// The main window is null when startup stopped before creating it, so persistent
			// values are saved only after a startup that got that far.
			if (Globals.MainWindow != null) Persist.WritePersistentValues();

			// Exceptions from stopping threads and device communication are swallowed so that
			// application exit still completes.
			try
			{
				// Need to close the thread and any device communications
				Event.LogEvent("SOFTWARE", "THREAD", "END", "ALL");
				BG.KillAll();
			}
			catch
			{ }
		}

		private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// FailFast ends the process at once without running the remaining handling, because
			// logging, dialogs and reporting may need memory that is not available.
			if (e.Exception is OutOfMemoryException)
			{
				Environment.FailFast(string.Format("Out of Memory: {0}", e.Exception.Message));
			}

			// Log error
			logger.Error("Unhandled exception from " + sender.ToString() + ": " +
				Utils.ExceptionString(e.Exception, ""));

			// Display informative message about error
			Message.ShowError(Errors.UnexpectedError, null, e.Exception);

			// Log error event
			Event.LogErrorEvent("SOFTWARE", "UnexpectedError", "Unexpected Error", Utils.ExceptionString(e.Exception, ""));

			Dictionary<string, object> exception_data = new Dictionary<string, object>()
			{
				{ "exception", e.Exception },
				{ "sender", sender.ToString() },
				{ "message", Utils.ExceptionString(e.Exception, "") }
			};

			Event.LogGxP("APPLICATION", "ERR", "", "Unexpected Error", Event.GxPTypeData("EXCEPTION", exception_data));

			Message.CloseAllMessages();
			Obscure.EndAll();
			Globals.Report_Exception(e.Exception, Errors.UnexpectedError);

			// Marking the exception handled keeps the application running after the error has been
			// logged, shown and reported.
			e.Handled = true;

		}

		private void Application_Startup(object sender, StartupEventArgs startup_args)
		{
			Globals.LastStart = System.DateTime.Now;
			Globals.AppCompiledDebug = false;

			// Runs first so that Globals.EnableGxP is known before any GxP logging, window
			// creation or InitializeGxP.
			CheckGxPEnabled();

			Globals.ThisApp = this;

			// Set working directory to executable directory
			string fn = Process.GetCurrentProcess().MainModule.FileName;
			// Strips the executable name from its full path, leaving its folder. Relative names
			// such as the log4net config file and the debug XML file then resolve next to the
			// executable.
			System.IO.Directory.SetCurrentDirectory(fn.Remove(fn.LastIndexOf('\\')));

			// Set WPF elements culture...must be done before any WPF objects are instantiated
			FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(
				XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag));

			FrameworkElement.LanguageProperty.OverrideMetadata(
				typeof(System.Windows.FrameworkElement),
				metadata);

			// Cached for code that builds culture-aware lists, since the separator differs between
			// cultures (for example "," or ";").
			Globals.ListSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

			string elapsed_format = "HH:mm:ss";
			Globals.ExcelTimeWithTenthsFormat = elapsed_format;
			Globals.TimeWithTenthsFormat = elapsed_format;
			Globals.TimeWithMsFormat = elapsed_format;

			// Get current culture's decimal separator

			Globals.TimeWithMsFormat += CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "fff";
			// With a "." decimal separator the results are "HH:mm:ss.fff" and "HH:mm:ss.f"; with
			// "," they are "HH:mm:ss,fff" and "HH:mm:ss,f".
			Globals.TimeWithTenthsFormat += CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "f";
			// The Excel format always uses "." whatever the culture, giving "HH:mm:ss.0;@".
			Globals.ExcelTimeWithTenthsFormat += ".0;@";


			// The log folder must exist before log4net is configured from the XML file, or its
			// appenders would have nowhere to write.
			Utils.CreateLogFolder();
			XmlConfigurator.Configure(new FileInfo(Globals.ThisAppAbbreviation + ".log4net.config.xml"));	// Create the configuration to be used by Log4net

			logger = LogManager.GetLogger("Debug");
			user_logger = LogManager.GetLogger("User");
			event_logger = LogManager.GetLogger("Event");

			logger.Info(
				"======= " + "UnoControl" + " starting =======" + "\n" +
				"Platform: " + Globals.PLATFORM + "\n" +
				"OEM: " + Globals.OEM + "\n" +
				"Culture: " + CultureInfo.CurrentCulture.EnglishName + "\n" +
				"Timezone: " + Utils.TimeZone() + "\n" +
				"Process started at " + System.Diagnostics.Process.GetCurrentProcess().StartTime.ToLocalTime().ToString("hh:mm:ss.fff")
			);

			Event.LogTrace("SOFTWARE", "INFO", "DEVICE", Globals.PLATFORM);
			Event.LogTrace("SOFTWARE", "INFO", "OEM", Globals.OEM);
			Event.LogTrace("SOFTWARE", "INFO", "TIMEZONE", Utils.TimeZone());
			Event.LogTrace("SOFTWARE", "INFO", "START_TIME", System.Diagnostics.Process.GetCurrentProcess().StartTime.ToLocalTime().ToString("hh:mm:ss.fff"));
			Utils.DeleteOldLog4netFiles();

			// This check comes after the loggers are created because FatalStartupError writes
			// through logger.
			if (!Utils.DotNet_4_8_Installed())
			{
				FatalStartupError("Microsoft .NET Framework 4.8 or later is required." + "\n\n" +
					"Please download and install from the Microsoft download site.", null);

				// Application.Shutdown does not stop this method, so each fatal error is followed
				// by a return to skip the rest of startup.
				return;
			}

			Device.Initialize();
			Units.Initialize();

			ReadDebugConfigFile();		// Must be done after touchpanel initialization but before creation of main window

			// Load custom well plates file, if any
			CustomWellPlate.LoadCustomPlates();

			// Decide which predefined well plates are available for the current OEM
			WellPlate.RebuildValidWellPlates("All");

			Templates.Initialize();

			// Create the main window
			try
			{
				// A failure here is fatal, and every later step depends on Globals.MainWindow.
				Globals.MainWindow = new MainWindow();											// Create the main window
				Globals.MainWindow.KeyDown += new KeyEventHandler(BridelorRibbon.SpaceBarPressed); // Pass the spacebar pressed function the main windows key pressed event
				Globals.SetCurrentProtocol(null);												// Don't track protocol changes until main window created
			}
			catch (Exception e)
			{
				string msg = "Cannot create main window.";
				logger.Error(msg + "\n" + Utils.ExceptionString(e, ""));
				FatalStartupError(msg, null);

				return;
			}
			
			// Called after the main window exists. When GxP is enabled and access is denied, the
			// process exits here.
			InitializeGxP(startup_args);
			StartupStatusWindow.UpdateStatus("Loading fluid classes...");
			FluidClass.LoadClasses();
			CellType.LoadTypes();
			CellDispenseStrategy.LoadStrategies();
			Persist.ReadPersistentValues();
			// Each launch increments the stored run count, and the change is flagged so it is
			// written back later.
			Persist.RunCount++;
			Persist.PersistentValuesChanged();
			Utils.RestoreWindowSizeAndLocation(Globals.MainWindow);
			Globals.MainWindow.Show();

			System.Windows.Media.Color rc = Colors.Black;

			Utils.SetGlobalsFromResources(rc);

			Utils.GetAssemblyVersionInfo();

			Event.LogTrace("SOFTWARE", "VERSION", "BUILD", Globals.SoftwareVersionPlus);
			Event.LogTrace("SOFTWARE", "VERSION", "NOTE", Globals.BuildNote);
			Event.LogTrace("SOFTWARE", "VERSION", "DLL", Globals.DLLVersion);

			// Load default language UI file
			if (UILocalization.Initialize())
			{
				// A true return from UILocalization.Initialize is treated as failure and ends
				// startup.
				FatalStartupError("Cannot load default language.", null);

				return;
			}

			Utils.CopyInstallFilesIfNeeded();
			SettingsWindow.VetFolders();		// Settings' folders (else the defaults just made) become this session's folders

			Globals.TitrationWindow = new TitrationWindow();
			Globals.TitrationWindow.Owner = Globals.MainWindow;
			Commands.CreateMainCommandBindings(Globals.TitrationWindow);

			Globals.FluidPlateEditorWindow = new Editor();
			Globals.FluidPlateEditorWindow.Owner = Globals.MainWindow;

			StartupStatusWindow.OpenYourself();

			// Add periodic timer event handler
			Utils.PeriodicEventHandlers += new Utils.PeriodicEventHandler(PeriodicTimerEventHandler);

			StartupStatusWindow.UpdateStatus("Initializing device...");

			// The firmware check runs only when the device reports that an update is needed.
			if (Device.FWUpdateNeeded)
				Device.CheckForFirmwareUpdate();

			Device.BypassAll = false;
			Device.InitializeHWOnly();
			RunUX.Initialize();
			StartupStatusWindow.UpdateStatus("Updating custom plates...");
			CustomWellPlate.UpdateCustomPlatesInDevice();
			StartupStatusWindow.UpdateStatus("Defining new protocol...");
			Protocol.NewProtocol();
			Utils.StartPeriodicTimer();
			AnimationHelper.StartPeriodicTimer();
			StartupStatusWindow.UpdateStatus("Startup finishing...");

			// Logging runs on a background task that is not awaited, so startup continues while it
			// runs.
			Task log_startup = Task.Run(() => {
				logger.Info(Utils.GetSystemAndProcessInfo());
				Event.LogTrace("SOFTWARE", "ACCESS_LEVEL", Globals.AccessLevel.ToString(), "");
				foreach (Feature jsonFeature in Globals.Properties.Features)
				{
					Event.LogTrace("SOFTWARE", "FEATURE", jsonFeature.Name, (jsonFeature.Enabled)? "YES":"NO");
				}
			});
			
			UpgradeWindow.CheckUpgrade();	// Needed to capture old properties and info before deleting

			// If an input arg exists open the protocol
			if (startup_args.Args.Length > 0)
			{
				Event.LogGxP("PROTOCOL", "STARTUP", "LOAD", "Loading protocol at startup from file " + startup_args.Args[0]);
				Protocol.OpenProtocol(startup_args.Args[0]);
			}
			else if (!String.IsNullOrEmpty(Globals.AutoLoad))
			{
				Event.LogGxP("PROTOCOL", "STARTUP", "LOAD", "Autoloading protocol at startup from file " + Globals.AutoLoad);
				Protocol.OpenProtocol(Globals.AutoLoad);
			}

			// Shown for a nonzero access level without an override file. A "beta" level gets only
			// a notice; any other level gets enabled and disabled features sorted by description.
			if ((Globals.AccessLevel) > 0 && (!Globals.FeatureFlagFileOverrideActivated))
			{
				// Display all Feature Flag values
				string message = "THIS MESSAGE ONLY DISPLAYED WHEN BETA OR FABRIKAM KEY IS DETECTED" + "\n\n";
				if (Globals.AccessLevel.ToString().ToLower() != "beta")
				{
					// Sort reorders the shared Globals.Properties.Features list in place, so later
					// readers see it in description order.
					Globals.Properties.Features.Sort(delegate (Feature a, Feature b) { return a.Description.CompareTo(b.Description); });
					message += "Enabled..." + "\n";
					foreach (Feature jsonFeature in Globals.Properties.Features)
					{
						if (jsonFeature.Enabled)
						{
							message += "   " + jsonFeature.Description + "\n";
						}
					}
					message += "\n" + "Disabled..." + "\n";
					foreach (Feature jsonFeature in Globals.Properties.Features)
					{
						if (!jsonFeature.Enabled)
						{
							message += "   " + jsonFeature.Description + "\n";
						}
					}
				}
				else
				{
					message += "\n" + "You are using a Fabrikam-provided USB key that is granting you access to certain beta and unreleased features.  As such, your experience in this software is not the same as a regular user of this software.";
				}

				MessageBox.Show(message, Globals.AccessLevel.ToString() + " Access Level Feature Status", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			else if ((Globals.FeatureFlagFileOverrideActivated))
			{
				// Display all Feature Flag values
				string message = "THIS MESSAGE ONLY DISPLAYED WHEN A FEATURE FLAG OVERRIDE FILE IS DETECTED, THIS FILE EXPIRES ON " + Globals.FeatureFlagExpDate + "\n\n";
				// Only enabled features are listed when an override file is active.
				Globals.Properties.Features.Sort(delegate (Feature a, Feature b) { return a.Description.CompareTo(b.Description); });
				message += "Enabled..." + "\n";
				foreach (Feature jsonFeature in Globals.Properties.Features)
				{
					if (jsonFeature.Enabled)
					{
						message += "   " + jsonFeature.Description + "\n";
					}
				}

				message += "\n" + "You were given a Fabrikam-provided encrypted file that is granting you access to unreleased features.  As such, your experience in this software is not the same as a regular user of this software.";

				MessageBox.Show(message, Globals.AccessLevel.ToString() + " Access Level Feature Status", MessageBoxButton.OK, MessageBoxImage.Warning);
			}

			Globals.FeatureEnabled("ONLINE_UPDATE_CHECK");

			StartupStatusWindow.CloseYourself();
		}

		private void CheckGxPEnabled()
		{
			// The 32-bit registry view is searched first, and the 64-bit view only if the key is
			// absent there.
			RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

			RegistryKey garlario_key;
			garlario_key = root.OpenSubKey("SOFTWARE\\GARLARIO\\LSDD");

			if (garlario_key != null)
			{
				string GxPValue = (string)garlario_key.GetValue("GxP_Enabled");
				garlario_key.Close();
				// Only the string "1" enables GxP; a missing value (null) or any other string
				// leaves it off.
				Globals.EnableGxP = (GxPValue == "1");
			}
			else
			{
				RegistryKey root_64 = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				RegistryKey garlario_key_64;
				garlario_key_64 = root_64.OpenSubKey("SOFTWARE\\GARLARIO\\LSDD");

				if (garlario_key_64 != null)
				{
					string GxPValue = (string)garlario_key_64.GetValue("GxP_Enabled");
					garlario_key_64.Close();
					Globals.EnableGxP = (GxPValue == "1");
				}
				else
				{
					// With no key in either view, GxP logging stays disabled.
					Globals.EnableGxP = false;
				}
			}
		}

		private void InitializeGxP(StartupEventArgs startup_args)
		{
			if (Globals.EnableGxP)
			{
				bool gxpAccess = Event.InitializeGxP();

				if (!gxpAccess)
				{
					Event.LogGxP("USER", "ACCESS DENIED", "USER", "User does not have access to the GxP application");
					Event.LogGxP("APPLICATION", "SHUTDOWN", "", "Application has been closed");
					Event.CloseGxP();
					// Environment.Exit ends the process immediately, after the denial and shutdown
					// have been logged and the GxP log closed.
					Environment.Exit(0);
				}
			}

			// Collects culture, timezone, version and startup-argument details as structured data
			// for the GxP startup record.
			Dictionary<string, object> culture_info = new Dictionary<string, object>()
			{
				{ "culture", System.Globalization.CultureInfo.CurrentCulture.EnglishName },
				{ "timezone", Utils.TimeZone() },
				{ "process_start_time", System.Diagnostics.Process.GetCurrentProcess().StartTime.ToLocalTime().ToString("hh:mm:ss.fff") },
				{ "software", Globals.ThisAppAbbreviation },
				{ "version", Globals.SoftwareVersionPlus },
				{ "build_version", Globals.BuildVersion },
				{ "build note", Globals.BuildNote },
				{ "dll_version", Globals.DLLVersion },
				{ "startup_arguments", startup_args.Args },
				{ "autoload_protocol", String.IsNullOrEmpty(Globals.AutoLoad) ? "" : Globals.AutoLoad }
			};

			Event.LogGxP("APPLICATION", "STARTUP", "SUCCESS", "Application started", Event.GxPTypeData("APPLICATION", culture_info));
		}

		private void FatalStartupError(string ErrorMsg, Exception ex)
		{
			// When ex is null only the message is logged; otherwise the exception text follows on
			// a new line.
			logger.Error("Fatal Startup Error - " + ErrorMsg + (ex == null ? "" : ":" + "\n" + Utils.ExceptionString(ex, "")));
			MessageBox.Show(ErrorMsg, "Fatal Startup Error", MessageBoxButton.OK);
			System.Windows.Application.Current.Shutdown();
		}

		private static void ReadDebugConfigFile()
		{
			string DebugConfigFilename = Globals.ThisAppAbbreviation + ".debug.xml";

			// The debug file is optional; when it is absent, the debug settings keep their current
			// values.
			if (File.Exists(DebugConfigFilename))
			{
				try
				{
					XML.ReadFromFile(DebugConfigFilename, "DispenserDebug", Utils.ReadDebugConfigCallback);

					// Demo mode, if enabled by the debug file, forces the loop-run settings on.
					if (Globals.DemoMode)
					{
						Globals.LoopRun = Globals.LoopBypassFirSys = true;
					}
				}
				catch (Exception e)
				{
					// A malformed debug file is only logged as a warning, and startup continues.
					logger.Warn("Exception reading config file " + DebugConfigFilename + ":" + "\n" + Utils.ExceptionString(e, ""));
				}
			}
		}

		private void PeriodicTimerEventHandler()
		{
			// Each call adds 5, so the info log is written on every 180th call (180 × 5 = 900)
			// before the counter restarts at zero.
			InfoLogCounter += 5;
			if (InfoLogCounter >= InfoLogInterval)
			{
				InfoLogCounter = 0;
				logger.Info(Utils.GetSystemAndProcessInfo());
			}
		}
	}
}
