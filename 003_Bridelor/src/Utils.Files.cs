using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;

namespace Bridelor
{
	/// <summary>
	/// Folders and files of the program, its version and its system, the debug settings file.
	/// </summary>
	public static partial class Utils
	{
		private static log4net.ILog files_logger = log4net.LogManager.GetLogger("Debug");

		/// <summary>
		/// Sample protocols installed beside the program, copied once to the user's protocol folder.
		/// </summary>
		private const string INSTALL_PROTOCOL_SUBFOLDER = "\\protocols\\";
		private const int LOG_FILE_KEEP_DAYS = 30;
		/// <summary>
		/// Release number of .NET Framework 4.8 in the registry.
		/// </summary>
		private const int DOTNET_4_8_RELEASE = 528040;

		private static string TemporaryFolder;

		#region Folders

		/// <summary>
		/// The program's data folder (settings file, logs).
		/// </summary>
		public static string AppDataPath
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" +
					Branding.AppDataFolderCompany + "\\" + Globals.ThisAppDataFolder;
			}
		}

		/// <summary>
		/// The user's folder of the program, in Documents.
		/// </summary>
		public static string UserApplicationFolder
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\" + Branding.UserFolderName;
			}
		}

		public static string DefaultProtocolFolder
		{
			get { return UserApplicationFolder + "\\Protocols"; }
		}

		public static string DefaultReportFolder
		{
			get { return UserApplicationFolder + "\\Reports"; }
		}

		/// <summary>
		/// The program's key under HKEY_LOCAL_MACHINE.
		/// </summary>
		public static string DefaultRegistryFolder
		{
			get { return "SOFTWARE\\" + Globals.OEM + "\\LSDD"; }
		}

		/// <summary>
		/// The log folder, or "" when there is none yet.
		/// </summary>
		public static string GetLogFileFolder()
		{
			string folder = AppDataPath;

			return Directory.Exists(folder) ? folder : "";
		}

		public static void CreateLogFolder()
		{
			Directory.CreateDirectory(AppDataPath);
		}

		/// <summary>
		/// Deletes log4net output files not written for LOG_FILE_KEEP_DAYS days.
		/// </summary>
		public static void DeleteOldLog4netFiles()
		{
			string folder = GetLogFileFolder();

			if (folder == "")
			{
				return;
			}

			DateTime oldest = DateTime.Now.AddDays(-LOG_FILE_KEEP_DAYS);

			foreach (FileInfo fi in new DirectoryInfo(folder).GetFiles(Globals.ThisAppAbbreviation + ".log4net.out.xml*"))
			{
				try
				{
					if (fi.LastWriteTime < oldest)
					{
						fi.Delete();
					}
				}
				catch (Exception ex)
				{
					files_logger.Warn("Cannot delete old log file " + fi.Name + ":\n" + ExceptionString(ex));
				}
			}
		}

		/// <summary>
		/// Makes an empty temporary folder; ClearAndRemoveTemporaryFolder removes it.
		/// </summary>
		public static string CreateTemporaryFolder()
		{
			ClearAndRemoveTemporaryFolder();
			TemporaryFolder = Path.Combine(Path.GetTempPath(), Globals.ThisAppAbbreviation + "_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(TemporaryFolder);
			return TemporaryFolder;
		}

		public static void ClearAndRemoveTemporaryFolder()
		{
			if (TemporaryFolder != null && Directory.Exists(TemporaryFolder))
			{
				Directory.Delete(TemporaryFolder, true);
			}
			TemporaryFolder = null;
		}

		/// <summary>
		/// Copies FileName from FromFolder to ToFolder, replacing a file there.
		/// </summary>
		public static void CopyAFile(string FileName, string FromFolder, string ToFolder)
		{
			File.Copy(Path.Combine(FromFolder, FileName), Path.Combine(ToFolder, FileName), true);
		}

		/// <summary>
		/// PathNoExtension + Extension, or with " - 1", " - 2" ... added when that file exists.
		/// </summary>
		public static string MakeUniqueFileName(string PathNoExtension, string Extension)
		{
			string path = PathNoExtension + Extension;

			for (int n = 1; File.Exists(path); n++)
			{
				path = PathNoExtension + " - " + n + Extension;
			}
			return path;
		}

		/// <summary>
		/// Moves Folder from under OldPath to under NewPath; other folders stay.
		/// </summary>
		public static void ModifyFolderPath(ref string Folder, string OldPath, string NewPath)
		{
			if (string.IsNullOrEmpty(Folder) || string.IsNullOrEmpty(OldPath))
			{
				return;
			}
			if (Folder.StartsWith(OldPath, StringComparison.OrdinalIgnoreCase))
			{
				Folder = NewPath + Folder.Substring(OldPath.Length);
			}
		}

		public static bool FolderAppearsValidAndExists(string Folder)
		{
			return !string.IsNullOrWhiteSpace(Folder) &&
				Folder.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
				Directory.Exists(Folder);
		}

		/// <summary>
		/// True for a protocol template file (by its suffix).
		/// </summary>
		public static bool IsTemplate(string FilePath)
		{
			if (string.IsNullOrEmpty(FilePath))
			{
				return false;
			}
			return Templates.AllTemplateSuffixes.Contains(Path.GetExtension(FilePath).ToLowerInvariant());
		}

		/// <summary>
		/// Makes the user's protocol and report folders and copies the installed sample protocols
		/// into the protocol folder, leaving files already there.
		/// </summary>
		public static void CopyInstallFilesIfNeeded()
		{
			try
			{
				Directory.CreateDirectory(DefaultProtocolFolder);
				Directory.CreateDirectory(DefaultReportFolder);

				string from = Environment.CurrentDirectory + INSTALL_PROTOCOL_SUBFOLDER;

				if (!Directory.Exists(from))
				{
					return;
				}
				foreach (FileInfo fi in new DirectoryInfo(from).GetFiles())
				{
					if (!File.Exists(Path.Combine(DefaultProtocolFolder, fi.Name)))
					{
						CopyAFile(fi.Name, from, DefaultProtocolFolder);
					}
				}
			}
			catch (Exception ex)
			{
				files_logger.Warn("Cannot copy install files:\n" + ExceptionString(ex));
			}
		}

		#endregion

		#region Program and system

		public static bool DotNet_4_8_Installed()
		{
			try
			{
				using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
											.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
				{
					return key != null && key.GetValue("Release") is int release && release >= DOTNET_4_8_RELEASE;
				}
			}
			catch (Exception ex)
			{
				files_logger.Warn("Cannot read the .NET Framework version:\n" + ExceptionString(ex));
				return false;
			}
		}

		/// <summary>
		/// Sets the version globals (software, build, DLL, copyright) from the assemblies; returns the software version.
		/// </summary>
		public static string GetAssemblyVersionInfo()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			Version version = assembly.GetName().Version;

			Globals.SoftwareVersion = version.Major + "." + version.Minor + "." + version.Build;
			Globals.SoftwareVersionNumber = ParseVersion(Globals.SoftwareVersion);
			Globals.BuildVersion = version.Revision > 0 ? version.Revision.ToString() : "";
			Globals.Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
			Globals.DLLVersion = typeof(HPD.D100).Assembly.GetName().Version.ToString();

			return Globals.SoftwareVersion;
		}

		/// <summary>
		/// One text of the system and of this process's memory, threads and run time, for the log.
		/// </summary>
		public static string GetSystemAndProcessInfo()
		{
			const long MB = 1024 * 1024;

			using (Process process = Process.GetCurrentProcess())
			{
				return "System: " + Environment.OSVersion + ", " + Environment.ProcessorCount + " processors, " +
					(Environment.Is64BitProcess ? "64" : "32") + "-bit process, .NET " + Environment.Version + "\n" +
					"Process: working set " + process.WorkingSet64 / MB + " MB, private " + process.PrivateMemorySize64 / MB +
					" MB, managed " + GC.GetTotalMemory(false) / MB + " MB, threads " + process.Threads.Count +
					", handles " + process.HandleCount + ", running " + (DateTime.Now - process.StartTime).ToString(@"d\.hh\:mm\:ss");
			}
		}

		/// <summary>
		/// Reads one element of the debug settings file (dispenser.debug.xml) into Globals.
		/// </summary>
		public static void ReadDebugConfigCallback(XPathNavigator nav)
		{
			switch (nav.Name.ToLowerInvariant())
			{
				case "debuglevel":
					Globals.DebugLevel = nav.ValueAsInt;
					break;
				case "debugspecial":
					Globals.DebugSpecial = nav.Value.Trim();
					break;
				case "consoletrace":
					Globals.CONSOLE_TRACE = XML.ParseBooleanValue(nav);
					break;
				case "forcesimulate":
					Globals.ForceSimulate = XML.ParseBooleanValue(nav);
					break;
				case "demomode":
					Globals.DemoMode = XML.ParseBooleanValue(nav);
					break;
				case "pausedemomode":
					Globals.PauseDemoMode = XML.ParseBooleanValue(nav);
					break;
				case "secondsforeachstepdemomode":
					Globals.SecondsForEachStepDemoMode = nav.ValueAsInt;
					break;
				case "screenshotmode":
					Globals.ScreenshotMode = XML.ParseBooleanValue(nav);
					break;
				case "looprun":
					Globals.LoopRun = XML.ParseBooleanValue(nav);
					break;
				case "loopbypassfirsys":
					Globals.LoopBypassFirSys = XML.ParseBooleanValue(nav);
					break;
				case "fullscreen":
					Globals.FullScreen = XML.ParseBooleanValue(nav);
					break;
				case "autoload":
					Globals.AutoLoad = nav.Value.Trim();
					break;
			}
		}

		#endregion

		#region Device

		/// <summary>
		/// Name of the device model of an OEM ID (this software's own OEM by name).
		/// </summary>
		public static string OEMDeviceName(int OEMID)
		{
			string oem = (OEMID == Branding.SoftwareOEMID) ? Globals.OEM : "OEM " + OEMID;

			return oem + " " + Globals.PLATFORM;
		}

		/// <summary>
		/// Row and column of a well the device reports (X is the column), kept inside the plate type.
		/// </summary>
		public static void ExtractDeviceRC(System.Drawing.Point WellCoord, out int Row, out int Col, WellPlate PlateType)
		{
			Row = WellCoord.Y;
			Col = WellCoord.X;

			if (PlateType != null)
			{
				EnforceLimitRef(ref Row, 0, PlateType.Rows - 1);
				EnforceLimitRef(ref Col, 0, PlateType.Cols - 1);
			}
		}

		#endregion
	}
}
