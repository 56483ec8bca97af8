/*
 * Reads password-protected zip archives of CSV tables into application state, and decrypts
 * AES-encrypted files to text. One loader fills Globals.Properties.Features from the rows that
 * match a given OEM and platform. It is gated by an expiry date in the ID column and by the
 * current access level. The other loader first reads a capabilities archive into a
 * name-to-capabilities dictionary. It then reads the cassette archive and builds Cassette objects,
 * using the three Map*FromDatabase helpers to turn text labels into enum values. DeriveKeyAndIV
 * yields a 32-byte key and a 16-byte IV of the sizes DecryptFile's AES object accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows;
using CsvHelper;
using System.Globalization;
using Ionic.Zip;
using Bridelor;

public class Encryption
{
    private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
    public static int SaltSize = 8;
    public static int HeaderSize = 16;
    /// <summary>
    /// Stretches a password and salt into a key and IV by chaining MD5. Each round hashes the
    /// previous digest followed by the UTF-8 password bytes and the salt, and the digests are
    /// appended until at least 48 bytes exist. An MD5 digest is 16 bytes, so exactly three rounds
    /// run and 48 bytes result: the first 32 become the key and the last 16 the IV. The same
    /// password and salt always give the same pair, and a salt of any length is accepted.
    /// </summary>
    public static void DeriveKeyAndIV(string password, byte[] salt, out byte[] key, out byte[] iv)
    {
        List<byte> allBytes = new List<byte>(48);
        byte[] pwd = Encoding.UTF8.GetBytes(password);

        // Empty on the first round, so round one hashes only password plus salt; later rounds
        // prefix the preceding 16-byte digest.
        byte[] hashPart = new byte[0];

        MD5 md5 = MD5.Create();
        bool done = false;

        while (!done)
        {
            // Input length for this round: password plus salt on the first round, then 16 more
            // afterwards. For a 10-byte password and an 8-byte salt that is 18, then 34, then 34.
            int currentPosition = hashPart.Length + pwd.Length + salt.Length;
            byte[] hashInput = new byte[currentPosition];
            Buffer.BlockCopy(hashPart, 0, hashInput, 0, hashPart.Length);
            Buffer.BlockCopy(pwd, 0, hashInput, hashPart.Length, pwd.Length);
            Buffer.BlockCopy(salt, 0, hashInput, hashPart.Length + pwd.Length, salt.Length);
            hashPart = md5.ComputeHash(hashInput);

            allBytes.AddRange(hashPart);
            if (allBytes.Count >= 48)
            {
                done = true;
            }
        }

        key = new byte[32];
        iv = new byte[16];
        // The key takes bytes 0 to 31 and the IV bytes 32 to 47; since the loop stops at exactly
        // 48 bytes, both copies stay in range.
        allBytes.CopyTo(0, key, 0, 32);
        allBytes.CopyTo(32, iv, 0, 16);
        md5.Clear();
        md5 = null;
    }

    // Decrypts a file to a string
    public static string DecryptFile(string fileName, byte[] key, byte[] iv)
    {
        // Decryption uses the Aes default cipher mode (CBC) with PKCS7 padding. The key must
        // therefore be a valid AES length (16, 24 or 32 bytes) and the IV 16 bytes, as
        // DeriveKeyAndIV produces. The whole file is treated as ciphertext with nothing skipped at
        // its start, and the plaintext is decoded by StreamReader with its default UTF-8 handling.
        string plaintext = string.Empty;
        // Create an AES symmetric encryption object
        using (Aes rijndaelAlg = Aes.Create())
        {
            // Set privat key and IV
            rijndaelAlg.Key = key;
            rijndaelAlg.IV = iv;
            rijndaelAlg.Padding = PaddingMode.PKCS7;

            // Create an decryptor to perform the stream transform.
            ICryptoTransform decryptor = rijndaelAlg.CreateDecryptor(rijndaelAlg.Key, rijndaelAlg.IV);

            // Create the streams used for decryption.
            using (FileStream originalFileStream = new FileStream(fileName, FileMode.Open))
            {
                using (CryptoStream csDecrypt = new CryptoStream(originalFileStream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Errors from opening the file (FileMode.Open requires it to exist) or
                        // from decrypting it are not caught here and propagate to the caller.
                        plaintext = srDecrypt.ReadToEnd(); // Read the decrypted bytes from the decrypting stream and place them in a string.
                    }
                }
            }
        }
        return plaintext;
    }

    /// <summary>
    /// Builds a new feature list from every CSV entry in the password-protected zip. It installs
    /// that list in Globals.Properties.Features only when the whole read succeeds and
    /// Globals.FeatureFlagExpDate is non-empty afterwards. It returns false and leaves the current
    /// features untouched in four cases: the file is missing, an expired date row is met while no
    /// features are loaded, the stored expiry string is empty, or any exception occurs. All but the
    /// first also show a message box.
    /// </summary>
    public static bool ReadEncryptedZipAndSetNewFeatures(string zipPath, string password, string OEM, string PLATFORM)
    {
        //Variables to keep track of the different info I need to determine what feature flags to assign
        List<Feature> newFeatures = new List<Feature>();

        if (!File.Exists(zipPath))
        {
            return false;
        }

        try
        {
            // The password is set on the archive before any entry is opened so that each
            // OpenReader call can decrypt; every entry is read as a CSV table with the same
            // layout.
            using (ZipFile zip = ZipFile.Read(zipPath))
            {
                zip.Password = password;
                foreach (ZipEntry entry in zip)
                {
                    using (StreamReader sr = new StreamReader(entry.OpenReader()))
                    {
                        using (CsvReader feature_csv = new CsvReader(sr, CultureInfo.InvariantCulture))
                        {
                            //Skip first row (Title row)
                            feature_csv.Read();

                            // Manually call ReadHeader to initialize the header record.
                            feature_csv.ReadHeader();
                            // Because the header row is registered, each field below is fetched by
                            // column name, so the column order in the file does not matter.
                            while (feature_csv.Read())
                            {
                                // The ID column doubles as the expiry marker. A value in
                                // month/day/year form, with or without leading zeros, is taken as
                                // the file's expiry date; any other value skips this block and the
                                // row is handled as a feature row.
                                var field = feature_csv.GetField("ID");

                                // Check the field content to see if it is a date format
                                string[] formats = { "M/d/yyyy", "MM/dd/yyyy" };
                                DateTime parsedDate;
                                if (DateTime.TryParseExact(field, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                                {
                                    // Set it in the same format that we get
                                    CultureInfo ci = CultureInfo.CurrentCulture;
                                    // The parsed date is written in the current culture's short
                                    // date pattern and then parsed back with that pattern under
                                    // the invariant culture. If that round trip fails, the
                                    // exception thrown below lands in the catch and the method
                                    // returns false.
                                    string dateFormat = ci.DateTimeFormat.ShortDatePattern;
                                    string expirationDateString = parsedDate.ToString(dateFormat);

                                    DateTime expDate;
                                    if (DateTime.TryParseExact(expirationDateString, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out expDate))
                                    {
                                        // Expiry is enforced only while no features are loaded
                                        // yet; with features already present, an expired date is
                                        // stored like a valid one. The parsed date is midnight at
                                        // its start, so the file counts as expired as soon as that
                                        // day begins in local time.
                                        if (expDate <= DateTime.Now && Globals.Properties.Features.Count == 0)
                                        {
                                            MessageBox.Show("Encrypted feature flag override file expired on " + expDate.ToString(dateFormat) + "\n\nPlease delete the file at " + Directory.GetCurrentDirectory() + "\\" + zipPath + "\n\nReverting to default feature flags...", "Encrypted Feature Flag Override Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                            return false;
                                        }
                                        // Stored as text in the current culture's short pattern; a
                                        // later date row in the file overwrites an earlier one.
                                        Globals.FeatureFlagExpDate = expDate.ToString(dateFormat);
                                    }
                                    else
                                    {
                                        // Date is not in the expected format
                                        throw new Exception("Date is not in expected format");
                                    }
                                }

                                string oemName = feature_csv.GetField("OEM name");
                                string device = feature_csv.GetField("Device");
                                // Only rows whose OEM name and Device match the arguments exactly,
                                // case included, produce features; every other row adds nothing.
                                if (oemName == OEM && device == PLATFORM)
                                {
                                    string feature_feature = feature_csv.GetField("Feature");
                                    string feature_description = feature_csv.GetField("Description");
                                    string accessLevel = feature_csv.GetField("Access Level");
                                    bool feature_disabled = false;
                                    AccessLevels requiredLevel = AccessLevels.Normal;
                                    // The label is lower-cased before matching. For example,
                                    // "Beta" needs Globals.AccessLevel of Beta or higher, and
                                    // "none" switches the feature off at every level. An unlisted
                                    // label keeps the Normal default, the same as "all".
                                    switch (accessLevel.ToLowerInvariant())
                                    {
                                        case "none":
                                            feature_disabled = true;
                                            break;
                                        case "beta":
                                            requiredLevel = AccessLevels.Beta;
                                            break;
                                        case "hp":
                                            requiredLevel = AccessLevels.HP;
                                            break;
                                        case "all":
                                            requiredLevel = AccessLevels.Normal;
                                            break;
                                        case "service":
                                            requiredLevel = AccessLevels.Service;
                                            break;
                                        case "developer":
                                            requiredLevel = AccessLevels.Developer;
                                            break;
                                    }
                                    // Enabling relies on the AccessLevels enum ordering through
                                    // >=. Each matching row adds a Feature, so a feature name
                                    // repeated on several rows is added several times.
                                    bool feature_enabled = !feature_disabled && Globals.AccessLevel >= requiredLevel;
                                    newFeatures.Add(new Feature(feature_feature, feature_description, feature_enabled));
                                }
                            }
                        }
                    }
                }
            }

            // An empty Globals.FeatureFlagExpDate means no date row has been stored, so the
            // collected list is discarded even if it has entries.
            if (Globals.FeatureFlagExpDate == "")
            {
                MessageBox.Show("Expiration date not set in feature flag override file, please ask for a new feature flag override file\n\nReverting To default feature flags...", "Encrypted Feature Flag Override Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                logger.Error("Expiration date not set in feature flag override file\n");
                return false;
            }

            // The list is replaced in one assignment, so features from the previous source are
            // dropped rather than merged.
            Globals.Properties.Features = newFeatures;

            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends here, including the date round-trip failure thrown above, and the
            // features remain as they were.
            MessageBox.Show("Error reading encrypted feature flag override file\n\nReverting to default feature flags...", "Encrypted Feature Flag Override Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            logger.Error("Error reading encrypted feature flag override file\n" + Utils.ExceptionString(ex, ""));
            return false;
        }
    }

    /// <summary>
    /// Converts a DH type label to the enum by exact, case-sensitive text. Any other string,
    /// including null, maps to Undefined, which ReadEncryptedZipAndSetCassettes treats as a failure
    /// for the whole load.
    /// </summary>
    public static Device.DHType MapDHTypeFromDatabase(string dh_type)
    {
        switch (dh_type)
        {
            case "Cell Counted 1":
                return Device.DHType.CellCounted1;

            case "Cell Counted 2":
                return Device.DHType.CellCounted2;

            case "Cell Counted 3":
                return Device.DHType.CellCounted3;

            case "Legacy T8":
                return Device.DHType.LegacyT8;

            case "Legacy D4":
                return Device.DHType.LegacyD4;

            case "High Vol":
                return Device.DHType.HighVol;

            case "High Vol SF":
                return Device.DHType.HighVolSF;

            case "Cell Bulk Std Vol":
                return Device.DHType.CellBulkStdVol;

            case "Cell Bulk High Vol":
                return Device.DHType.CellBulkHighVol;

            case "Standard Vol":
                return Device.DHType.StandardVol;

            case "Standard Vol SF":
                return Device.DHType.StandardVolSF;
        }
        return Device.DHType.Undefined;
    }

    /// <summary>
    /// Uses the same exact-match scheme for cassette families. These labels say "Cells" where the
    /// DH type labels say "Cell", so "Cell Counted 1" maps to Undefined here.
    /// </summary>
    public static Device.CassetteFamily MapFamilyFromDatabase(string family)
    {
        switch (family)
        {
            case "Cells Counted 1":
                return Device.CassetteFamily.CellsCounted1;

            case "Cells Counted 2":
                return Device.CassetteFamily.CellsCounted2;

            case "Cells Counted 3":
                return Device.CassetteFamily.CellsCounted3;

            case "Cells Bulk":
                return Device.CassetteFamily.CellsBulk;

            case "Legacy":
                return Device.CassetteFamily.Legacy;

            case "Plus":
                return Device.CassetteFamily.Plus;

            case "Surfactant Free":
                return Device.CassetteFamily.SurfactantFree;

            case "Surfactant Free Legacy":
                return Device.CassetteFamily.SurfactantFreeLegacy;
        }
        return Device.CassetteFamily.Undefined;
    }

    /// <summary>
    /// Converts capability labels all-or-nothing. Matched labels are collected in input order,
    /// duplicates included, but a single unknown label returns an empty list. For example,
    /// ["Standard", "Bulk Cell"] gives [Standard, BulkCell], while ["Standard", "Bulk"] gives [].
    /// An empty input also yields an empty list, and the caller treats any empty result as a load
    /// failure.
    /// </summary>
    public static List<CassetteCapabilities> MapCapabilitiesFromDatabase(List<string> capabilities)
    {
        List<CassetteCapabilities> mappedCapabilities = new List<CassetteCapabilities>();
        foreach (string capability in capabilities)
        {
            switch (capability)
            {
                case "Low Volume":
                    mappedCapabilities.Add(CassetteCapabilities.LowVolume);
                    break;
                case "High Volume":
                    mappedCapabilities.Add(CassetteCapabilities.HighVolume);
                    break;
                case "Standard":
                    mappedCapabilities.Add(CassetteCapabilities.Standard);
                    break;
                case "Surfactant Free":
                    mappedCapabilities.Add(CassetteCapabilities.SurfactantFree);
                    break;
                case "Surfactant Free Legacy":
                    mappedCapabilities.Add(CassetteCapabilities.SurfactantFreeLegacy);
                    break;
                case "Counted Cell":
                    mappedCapabilities.Add(CassetteCapabilities.CountedCell);
                    break;
                case "Bulk Cell":
                    mappedCapabilities.Add(CassetteCapabilities.BulkCell);
                    break;
                default:
                    return new List<CassetteCapabilities>();
            }
        }
        return mappedCapabilities;
    }

    /// <summary>
    /// Loads the cassette catalogue into Cassette.All_Cassettes_From_Database only once: if the
    /// list already holds an entry, it returns true without reading. The capabilities archive is
    /// read first because each cassette row looks up its capability list by name. Any unmapped DH
    /// type, family or capability set clears the list and returns false, so those paths leave it
    /// empty.
    /// </summary>
    public static bool ReadEncryptedZipAndSetCassettes
                        (string view_cassettes_file,
                         string view_cassettes_capabilities,
                         string password)
    {
        Dictionary<string, List<string>> cassetteCapabilities = new Dictionary<string, List<string>>();

        if (Cassette.All_Cassettes_From_Database.Count >= 1)
            return true;

        // Both archives must exist; otherwise false is returned before anything is read or
        // cleared.
        if (!File.Exists(view_cassettes_file) ||
            !File.Exists(view_cassettes_capabilities))
        {
            return false;
        }

        try
        {
            //Parse the file containing the capabilities
            using (ZipFile capabilitiesZip = ZipFile.Read(view_cassettes_capabilities))
            {
                capabilitiesZip.Password = password;
                foreach (ZipEntry entry in capabilitiesZip)
                {
                    using (StreamReader sr = new StreamReader(entry.OpenReader()))
                    {
                        using (CsvReader csv = new CsvReader(sr, CultureInfo.InvariantCulture))
                        {
                            //Skip first row (Title row)
                            csv.Read();
                            // Manually call ReadHeader to initialize the header record.
                            // I recommend this to protect yourself by opening the files with the wrong format
                            //Its nice to do this sanity check because it ensures it worked
                            //and you always want headers no matter what
                            csv.ReadHeader();
                            while (csv.Read())
                            {
                                // And use it... anywhere
                                var cassetteName = csv.GetField("Cassette");
                                var capability = csv.GetField("Capability");
                                // correct row(s) already matched by field name!

                                //Add the entries to our dictionary
                                //Will be used to determine the cassette family and capabilities
                                if (!cassetteCapabilities.ContainsKey(cassetteName))
                                {
                                    cassetteCapabilities.Add(cassetteName, new List<string> { capability });
                                }
                                else
                                {
                                    // A cassette name seen on several rows, even in different zip
                                    // entries, collects all their capabilities, duplicates
                                    // included.
                                    cassetteCapabilities[cassetteName].Add(capability);
                                }
                            }
                        }
                    }
                }
            }

            //Parse the file containing the exported cassettes
            using (ZipFile cassettesZip = ZipFile.Read(view_cassettes_file))
            {
                cassettesZip.Password = password;
                foreach (ZipEntry entry in cassettesZip)
                {
                    using (StreamReader sr = new StreamReader(entry.OpenReader()))
                    {
                        using (CsvReader csv = new CsvReader(sr, CultureInfo.InvariantCulture))
                        {
                            //Skip first row (Title row)
                            csv.Read();
                            // Manually call ReadHeader to initialize the header record.
                            // I recommend this to protect yourself by opening the files with the wrong format
                            //Its nice to do this sanity check because it ensures it worked
                            //and you always want headers no matter what
                            csv.ReadHeader();
                            // PARSING THE FILE ALREADY
                            while (csv.Read())
                            {
                                // And use it... anywhere
                                var cassetteName = csv.GetField("Cassette");
                                // int.Parse and double.Parse here use the invariant culture, so
                                // decimal points are read the same in every locale. A parse
                                // failure goes to the catch, which returns false without clearing
                                // cassettes already added.
                                var heads = int.Parse(csv.GetField("Heads"), CultureInfo.InvariantCulture);
                                var DH_type = csv.GetField("DH Type");
                                var family = csv.GetField("Family");
                                var device = csv.GetField("Device");
                                var imageName = csv.GetField("ImageName");
                                var leftOffset = double.Parse(csv.GetField("LeftOffset"), CultureInfo.InvariantCulture);
                                var topOffset = double.Parse(csv.GetField("TopOffset"), CultureInfo.InvariantCulture);
                                var hpitch = double.Parse(csv.GetField("HPitch"), CultureInfo.InvariantCulture);
                                var height = double.Parse(csv.GetField("Height"), CultureInfo.InvariantCulture);
                                var blockTopOffset = double.Parse(csv.GetField("BlockTopOffset"), CultureInfo.InvariantCulture);
                                var fontSize = double.Parse(csv.GetField("FontSize"), CultureInfo.InvariantCulture);
                                var pinchPointCount = int.Parse(csv.GetField("PinchpointCount"), CultureInfo.InvariantCulture);
                                // IsAlias is true only for the integer 1; any other number gives
                                // false, and non-numeric text throws.
                                var isAlias = int.Parse(csv.GetField("IsAlias"), CultureInfo.InvariantCulture) == 1;
                                var hintImageName = csv.GetField("HintImageName");
                                // correct row(s) already matched by field name!

                                //Do not add '300e' cassettes to the list.  This is just a placeholder for this device
                                //So 'Blocked.png' will be seen when one is attempted to be loaded.
                                if (device != "D300e")
                                {
                                    //Try to determine the cassette family and
                                    //cassette capabilities based on DH Type
                                    //We have to add these during external parse
                                    //to the csv only have a few built-in capabilities and nothing
                                    //relevant to these checks
                                    Device.DHType dhType = MapDHTypeFromDatabase(DH_type);
                                    // Each mapping check below clears the entire list, including
                                    // cassettes added from earlier rows, before returning false.
                                    if (dhType == Device.DHType.Undefined)
                                    {
                                        Cassette.All_Cassettes_From_Database.Clear();
                                        return false;
                                    }

                                    // A cassette with no row in the capabilities archive leaves
                                    // dbCapabilities null and fails the load.
                                    cassetteCapabilities.TryGetValue(cassetteName, out var dbCapabilities);
                                    if (dbCapabilities is null)
                                    {
                                        Cassette.All_Cassettes_From_Database.Clear();
                                        return false;
                                    }
                                    List<CassetteCapabilities> cassetteCapabilitiesList = MapCapabilitiesFromDatabase(dbCapabilities);
                                    if (cassetteCapabilitiesList.Count == 0)
                                    {
                                        Cassette.All_Cassettes_From_Database.Clear();
                                        return false;
                                    }

                                    Device.CassetteFamily carrierFamily = MapFamilyFromDatabase(family);
                                    if (carrierFamily == Device.CassetteFamily.Undefined)
                                    {
                                        Cassette.All_Cassettes_From_Database.Clear();
                                        return false;
                                    }

                                    // Each added cassette receives the literal "Blocked.png" for
                                    // the parameter between fontSize and pinchPointCount. Every
                                    // other argument comes from the row or from the mapped enums.
                                    Cassette.All_Cassettes_From_Database.Add
                                    (
                                        new Cassette
                                        (
                                            dhType,
                                            cassetteName,
                                            heads,
                                            carrierFamily,
                                            imageName,
                                            leftOffset,
                                            topOffset,
                                            hpitch,
                                            height,
                                            blockTopOffset,
                                            fontSize,
                                            "Blocked.png",
                                            pinchPointCount,
                                            hintImageName,
                                            isAlias,
                                            cassetteCapabilitiesList
                                        )
                                    );
                                }
                            }
                        }
                    }
                }
            }
            // Also true when the archive has no usable rows and the list stays empty; a later call
            // then reads the files again, because the early return needs at least one cassette.
            return true;
        }
        catch (Exception e)
        {
            // Errors here are only logged, whereas the feature loader also shows a message box.
            logger.Error("Error reading view_cassettes_file file\n" + Utils.ExceptionString(e, ""));
            return false;
        }
    }
}
