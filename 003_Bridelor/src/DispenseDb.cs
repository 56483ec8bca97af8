/*
 * Records GxP audit data in a SQLite database: who runs the program, on which device and software,
 * and a log of events within each session. Initialize opens the connection. StartSession then
 * builds GxPUser, GxPDevice and GxPSoftware, each of which finds or inserts its row and reads back
 * its id, and inserts a Sessions row whose id is kept in current_session_id. CreateEntry tags each
 * LogEntry row with that id, GetEventInfo asks EntryInfo whether an event needs a reason, and
 * EndSession stamps the end time. Each method reopens the shared connection when it is closed and
 * closes it again when done.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using log4net;

namespace Bridelor {



    class DispenseDb
    {
        /// <summary>
        /// Shared by every method here and by the nested record classes. It is null until
        /// Initialize finds the database file, and it is left closed between calls.
        /// </summary>
        private SQLiteConnection connection;
        public GxPUser SessionUser;
        public GxPDevice SessionDevice;
        public GxPSoftware SessionSoftware;
        log4net.ILog logger;

        /// <summary>
        /// Id of the Sessions row inserted by StartSession; it stays -1 until that insert succeeds.
        /// CreateEntry writes it as it stands, so entries made before a session exists carry -1.
        /// </summary>
        public long current_session_id = -1;

        public bool Initialize()
        {
            logger = LogManager.GetLogger("Debug");

            String db_file = @"C:\Users\devuser\Documents\Development\BioPrinter\DispenseDataBase\DispenseConfig.db";

            // A missing file makes Initialize return false and leaves connection null. CreateEntry,
            // StartSession and GetEventInfo tolerate that.
            if (!File.Exists(db_file))
            {
                return false;
            }

            logger.Debug("Opening Dispense DB at '" + db_file + "'");
            System.Console.WriteLine("Opening Dispense DB at '" + db_file + "'");

            // Initialize has no catch, so a failure to open the file propagates to its caller
            // instead of returning false.
            connection = new SQLiteConnection("Data Source=" + db_file + ";Mode=ReadWriteCreate");
            connection.Open();



            return true;
        }

        public static bool IsUserAuthorized()
        {
            return false;
        }

        /*
         * A session is defined by app conditions: user, software, device
         */
        public void StartSession()
        {
            // Either guard makes the call a no-op and leaves current_session_id at -1.
            if (!Globals.EnableGxP)
            {
                return;
            }

            if (connection == null)
            {
                return;
            }

            logger.Debug("Start GxP session");
            System.Console.WriteLine("GxPDB:StartSession");

            // Each constructor opens the connection if needed, finds or inserts its row, and
            // closes the connection again. That is why the check below must reopen it before the
            // insert.
            SessionUser = new GxPUser(connection);
            SessionDevice = new GxPDevice(connection);
            SessionSoftware = new GxPSoftware(connection);

            System.Console.WriteLine("user = " + SessionUser.user_domain + "/" + SessionUser.user_name + ", permission=" + SessionUser.permission_id);

            if (connection.State == System.Data.ConnectionState.Closed)
            {
                connection.Open();
            }
            SQLiteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText = @"
                INSERT INTO Sessions 
                   (user_id,  
                    device_id,  
                    software_id, software_version, dll_version,
                    host_name, machine_name, domain_name, os_version,  
                    is_beta, access_level) 
                VALUES 
                    (@user_id, 
                     @device_id, 
                     @software_id, @software_version, @dll_version, 
                     @host_name, @machine_name, @domain_name, @os_version, 
                     @is_beta, @access_level)";
                command.Parameters.AddWithValue("@user_id", SessionUser.user_id);
                command.Parameters.AddWithValue("@device_id", SessionDevice.device_id);
                command.Parameters.AddWithValue("@software_id", SessionSoftware.software_id);
                command.Parameters.AddWithValue("@software_version", Globals.SoftwareVersion);
                command.Parameters.AddWithValue("@dll_version", Globals.DLLVersion);
                command.Parameters.AddWithValue("@host_name", Dns.GetHostName());
                command.Parameters.AddWithValue("@machine_name", Environment.MachineName);
                command.Parameters.AddWithValue("@domain_name", IPGlobalProperties.GetIPGlobalProperties().DomainName);
                command.Parameters.AddWithValue("@os_version", System.Environment.OSVersion.ToString());
                // is_beta and access_level are stored as their ToString text, not as numbers.
                command.Parameters.AddWithValue("@is_beta", Globals.IsBeta.ToString());
                command.Parameters.AddWithValue("@access_level", Globals.AccessLevel.ToString());
                int n = command.ExecuteNonQuery();

                // Read straight after the insert, on the same connection and before anything else
                // writes to it, so it is the new Sessions row's id.
                current_session_id = connection.LastInsertRowId;

                string perm_name = "";
                // Maps the stored permission to a display name and the global admin flag. A value
                // outside the four members leaves perm_name empty and Globals.IsGxPAdmin
                // unchanged. A user that GxPUser has just inserted arrives here as DISABLED.
                switch (SessionUser.permission_id)
                {
                    case DispenseDb.GxPUser.Permissions.ADMIN:
                        Globals.IsGxPAdmin = true;
                        perm_name = "ADMINISTRATOR";
                        break;
                    case DispenseDb.GxPUser.Permissions.REGULAR:
                        Globals.IsGxPAdmin = false;
                        perm_name = "REGULAR";
                        break;
                    case DispenseDb.GxPUser.Permissions.REVIEWER:
                        Globals.IsGxPAdmin = false;
                        perm_name = "REVIEWER";
                        break;
                    case DispenseDb.GxPUser.Permissions.DISABLED:
                        Globals.IsGxPAdmin = false;
                        perm_name = "DISABLED";
                        break;
                }

                string description = "User " + SessionUser.user_domain + "/" + SessionUser.user_name + " with " + perm_name + " permission has been recognized.";
                // The event carries the user record from ToDictionary and is logged only after
                // current_session_id has been set.
                Event.LogGxP("USER", "USER TYPE", perm_name, description, Event.GxPTypeData("USER", SessionUser.ToDictionary()));
            }
            catch (Exception ex)
            {
                logger.Debug("Exception creating new GxP session entry");
                logger.Debug(ex.Message);
                logger.Debug(command.CommandText);
            }

            connection.Close();
        }

        /// <summary>
        /// Both outputs are false when there is no connection. Otherwise they come from the
        /// EntryInfo row that GxPEventInfo selects, with prompt_results taken from its
        /// prompt_reason column.
        /// </summary>
        public void GetEventInfo(string category, string action, string target, out bool is_consequential, out bool prompt_results)
        {
            if (connection == null)
            {
                is_consequential = false;
                prompt_results = false;
                return;
            }

            GxPEventInfo event_info = new GxPEventInfo(connection, category, action, target);

            is_consequential = event_info.is_consequential;
            prompt_results = event_info.prompt_reason;
        }

        public void EndSession()
        {
            if (!Globals.EnableGxP)
            {
                return;
            }

            // When the id was set by StartSession, that insert needed an open connection, so
            // connection is not null inside this branch.
            if (current_session_id >= 0)
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                {
                    connection.Open();
                }

                SQLiteCommand command = connection.CreateCommand();
                try
                {
                    // CURRENT_TIMESTAMP is evaluated by SQLite, so the end time comes from the
                    // database's UTC clock rather than local time.
                    command.CommandText = "UPDATE Sessions SET session_end_time=CURRENT_TIMESTAMP WHERE session_id=@session_id";
                    command.Parameters.AddWithValue("@session_id", current_session_id);
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger.Debug("Exception closing GxP session");
                    logger.Debug(ex.Message);
                    logger.Debug(command.CommandText);
                }

                connection.Close();
            }
        }

        /// <summary>
        /// May return null before a successful Initialize, or a closed connection, since every
        /// method here closes it after use.
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            return connection;
        }

        /// <summary>
        /// Reads features from an encrypted archive through
        /// Encryption.ReadEncryptedZipAndSetNewFeatures rather than from this database, passing OEM
        /// and PLATFORM through, and returns that call's result.
        /// </summary>
        public bool LoadFeaturesFromDatabase(string OEM, string PLATFORM, List<Feature> features)
        {
            string filename = "View_HP_Features.zip";
            string password = @"<FEATURES_ZIP_PASSWORD>";
            bool rv = Encryption.ReadEncryptedZipAndSetNewFeatures(filename, password, OEM, PLATFORM);

            return rv;
        }

        /// <summary>
        /// Appends one LogEntry row for the current session. run_state and run_id are taken from
        /// RunUX at the moment of the call, not from the arguments. Does nothing when GxP is off or
        /// Initialize failed, and an insert failure is only logged.
        /// </summary>
        public void CreateEntry(
            string category, string type, string target, string description, string given_reason, string value, string previous_value, string additional_data,
            bool is_consequential)
        {
            if (!Globals.EnableGxP)
            {
                return;
            }
            if (connection == null)
            {
                return;
            }

            if (connection.State == System.Data.ConnectionState.Closed)
            {
                connection.Open();
            }

            SQLiteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText = @"
                INSERT INTO LogEntry 
                   (session_id, category, type, target, 
                    description, given_reason, 
                    run_state, run_id, 
                    value, previous_value, additional_data, is_consequential) 
                VALUES(@session_id, @category, @type, @target, 
                       @description, @given_reason, 
                       @run_state, @run_id, 
                       @value, @previous_value, @additional_data, @is_consequential)";
                command.Parameters.AddWithValue("@session_id", current_session_id);
                command.Parameters.AddWithValue("@category", category);
                command.Parameters.AddWithValue("@type", type);
                command.Parameters.AddWithValue("@target", target);
                command.Parameters.AddWithValue("@description", description);
                command.Parameters.AddWithValue("@given_reason", given_reason);
                command.Parameters.AddWithValue("@value", value);
                command.Parameters.AddWithValue("@previous_value", previous_value);
                command.Parameters.AddWithValue("@additional_data", additional_data);
                command.Parameters.AddWithValue("@is_consequential", is_consequential);
                command.Parameters.AddWithValue("@run_state", RunUX.RunState.ToString());
                command.Parameters.AddWithValue("@run_id", RunUX.UniqueRunID);
                command.Prepare();
                int n = command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Debug("Exception inserting GxP log entry");
                logger.Debug(ex.Message);
                logger.Debug(command.CommandText);
            }

            connection.Close();
        }

        /// <summary>
        /// Ties the Windows account running the program to a Users row, creating that row with
        /// DISABLED permission the first time the account is seen.
        /// </summary>
        public class GxPUser
        {
            public int user_id;
            public Permissions permission_id;
            public string user_domain;
            public string user_name;
            public DateTime user_first_seen;
            public DateTime user_last_seen;

            /// <summary>
            /// The numbers match the permission_id column and are cast from it directly, so a
            /// stored number outside 1 to 4 still becomes a Permissions value with no named member.
            /// </summary>
            public enum Permissions
            {
                ADMIN = 1,
                REGULAR = 2,
                REVIEWER = 3,
                DISABLED = 4
            }

            public GxPUser(SQLiteConnection connection)
            {
                ILog logger = LogManager.GetLogger("Debug");

                // Each record constructor opens the connection by itself and closes it at the end,
                // so it works whether or not the caller left it open.
                if (connection.State == System.Data.ConnectionState.Closed)
                {
                    connection.Open();
                }
                SQLiteCommand command = connection.CreateCommand();
                try
                {
                    user_domain = Environment.UserDomainName;
                    user_name = Environment.UserName;

                    logger.Debug("GxPUser domain, name = " + user_domain + ", " + user_name);

                    bool query_done = false;
                    // Loops until a row is found. A miss inserts the account as DISABLED, and the
                    // next pass reads that new row back, so the id and first-seen date always come
                    // from the database.
                    while (!query_done)
                    {
                        // SQLite's LIKE ignores case for ASCII letters, so accounts that differ
                        // only in letter case share one row.
                        command.CommandText = "SELECT * FROM Users WHERE user_domain LIKE @user_domain AND user_name LIKE @user_name";
                        command.Parameters.AddWithValue("@user_domain", user_domain);
                        command.Parameters.AddWithValue("@user_name", user_name);

                        SQLiteDataReader reader = command.ExecuteReader();
                        if (reader.HasRows)
                        {
                            logger.Debug("GxPUser found user");

                            reader.Read();
                            user_id = Convert.ToInt32(reader["user_id"].ToString());
                            // The stored spelling replaces the Environment values, so the UPDATE
                            // below, which compares with =, matches the row even when only the
                            // case differed.
                            user_domain = reader["user_domain"].ToString();
                            user_name = reader["user_name"].ToString();
                            permission_id = (GxPUser.Permissions)Convert.ToInt32(reader["permission_id"].ToString());
                            user_first_seen = Convert.ToDateTime(reader["user_first_seen"].ToString());
                            // An empty last-seen column, as on the first visit after the insert,
                            // falls back to the current local time instead of failing the
                            // conversion.
                            if (string.IsNullOrEmpty(reader["user_last_seen"].ToString()))
                            {
                                user_last_seen = DateTime.Now;
                            }
                            else
                            {
                                user_last_seen = Convert.ToDateTime(reader["user_last_seen"].ToString());
                            }
                            reader.Close();

                            // Run after the read, so user_last_seen keeps the previous visit while
                            // the database now holds this one.
                            command.CommandText = "UPDATE Users SET user_last_seen=DATETIME('now') WHERE user_domain=@user_domain AND user_name=@user_name";
                            command.Parameters.AddWithValue("@user_domain", user_domain);
                            command.Parameters.AddWithValue("@user_name", user_name);

                            command.ExecuteNonQuery();

                            query_done = true;
                        }
                        else
                        {
                            logger.Debug("GxPUser user not found and not authorized");
                            reader.Close();

                            logger.Debug("GxPUser adding unauthorized user for record");
                            command.CommandText = " INSERT INTO Users (user_domain, user_name, permission_id) VALUES( @user_domain, @user_name, @permission)";
                            command.Parameters.AddWithValue("@user_domain", user_domain);
                            command.Parameters.AddWithValue("@user_name", user_name);
                            command.Parameters.AddWithValue("@permission", (int)GxPUser.Permissions.DISABLED);
                            command.ExecuteNonQuery();

                            query_done = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug("GxPUser Exception");
                    logger.Debug(ex.Message);
                    logger.Debug(command.CommandText);
                }

                connection.Close();
            }

            /// <summary>
            /// Feeds the GxP event data in StartSession. The permission is written as its enum
            /// name, for example DISABLED rather than 4.
            /// </summary>
            public Dictionary<string, object> ToDictionary(bool UseFluidUnits = false)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();

                dict.Add("id", user_id);
                dict.Add("user_domain", user_domain);
                dict.Add("user_name", user_name);
                dict.Add("permission", permission_id.ToString());

                return dict;
            }
        }

        /// <summary>
        /// Resolves the Devices row for the connected instrument, or for the software simulator
        /// when no device reports OK, inserting the row first if no match exists.
        /// </summary>
        public class GxPDevice
        {
            public int device_id;
            public string model_name;
            public int device_oem_id;
            public string serial_number;
            public bool is_simulator;
            public string device_id_string;
            public int max_plate_wells;
            public bool has_plate_loader;
            public bool has_static_bar;

            public GxPDevice(SQLiteConnection connection)
            {
                ILog logger = LogManager.GetLogger("Debug");

                if (connection.State == System.Data.ConnectionState.Closed)
                {
                    connection.Open();
                }
                SQLiteCommand command = connection.CreateCommand();

                // This state picks between hardware and simulator values for the fields. The
                // is_simulator column used in the queries below comes from
                // RunUX.Singleton.Simulating, not from this field.
                if (Device.State == Device.DeviceStates.OK) // Real Hardware
                {
                    logger.Debug("GxPDevice device state OK");
                    is_simulator = false;
                    // Returning here skips every query: device_id stays 0, so the session is
                    // recorded against device 0, and the connection is left open.
                    if (Device.Open(false) != (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK) // On error, disable logging
                    {
                        MessageBox.Show("Error opening device");
                        return;
                    }
                    Device.GetDeviceInfo();
                    model_name = Utils.OEMDeviceName(Device.OEMID);
                    device_oem_id = Device.OEMID;
                    // OEM ids outside 1 to 3 are stored as 0. For example, an OEMID of 5 is
                    // recorded as 0, while 2 is kept.
                    if (device_oem_id < 1 || device_oem_id > 3)
                    {
                        device_oem_id = 0;
                    }
                    serial_number = Device.SerialNumber;
                    logger.Debug("GxPDevice device name, oem, serial = " + model_name + ", " + device_oem_id + ", " + serial_number);
                }
                else
                {
                    logger.Debug("GxPDevice device state " + Device.State.ToString());

                    is_simulator = true;
                    model_name = "D100 Software Simulator";
                    device_oem_id = 2;
                    // The id is always 2 on this path, so the range check leaves it unchanged.
                    if (device_oem_id < 1 || device_oem_id > 3)
                    {
                        device_oem_id = 0;
                    }
                    serial_number = "N/A";
                    logger.Debug("GxPDevice sim device name, oem, serial = " + model_name + ", " + device_oem_id + ", " + serial_number);
                }

                try
                {
                    logger.Debug("GxPDevice querying based on model, oem, serial...");

                    command.CommandText = "SELECT COUNT(*) FROM Devices WHERE model_name LIKE @model_name AND device_oem_id=@device_oem_id AND serial_number LIKE @serial_number AND is_simulator=@is_simulator";
                    command.Parameters.AddWithValue("@model_name", model_name);
                    command.Parameters.AddWithValue("@device_oem_id", device_oem_id);
                    command.Parameters.AddWithValue("@serial_number", serial_number);
                    command.Parameters.AddWithValue("@is_simulator", RunUX.Singleton.Simulating ? 1 : 0); // this uses pretend device based on registry, doesn't connect to real hardware

                    // The match uses model, OEM id, serial and simulator flag together, so each
                    // new combination gets its own row.
                    int count = Convert.ToInt32(command.ExecuteScalar());
                    if (count == 0)
                    {
                        logger.Debug("GxPDevice no match for device in database");

                        if (Device.State == Device.DeviceStates.OK) // real hardware
                        {
                            logger.Debug("GxPDevice real device");
                            // The parameters are added again under the same names before the
                            // INSERT. On this path they are read fresh from Device, including the
                            // raw OEMID without the 0 to 3 range check.
                            command.Parameters.AddWithValue("@model_name", Utils.OEMDeviceName(Device.OEMID));
                            command.Parameters.AddWithValue("@device_oem_id", Device.OEMID);
                            command.Parameters.AddWithValue("@serial_number", Device.SerialNumber);
                            command.Parameters.AddWithValue("@is_simulator", RunUX.Singleton.Simulating ? 1 : 0);
                            command.Parameters.AddWithValue("@device_id_string", Device.ID);
                            command.Parameters.AddWithValue("@max_plate_wells", Device.MaxPlateWells);
                            command.Parameters.AddWithValue("@has_plate_loader", Device.HasPlateLoader ? 1 : 0);
                            command.Parameters.AddWithValue("@has_static_bar", Device.HasStaticBar ? 1 : 0);
                        }
                        else
                        {
                            logger.Debug("GxPDevice insert simulator device");
                            command.Parameters.AddWithValue("@model_name", model_name);
                            command.Parameters.AddWithValue("@device_oem_id", device_oem_id);
                            command.Parameters.AddWithValue("@serial_number", serial_number);
                            command.Parameters.AddWithValue("@is_simulator", RunUX.Singleton.Simulating ? 1 : 0);
                            command.Parameters.AddWithValue("@device_id_string", "N/A");
                            command.Parameters.AddWithValue("@max_plate_wells", 0);
                            command.Parameters.AddWithValue("@has_plate_loader", 0);
                            // The simulator row records a static bar but no plate loader and zero
                            // wells.
                            command.Parameters.AddWithValue("@has_static_bar", 1);
                        }

                        command.CommandText = @"
                        INSERT INTO Devices (model_name, device_oem_id, serial_number, is_simulator, device_id_string, max_plate_wells, has_plate_loader, has_static_bar)
                        VALUES(
                           @model_name, @device_oem_id, @serial_number, @is_simulator,
                           @device_id_string, @max_plate_wells, @has_plate_loader, @has_static_bar
                        )";

                        logger.Debug("GxPDevice inserting device with " + command.CommandText);

                        command.ExecuteNonQuery();
                    }

                    logger.Debug("GxPDevice re-query to get ID");
                    // Runs whether or not an insert happened, so device_id is always read back
                    // from the database. LIMIT 1 takes a single row if several match.
                    command.CommandText = "SELECT * FROM Devices WHERE model_name LIKE @model_name AND device_oem_id=@device_oem_id AND serial_number LIKE @serial_number AND is_simulator=@is_simulator LIMIT 1";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        reader.Read();
                        device_id = Convert.ToInt32(reader["device_id"].ToString());
                        model_name = reader["model_name"].ToString();
                        device_oem_id = Convert.ToInt32(reader["device_oem_id"].ToString());
                        serial_number = reader["serial_number"].ToString();
                        // Convert.ToBoolean turns the stored integer into a flag: 0 reads as false
                        // and any other value as true.
                        is_simulator = Convert.ToBoolean(reader["is_simulator"]);
                        device_id_string = reader["device_id_string"].ToString();
                        max_plate_wells = Convert.ToInt32(reader["max_plate_wells"].ToString());
                        has_plate_loader = Convert.ToBoolean(reader["has_plate_loader"]);
                        has_static_bar = Convert.ToBoolean(reader["has_static_bar"]);
                    }

                    logger.Debug("GxPDevice device id is " + device_id);
                }
                catch (Exception ex)
                {
                    logger.Debug("GxPDevice Exception");
                    logger.Debug(ex.Message);
                    logger.Debug(command.CommandText);
                }

                connection.Close();
            }
        }

        /// <summary>
        /// Finds or creates the Software row for the fixed name UnoControl with OEM id 2 and reads
        /// back its id, using the same count, insert and select steps as GxPDevice.
        /// </summary>
        public class GxPSoftware
        {
            public int software_id;
            public string software_name;
            public int software_oem_id;

            public GxPSoftware(SQLiteConnection connection)
            {
                ILog logger = LogManager.GetLogger("Debug");
                if (connection.State == System.Data.ConnectionState.Closed)
                {
                    connection.Open();
                }
                SQLiteCommand command = connection.CreateCommand();

                try
                {
                    command.CommandText = "SELECT COUNT(*) FROM Software WHERE software_name LIKE @software_name AND software_oem_id=@software_oem_id";
                    command.Parameters.AddWithValue("@software_name", "UnoControl");
                    // The id is fixed at 2, so the range check below never changes it.
                    int oem_id = 2;
                    if (oem_id < 1 || oem_id > 3)
                    {
                        oem_id = 0;
                    }
                    command.Parameters.AddWithValue("@software_oem_id", oem_id);
                    int count = Convert.ToInt32(command.ExecuteScalar());
                    if (count == 0)
                    {
                        logger.Debug("GxPSoftware didn't find entry for software, so adding it");
                        command.CommandText = @"
                        INSERT INTO Software (software_name, software_oem_id)
                        VALUES(@software_name, @software_oem_id)";
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        logger.Debug("GxPSoftware found entry for software");
                    }

                    command.CommandText = "SELECT * FROM Software WHERE software_name LIKE @software_name AND software_oem_id=@software_oem_id LIMIT 1";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        reader.Read();
                        software_id = Convert.ToInt32(reader["software_id"].ToString());
                        software_name = reader["software_name"].ToString();
                        software_oem_id = Convert.ToInt32(reader["software_oem_id"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug("GxPSoftware Exception");
                    logger.Debug(ex.Message);
                    logger.Debug(command.CommandText);
                }

                connection.Close();
            }
        }

        /// <summary>
        /// Looks up, by category, action and target, whether an event must prompt for a reason and
        /// whether it counts as consequential.
        /// </summary>
        public class GxPEventInfo
        {
            public string category, target, action;
            public bool prompt_reason;
            public bool is_consequential;

            public GxPEventInfo(
                SQLiteConnection connection,
                string _category, string _action, string _target)
            {
                ILog logger = LogManager.GetLogger("Debug");
                if (connection.State == System.Data.ConnectionState.Closed)
                {
                    connection.Open();
                }
                SQLiteCommand command = connection.CreateCommand();

                try
                {
                    // A '*' in any EntryInfo column matches every value for that part. When
                    // several rows match, the first row the reader returns is used, since there is
                    // no ORDER BY.
                    command.CommandText = @"SELECT * FROM EntryInfo 
                                            WHERE (category LIKE @category OR category='*') AND
                                                  (action LIKE @action OR action='*') AND
                                                  (target LIKE @target OR target='*')";
                    command.Parameters.AddWithValue("@category", _category);
                    command.Parameters.AddWithValue("@action", _action);
                    command.Parameters.AddWithValue("@target", _target);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // When no row matches, the column reads fail, the catch logs the error,
                        // and both flags stay false.
                        reader.Read();
                        category = _category;
                        action = _action;
                        target = _target;
                        prompt_reason = Convert.ToBoolean(reader["prompt_reason"]);
                        is_consequential = Convert.ToBoolean(reader["is_consequential"]);
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug("GxPEventInfo Exception");
                    logger.Debug(ex.Message);
                    logger.Debug(command.CommandText);
                }

                connection.Close();
            }
        }
    }

    class GxPDB
    {
    }
}
