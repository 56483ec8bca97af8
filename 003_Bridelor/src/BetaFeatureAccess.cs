/*
 * Gates beta features behind access keys kept in the local-machine registry. Registration matches
 * a typed key against a fixed table, writes the feature to the registry if it is not already
 * there, and then enables the matching entries in Globals.Properties.Features. Visibility checks
 * read the stored value back, decrypt it, and compare it with the table. Reads and writes both
 * prefer the 32-bit registry view and only use the 64-bit view when the 32-bit key is missing.
 * Each stored value is named by the Base64 form of the feature name and holds the AES-encrypted
 * key, and every reader depends on that shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using System.Windows;

namespace Bridelor
{
    /// <summary>
    /// Beta Feature implementation logic 
    /// </summary>
    public static class BetaFeatureAccess
    {

        /// <summary>
        /// Used for registry failures, while user_logger below records what the user was shown.
        /// </summary>
        private static readonly ILog beatFeat_logger = LogManager.GetLogger("Debug");
        private static ILog user_logger = LogManager.GetLogger("User");

        /// <summary>
        /// A subkey path under HKEY_LOCAL_MACHINE, opened in both the 32-bit and 64-bit registry
        /// views.
        /// </summary>
        private static string folderLocation = Utils.DefaultRegistryFolder;
        /// <summary>
        /// Maps each internal feature name to a pair: Item1 is the access key the user must enter,
        /// and Item2 is the display name used in messages.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>> BetaFeatPasswordDict =
            new Dictionary<string, Tuple<string, string>>()
        {
            {"CELL_DISPENSE" , new Tuple<string, string>("<CELL_DISPENSE_ACCESS_KEY>", "Cell Dispense") },
            {"BULK_CELL" , new Tuple<string, string>("<BULK_CELL_ACCESS_KEY>", "Bulk Cells") }
        };

        /// <summary>
        /// Beta feature access registration method
        /// </summary>
        public static bool BetaFeatAccessRegistration(string userInputAccessKey)
        {
            // The first table entry whose key equals the input wins. DoRegistryOperation runs for
            // it, and true is returned whether or not that call wrote or enabled anything.
            bool isValidAccessKey = false;
            foreach (KeyValuePair<string, Tuple<string, string>> item in BetaFeatPasswordDict)
            {
                if (userInputAccessKey.Equals(item.Value.Item1))
                {
                    isValidAccessKey = true;
                    DoRegistryOperation(item.Key, item.Value.Item1);
                    return isValidAccessKey;
                }
            }

            // Reached only when no entry matched, because a match returns from inside the loop, so
            // this always shows the invalid-key error.
            if (!isValidAccessKey)
            {
                string message = UILocalization.GetString("S.Settings.BetaFeatureInvalidAccessKeyMessage");
                MessageBox.Show(message, UILocalization.GetString("S.InvalidAccessKeyTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                user_logger.Debug(message);
            }
            return isValidAccessKey;
        }

        /// <summary>
        /// Scans value names, skipping any that are not Base64, and decodes the rest to compare
        /// with featName. A match also shows the already-registered message, so a true result has
        /// already informed the user.
        /// </summary>
        private static bool IsFeatureRegisterd(Microsoft.Win32.RegistryKey hpRegSubFolder, string featName)
        {
            foreach (string valueName in hpRegSubFolder.GetValueNames())
            {
                if (Utils.IsBase64String(valueName))
                {
                    if (Utils.Base64Decode(valueName).Equals(featName))
                    {
                        string uiFeatName = getUIFeatName(featName);
                        String message = uiFeatName + " " + UILocalization.GetString("S.Settings.BetaFeatureAlreadyRegisteredMessage");
                        MessageBox.Show(message, UILocalization.GetString("S.Settings.BetaFeatureRegTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        user_logger.Debug(message);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the display name for a table key, or an empty string for an unknown name, which
        /// would leave the message starting with a space.
        /// </summary>
        private static string getUIFeatName(string featName)
        {
            foreach (KeyValuePair<string, Tuple<string, string>> item in BetaFeatPasswordDict)
            {
                if (featName.Equals(item.Key))
                    return item.Value.Item2;
            }
            return string.Empty;
        }


        /// <summary>
        /// Both tests must pass: the current access level must be at least the one required, and a
        /// stored key must be found. A null or empty result, including the null from a registry
        /// error, means the feature is hidden.
        /// </summary>
        public static bool GetBetaFeatVisibility(string featName, AccessLevels accessLevel)
        {
            if (Globals.AccessLevel >= accessLevel)
            {
                string pwd = ReturnAccessLevel(featName);
                if (string.IsNullOrEmpty(pwd))
                    return false;
                else
                {
                    // AccessKeyMatch accepts the decrypted value if it equals the access key of
                    // any table entry, not only the entry for featName.
                    if (AccessKeyMatch(pwd))
                    {
                        user_logger.Debug(featName + " Beta feature visibility mode on");
                        return true;
                    }
                }
            }
            return false;
        }


        private static bool AccessKeyMatch(string pwd)
        {
            foreach (KeyValuePair<string, Tuple<string, string>> item in BetaFeatPasswordDict)
            {
                if (pwd.Equals(item.Value.Item1))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Opens the subkey for writing in both views. The 32-bit view is read if present,
        /// otherwise the 64-bit one, and null is returned if neither exists. An exception from
        /// opening the key or from decryption is caught here, shown to the user, and turned into
        /// null.
        /// </summary>
        private static string ReturnAccessLevel(string featName)
        {
            String val = null;
            try
            {
                Microsoft.Win32.RegistryKey hpReg32BIT =
                     Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(folderLocation, true);
                Microsoft.Win32.RegistryKey hpReg64BIT =
                     Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(folderLocation, true);

                if (hpReg32BIT == null)
                {
                    if (hpReg64BIT != null)
                    {
                        val = GetRegistryAccessKey(hpReg64BIT, featName);
                    }
                }
                else
                {
                    val = GetRegistryAccessKey(hpReg32BIT, featName);
                }
            }
            catch (Exception e)
            {
                beatFeat_logger.Error("Exception occur while reading registry directory");
                MessageBox.Show(UILocalization.GetString("S.RegistryEditor.AccessErrorMessage"), UILocalization.GetString("S.RegistryEditor.AccessErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine(e.ToString());
                return null;
            }
            return val;
        }

        /// <summary>
        /// Only the two table names are recognised; any other featName returns null. The two cases
        /// behave the same: they return the decrypted data of the first value whose decoded name
        /// equals featName.
        /// </summary>
        public static string GetRegistryAccessKey(Microsoft.Win32.RegistryKey hpRegSubFolder, string featName)
        {
            foreach (string valueName in hpRegSubFolder.GetValueNames())
            {
                if (Utils.IsBase64String(valueName))
                {
                    switch (featName)
                    {
                        case "BULK_CELL":
                            if (Utils.Base64Decode(valueName).Equals(featName))
                            {
                                return AesOperation.DecryptString(hpRegSubFolder.GetValue(valueName).ToString());
                            }
                            break;
                        case "CELL_DISPENSE":
                            if (Utils.Base64Decode(valueName).Equals(featName))
                            {
                                return AesOperation.DecryptString(hpRegSubFolder.GetValue(valueName).ToString());
                            }
                            break;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Acts only when RegistryUpdateOperation reports a new write, so an already-registered
        /// feature changes nothing here. Every Features entry with this name is enabled.
        /// </summary>
        private static void DoRegistryOperation(string featName, string pwd)
        {

            if (RegistryUpdateOperation(featName, pwd))
            {
                for (int i = 0; i < Globals.Properties.Features.Count; i++)
                {
                    if (featName.Equals(Globals.Properties.Features[i].Name))
                    {
                        FluidGroup fluidGrp = null;
                        Globals.Properties.Features[i].Enabled = true;
                        // BULK_CELL also needs its fluid group added to the editor's filtered list
                        // once and the bulk-cell class created. The success message appears only
                        // on this path, so CELL_DISPENSE is enabled silently.
                        if (featName.Equals("BULK_CELL"))
                        {
                            fluidGrp = FluidClass.FluidGroupList.Where(fg => fg.GroupType == FluidGroupType.BulkCells).FirstOrDefault();
                            if (fluidGrp != null)
                            {
                                if (!FluidPlateEditor.FluidEdit.FilteredFluidGroupList.Contains(fluidGrp))
                                {
                                    FluidPlateEditor.FluidEdit.FilteredFluidGroupList.Add(fluidGrp);
                                }
                                FluidClass.AddBulkCell();
                                String message = fluidGrp.Name + " " + UILocalization.GetString("S.Settings.BetaFeatureRegSuccessMessage");
                                MessageBox.Show(message, UILocalization.GetString("S.Settings.BetaFeatureRegTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                                user_logger.Debug(message);
                                return;
                            }
                        }

                    }
                }
            }
        }



        /// <summary>
        /// Returns true only after a new value is written. It returns false when the feature is
        /// already registered or when an exception is shown to the user.
        /// </summary>
        private static Boolean RegistryUpdateOperation(string featName, string pwd)
        {
            try
            {
                Microsoft.Win32.RegistryKey hpReg32BIT =
                     Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(folderLocation, true);
                Microsoft.Win32.RegistryKey hpReg64BIT =
                     Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(folderLocation, true);

                if (hpReg32BIT == null)
                {
                    // When neither view has the subkey, it is created through
                    // Registry.LocalMachine and the method calls itself again to pick up the new
                    // key.
                    if (hpReg64BIT == null)
                    {
                        Microsoft.Win32.Registry.LocalMachine.CreateSubKey(folderLocation);
                        return RegistryUpdateOperation(featName, pwd);
                    }
                    else if (!IsFeatureRegisterd(hpReg64BIT, featName))
                    {
                        WritefeatNameRegistryEditor(hpReg64BIT, featName, pwd);
                        return true;
                    }
                }
                else if (!IsFeatureRegisterd(hpReg32BIT, featName))
                {
                    WritefeatNameRegistryEditor(hpReg32BIT, featName, pwd);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                beatFeat_logger.Error("Exception occur while reading registry directory");
                System.Windows.MessageBox.Show(UILocalization.GetString("S.RegistryEditor.AccessErrorMessage"), UILocalization.GetString("S.RegistryEditor.AccessErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes the value in the shape that GetRegistryAccessKey and IsFeatureRegisterd read: the
        /// name is the Base64 form of featName, and the data is the encrypted key stored as a
        /// string value.
        /// </summary>
        private static void WritefeatNameRegistryEditor(Microsoft.Win32.RegistryKey hpRegSubFolder, string featName,
            string pwd)
        {
            string encrypted = Utils.Base64Encode(featName);
            hpRegSubFolder.SetValue(encrypted, AesOperation.EncryptString(pwd), Microsoft.Win32.RegistryValueKind.String);
            user_logger.Debug("Registry key write operation successful");
        }


        /// <summary>
        /// Enables every Features entry whose name equals featName, for any feature. It does not
        /// touch or consult the registry.
        /// </summary>
        public static void EnableBulkFeatureFlag(string featName)
        {
            for (int i = 0; i < Globals.Properties.Features.Count; i++)
            {
                if (featName.Equals(Globals.Properties.Features[i].Name))
                {
                    Globals.Properties.Features[i].Enabled = true;
                }
            }
        }
    }
}
