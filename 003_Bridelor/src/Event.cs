/*
 * String tags and a small log4net wrapper that writes pipe-separated lines to two named loggers.
 * Callers pass a category, a type or action, content and extra text, usually taken from the
 * constants below. LogEvent and LogTrace both pass through LogFormatted, which turns null into
 * empty text, trims trailing line breaks and joins the four fields with DIVIDER. LogGxP and
 * LogErrorEvent rearrange their arguments and then call LogEvent. GxPTypeData builds the
 * type/version/data dictionary shape for GxP payloads and does no logging itself.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Xfinium.Pdf;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// The constants are plain strings, and several names share one value: RUN, START, CANCEL,
    /// ABORT and PROMPT each appear in more than one group. Code that compares a logged or received
    /// string can see only the value, never which constant produced it.
    /// </summary>
    static class Event
    {
        //general
        public const string DEVICE = "DEVICE";
        /// <summary>
        /// Some short names hold longer text. VER writes "VERSION", while VERSION_TYPE further down
        /// writes "VER", so the two must not be swapped when matching log text.
        /// </summary>
        public const string SW = "SOFTWARE";
        public const string RUN = "RUN";
        public const string SUPPLY = "SUPPLY";
        public const string VER = "VERSION";
        public const string ERR = "ERR";
        public const string INFO = "INFO";
        public const string SETUP = "SETUP";
        public const string START = "START";
        public const string INCOMPLETE = "INCOMPLETE";
        public const string END = "END";
        public const string YES = "YES";
        public const string NO = "NO";
        public const string LOCK = "LOCK";
        public const string UNLOCK = "UNLOCK";
        public const string NEEDED = "NEEDED";
        public const string NO_DEVICE = "NO_DEVICE";
        public const string NEW = "NEW";
        public const string RESUME = "RESUME";
        public const string ABORT = "ABORT";
        public const string CANCEL = "CANCEL";
        public const string CHECK = "CHECK"; //used during deionize check

        //end result
        public const string END_USER_ABORT = "USER_ABORT";
        /// <summary>
        /// The end-result values drop the END_ prefix of their names, so a log search for a user
        /// abort must look for USER_ABORT.
        /// </summary>
        public const string END_CELL_TIMEOUT = "CELL_TIMEOUT";
        public const string END_CELL_CLOG = "CELL_CLOG";
        public const string END_OUT_OF_FLUID = "OUT_OF_FLUID";


        //dispenser sim constants
        public const string ALL = "ALL";
        /// <summary>
        /// FAIL here and GXP_TARGET_FAIL both hold "FAIL".
        /// </summary>
        public const string GOOD = "GOOD";
        public const string FAIL = "FAIL";
        public const string NO_ID = "NO_ID";
        public const string UNSUPPORTED = "UNSUPPORTED";
        public const string WRONG_TYPE = "WRONG_TYPE";
        public const string NO_GOOD_HEADS = "NO_GOOD_HEADS";

        //error lookup hash
        public const string BUILD = "BUILD";
        /// <summary>
        /// Each name in this group is spelled the same as its value.
        /// </summary>
        public const string NOTE = "NOTE";
        public const string DLL = "DLL";
        public const string TIMEZONE = "TIMEZONE";
        public const string START_TIME = "START_TIME";
        public const string FEATURE = "FEATURE";
        public const string PROMPT = "PROMPT";
        public const string LOADED = "LOADED";
        public const string SKIPPED = "SKIPPED";
        public const string PLATE = "PLATE";
        public const string CASSETTE = "CASSETTE";
        public const string FLUID = "FLUID";
        public const string FIRMWARE = "FIRMWARE";
        public const string CONFIG = "CONFIG";
        public const string FILE_OPEN = "FILE_OPEN";
        public const string FILE_SAVE = "FILE_SAVE";
        public const string STAGE = "STAGE";

        //stages
        public const string STAGE_CASSETTE_LOAD = "CASSETTE_LOAD";
        /// <summary>
        /// Each stage value is its name without the STAGE_ prefix; for example, STAGE_HOME writes
        /// "HOME".
        /// </summary>
        public const string STAGE_HOME = "HOME";
        public const string STAGE_DEIONIZE = "DEIONIZE";

        //NEW
        public const string APP_TYPE = "APP";
        /// <summary>
        /// Most _TYPE codes are short forms. LOADED_TYPE and SKIPPED_TYPE write "LOAD" and "SKIP",
        /// unlike LOADED and SKIPPED above, which write the full words.
        /// </summary>
        public const string VERSION_TYPE = "VER"; //this sims vers_type
        public const string UPDATE_TYPE = "UPD";
        public const string SUSPEND_TYPE = "PSE"; //pause/suspend
        public const string ID_TYPE = "ID"; //cassette_id
        public const string STATE_TYPE = "STATE"; //device state SIM__devstate
        public const string PROTOCOL_TYPE = "PROT"; //protocol id
        public const string DISPENSE_TYPE = "DISP"; //all XYs for the one cassette force fire
        public const string PERCENT_TYPE = "PCT";   //percent of backfill
        public const string FILLED_TYPE = "FILL"; //percent of cell well filled
        public const string LOADED_TYPE = "LOAD";
        public const string SKIPPED_TYPE = "SKIP";
        public const string ACCESS_LEVEL = "ACCESS_LEVEL";
        public const string THREAD_TYPE = "THREAD"; //added for file save thread working direction
        public const string OEM = "OEM"; //OEM type


        //GxP Event constants OEM_VENDER, GARLARIO_GXP
        public const string SERIAL_NUMBER = "SERIAL_NUMBER";//serial number for instrument    
        /// <summary>
        /// GXP_GXP_FILE contains a space ("GXP FILE"), as do many values in the groups that follow,
        /// so a line split on whitespace does not keep these values as single tokens.
        /// </summary>
        public const string GXP_APPLICATION = "APPLICATION";
        public const string GXP_DISPENSING = "DISPENSING";
        public const string GXP_USER = "USER";
        public const string GXP_FILE = "FILE";
        public const string GXP_GXP_FILE = "GXP FILE";
        public const string GXP_INSTRUMENT = "INSTRUMENT";
        public const string GXP_PROTOCOL = "PROTOCOL";
        public const string GXP_SETTINGS = "SETTINGS";

        /// <summary>
        /// Multi-word actions such as GXP_ACTION_SAVE_AS keep a space, not an underscore, in the
        /// written text.
        /// </summary>
        public const string GXP_ACTION_CREATE = "CREATE";
        public const string GXP_ACTION_REPLICATE = "REPLICATE";
        public const string GXP_ACTION_DILUTE = "DILUTE";
        public const string GXP_ACTION_LOAD = "LOAD";
        public const string GXP_ACTION_SAVE = "SAVE";
        public const string GXP_ACTION_SAVE_AS = "SAVE AS";
        public const string GXP_ACTION_NO_SAVE = "NO SAVE";
        public const string GXP_ACTION_OVERWRITE = "OVERWRITE";
        public const string GXP_ACTION_CLEAR = "CLEAR";
        public const string GXP_ACTION_MODIFY = "MODIFY";
        public const string GXP_ACTION_DELETE = "DELETE";
        public const string GXP_ACTION_UNDO = "UNDO";
        public const string GXP_ACTION_CUT = "CUT";
        public const string GXP_ACTION_COPY = "COPY";
        public const string GXP_ACTION_PASTE = "PASTE";
        public const string GXP_ACTION_DISPENSE = "DISPENSE";
        public const string GXP_ACTION_RUN = "RUN";
        public const string GXP_ACTION_PAUSE = "PAUSE";
        public const string GXP_ACTION_CANCEL = "CANCEL";
        public const string GXP_ACTION_START = "START";
        public const string GXP_ACTION_COMPLETE = "COMPLETE";
        public const string GXP_ACTION_INITIATE = "INITIATE";
        public const string GXP_ACTION_SIMULATE = "SIMULATE";
        public const string GXP_ACTION_CONTINUE = "CONTINUE";
        public const string GXP_ACTION_ABORT = "ABORT";
        public const string GXP_ACTION_ACTION = "ACTION";
        public const string GXP_ACTION_PROMPT = "PROMPT";
        public const string GXP_ACTION_SKIP = "SKIP";
        public const string GXP_ACTION_RESPOND = "RESPOND";
        public const string GXP_ACTION_UPDATE = "UPDATE";
        public const string GXP_ACTION_INFORMATION = "INFORMATION";
        public const string GXP_ACTION_IMPORT = "IMPORT";
        public const string GXP_ACTION_INVALID = "INVALID";
        public const string GXP_ACTION_GXP = "GXP";
        public const string GXP_ACTION_STARTUP = "STARTUP";
        public const string GXP_ACTION_SHUTDOWN = "SHUTDOWN";
        public const string GXP_ACTION_DETECTION = "DETECTION";
        public const string GXP_ACTION_USERTYPE = "USER TYPE";
        public const string GXP_ACTION_SET_PERMISSION = "SET PERMISSION";
        public const string GXP_ACTION_ACCESSDENIED = "ACCESS DENIED";

        //Target Constant
        public const string GXP_TARGET_USER_ADMIN = "ADMINISTRATOR";
        /// <summary>
        /// Target values name what an action touched, including user roles and states such as
        /// ENABLE or PAUSE. GXP_TARGET_DISPENSE writes "DISPENSING", the same text as
        /// GXP_DISPENSING.
        /// </summary>
        public const string GXP_TARGET_USER_REGULAR = "REGULAR";
        public const string GXP_TARGET_USER_REVIEWER = "REVIEWER";
        public const string GXP_TARGET_USER_DISABLED = "DISABLED";
        public const string GXP_TARGET_USER = "USER";
        public const string GXP_TARGET_DEVICE = "DEVICE";
        public const string GXP_TARGET_FLUID = "FLUID";
        public const string GXP_TARGET_CONFIGURATION = "CONFIGURATION";
        public const string GXP_TARGET_CELLS = "CELLS";
        public const string GXP_TARGET_DILUTION = "DILUTION";
        public const string GXP_TARGET_CASSETTE = "CASSETTE";
        public const string GXP_TARGET_PLATE = "PLATE";
        public const string GXP_TARGET_PLATEHEIGHT = "PLATE HEIGHT";
        public const string GXP_TARGET_PROTOCOL = "PROTOCOL";
        public const string GXP_TARGET_DATA = "DATA";
        public const string GXP_TARGET_BACKFILL = "BACKFILL";
        public const string GXP_TARGET_WELL = "WELL";
        public const string GXP_TARGET_WELL_FLUID = "WELL FLUID";
        public const string GXP_TARGET_RANDOMIZATION = "RANDOMIZATION";
        public const string GXP_TARGET_FIRMWARE = "FIRMWARE";
        public const string GXP_TARGET_RUN = "RUN";
        public const string GXP_TARGET_REQUEST_EXIT = "REQUEST EXIT";
        public const string GXP_TARGET_EXIT = "EXIT";
        public const string GXP_TARGET_DISABLE = "DISABLE";
        public const string GXP_TARGET_ENABLE = "ENABLE";
        public const string GXP_TARGET_DISPENSE = "DISPENSING";
        public const string GXP_TARGET_RESUME = "RESUME";
        public const string GXP_TARGET_PAUSE = "PAUSE";
        public const string GXP_TARGET_RETRY = "RETRY";
        public const string GXP_TARGET_REPORT = "REPORT";
        public const string GXP_TARGET_NORMALIZATION = "NORMALIZATION";
        public const string GXP_TARGET_NORMALIZATION_GROUP = "NORMALIZATION GROUP";

        /// <summary>
        /// GXP_TARGET_APP shares the value "APP" with APP_TYPE.
        /// </summary>
        public const string GXP_TARGET_SUCCESS = "SUCCESS";
        public const string GXP_TARGET_FAIL = "FAIL";
        public const string GXP_TARGET_APP = "APP";
        public const string GXP_TARGET_ACTION = "ACTION";
        public const string GXP_TARGET_NULL = "";

        //Data Constant
        public const string GXP_DATA_CASSETTE = "CASSETTE";
        /// <summary>
        /// As with actions, multi-word data kinds keep spaces, as in "FLUID LIST".
        /// </summary>
        public const string GXP_DATA_FLUID = "FLUID";
        public const string GXP_DATA_FLUID_LIST = "FLUID LIST";
        public const string GXP_DATA_PLATE = "PLATE";
        public const string GXP_DATA_PLATE_LIST = "PLATE LIST";
        public const string GXP_DATA_WELL = "WELL";
        public const string GXP_DATA_WELL_LIST = "WELL LIST";
        public const string GXP_DATA_FLUID_UNDO = "FLUID UNDO";
        public const string GXP_DATA_PROTOCOL = "PROTOCOL";
        public const string GXP_DATA_PROTOCOL_METADATA = "PROTOCOL METADATA";
        public const string GXP_DATA_WIZARD = "WIZARD";
        public const string GXP_DATA_DEVICE = "DEVICE`";
        public const string GXP_DATA_SPLIT = "SPLIT";
        public const string GXP_DATA_SUBSPLIT = "SUBSPLIT";
        public const string GXP_DATA_SETTINGS = "SETTINGS";
        public const string GXP_DATA_APPLICATION = "APPLICATION";
        public const string GXP_DATA_REPORT = "REPORT";
        public const string GXP_DATA_EXCEPTION = "EXCEPTION";
        public const string GXP_DATA_USER = "USER";


        /// <summary>
        /// DIVIDER separates the fields of every formatted line. A field whose own text contains
        /// "|" produces extra columns for anyone who splits the line on it.
        /// </summary>
        public const string DIVIDER = "|";
        public static bool InitializeGxP()
        {
            return true;
        }

        public static void CloseGxP()
        {

        }

        /// <summary>
        /// Outward facing logging method. This method is the bottleneck for all logging calls, thereby
        /// easing the burden of adding GxP conditions to logging.
        /// </summary>
        /// <param name="category">Category of the event (see constants in this 
        /// provider)</param>
        /// <param name="action">Action of the event (see constants in this 
        /// provider)</param>
        /// <param name="target">The object/item affected by this action (see constants
        /// in this provider)</param>
        /// <param name="description">Event description.</param>
        /// <param name="value">Dictionary of values of the event.</param>
        /// <param name="additional_data">Dictionary of any additional data (optional).</param>
        /// <param name="logEvent">specify whether to log into event log, need to send the trace as
        /// accompanying data if logging event log (optional).</param>
        public static void LogGxP(string category, string action, string target, string description = null,
            Dictionary<string, object> value = null, Dictionary<string, object> previous_value = null,
            Dictionary<string, object> additional_data = null, bool logEvent = true)
        {

            // The GxP arguments map onto LogEvent as follows: category stays category, action
            // becomes type, target becomes content and description becomes the last field. For
            // example, ("USER", "CREATE", "USER", "added") is written as USER|CREATE|USER|added.
            // When logEvent is false, the method writes nothing.
            if (logEvent)
            {
                LogEvent(category, action, target, description);
            }

               
        }

        /// <summary>
        /// Format for GxP Type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GxPTypeData(string type, Dictionary<string, object> data, string version = "")
        {
            // Builds a fresh dictionary with the three keys "type", "version" and "data". The
            // caller's data dictionary is stored as the same reference, so later edits to it show
            // up in the result.
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("type", type);
            result.Add("version", version);
            result.Add("data", data);
            return result;
        }

        /// <summary>
        /// Format for GxP Type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data_list"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GxPTypeData(string type, List<Dictionary<string, object>> data_list, string version = "")
        {
            // Same shape as the single-dictionary overload, but with a list under "data". The
            // compiler picks the overload from the argument's compile-time type, so passing a bare
            // null as the data is ambiguous and does not compile.
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("type", type);
            result.Add("version", version);
            result.Add("data", data_list);
            return result;
        }


        /// <summary>
        /// To log for trace.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="category"></param>
        /// <param name="type"></param>
        /// <param name="content"></param>
        /// <param name="more"></param>
        private static readonly log4net.ILog event_logger = log4net.LogManager.GetLogger("Event");
        /// <summary>
        /// Two loggers looked up by the names "Event" and "Trace". The log4net configuration
        /// decides where each name's lines go, and LogEvent and LogTrace choose between them.
        /// </summary>
        private static readonly log4net.ILog trace_logger = log4net.LogManager.GetLogger("Trace");
        /// <summary>
        /// Null fields become empty, and only trailing carriage returns and line feeds are removed.
        /// Leading text, spaces and inner line breaks stay, so a multi-line field still breaks the
        /// one-line layout.
        /// </summary>
        private static void LogFormatted(log4net.ILog logger, string category, string type, string content = "", string more = "")
        {

            //Trims extra white spaces
            category = (category ?? "").TrimEnd('\n', '\r');
            type = (type ?? "").TrimEnd('\n', '\r');
            content = (content ?? "").TrimEnd('\n', '\r');
            more = (more ?? "").TrimEnd('\n', '\r');

            // All four fields are written even when empty, so the column count stays fixed:
            // ("RUN", "START", null, "") gives RUN|START||.
            String logMsg = category + DIVIDER + type + DIVIDER + content + DIVIDER + more;

            // The message is passed as a format argument rather than as the format string, so
            // braces inside the logged text are not read as placeholders. It is written at Info
            // level.
            logger.InfoFormat("{0}", logMsg);
        }

        public static void LogTrace(string event_category, string event_type, string event_content = "", string event_more = "")
        {
            // Uses the same line layout as LogEvent but sends it to the "Trace" logger.
            LogFormatted(trace_logger, event_category, event_type, event_content, event_more);
        }

        public static void LogEvent(string event_category, string event_type, string event_content = "", string event_more = "")
        {
            LogFormatted(event_logger, event_category, event_type, event_content, event_more);
        }

        /// <summary>
        /// Wrapper call to format error code and title for log.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="err_id"></param>
        /// <param name="err_title"></param>
        /// <param name="err_message"></param>
        public static void LogErrorEvent(string category, string err_id, string err_title, string err_message)
        {
            // err_title and err_message are joined with DIVIDER into the last field, giving five
            // columns: ("CASSETTE", "E12", "Load failed", "Timeout") writes CASSETTE|ERR|E12|Load
            // failed|Timeout. Trimming happens after the join, so only the message's trailing line
            // breaks are removed and any in the title stay.
            LogEvent(category, Event.ERR, err_id, err_title + DIVIDER + err_message);
        }

        private static string CombineErrCode(string error_id, string content)
        {
            // A null or whitespace-only id drops the ERR prefix. ("E12", "jam") gives ERR|E12|jam,
            // while (" ", "jam") gives |jam with a leading DIVIDER.
            if (string.IsNullOrWhiteSpace(error_id))
                return DIVIDER + content;
            else
                return Event.ERR + DIVIDER + error_id + DIVIDER + content;
        }

    }
}
