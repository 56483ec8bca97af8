using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Bridelor
{
    /// <summary>
    /// Controls obscuring of the main window or the "ObscureGrid" element in methods etc. Used to prevent user interation (and crashing) during long running timegaps.
    /// </summary>
    public static class Obscure
    {
        #region Definition: better version (or will we ever get a new main window look?)

        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        private const string MessageIDBase = "ObscureBar.";

        // Key is FrameworkElement that is parent,  value is everything else (ObscureWindow)
        static Dictionary<FrameworkElement, ObscureWindow> WindowList = new Dictionary<FrameworkElement, ObscureWindow>();

        // Each entry has the ID of the message, the message and the parent chaining info
        static List<ObscureMessage> MessageList = new List<ObscureMessage>();

        /// <summary>
        /// Begin a new obscurebar identified with this ID. Can use Obscurebar.Update with this ID.
        /// Can supply a string (which is a UI key!) to show a message; which supersedes previous messages currently displayed.
        /// You can also supply a parent FrameworkElement to allow stacking of messages in relation to "parent". By default this is the main window.
        /// It is highly recommended that the ID be random/unique and NOT the object itself. Addressing "Parent" seems to be more easily abused.
        /// </summary>
        /// <param name="MessageText"></param>
        /// <param name="Parent"></param>
        /// <returns></returns>
        public static int Begin(string MessageText = null, FrameworkElement Parent = null, bool OnlyIfAlreadyObscured = false)
        {
            // Generated IDs are negative, keeping them apart from fixed OBID values.
            int ID = NewID();
            return Begin(ID, MessageText, Parent, OnlyIfAlreadyObscured);
        }

        /// <summary>
        /// As above but use fixed int (enum) ids
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="MessageText"></param>
        /// <param name="Parent"></param>
        /// <param name="OnlyIfAlreadyObscured"></param>
        /// <returns></returns>
        public static int Begin(OBID ID, string MessageText = null, FrameworkElement Parent = null, bool OnlyIfAlreadyObscured = false)
        {
            return Begin((int)ID, MessageText, Parent, OnlyIfAlreadyObscured);
        }

        /// <summary>
        /// Implementation after conversion from OBID
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="MessageText"></param>
        /// <param name="Parent"></param>
        /// <param name="OnlyIfAlreadyObscured"></param>
        /// <returns></returns>
        private static int Begin(int ID, string MessageText, FrameworkElement Parent, bool OnlyIfAlreadyObscured)
        {
            string log = "";

            // Inherit main window obscure start
            bool IsMain = FixParent(ref Parent);

            // Check for a currently shown message window
            ObscureWindow OW;
            // One ObscureWindow exists per parent; messages for that parent share it and stack in
            // MessageList.
            WindowList.TryGetValue(Parent, out OW);
            log = $"Obscure.Begin {ID}";
            if (IsMain)
                log += " (main)";
            log += OW == null ? " (new win)" : " (existing win)";
            if (!string.IsNullOrEmpty(MessageText))
                log += " --> " + MessageText;

            // With OnlyIfAlreadyObscured and no window yet, nothing is registered, yet the ID is
            // still returned; End on it then does nothing.
            if (OnlyIfAlreadyObscured && OW == null)
                return ID;

            // ensure id does not exist already
            if (Find(ID) != null)
            {
                log = $"Obscure.Begin but ID {ID} already exists";
                logger.Warn(log);
                return ID;
            }

            // No window for this parent. Create it now
            if (OW == null)
            {
                // Create new window for this Parent. Generate a message ID and ensure this doesn't exist already.
                string MessageID = null;
                int x = 1;
                // Picks the first free message ID of the form "ObscureBar.N", e.g. "ObscureBar.1"
                // when no window exists.
                while (Find(MessageID = $"{MessageIDBase}{x++}") != null)
                    ;

                // Now actually create it
                Message ObscureWindow = Message.CreateObscureWindow(MessageID, Parent);
                if (ObscureWindow == null)
                {
                    log = $"Message window {ID} could not be created (ID exists?)";
                    logger.Warn(log);
                    return ID;
                }

                // Add "ObscureWindow" entry for Parent
                OW = new ObscureWindow(MessageID, ObscureWindow, IsMain);
                WindowList.Add(Parent, OW);

                // Extra main-window handling runs only when the main window's obscure is first
                // created; End undoes it only when that window closes.
                if (IsMain)
                    Utils.ObscureMainWindowSpecific(); 
            }

            // Add "ObscureMessage" entry for message for Parent
            ObscureMessage OM = new ObscureMessage(ID, Parent, MessageText);
            MessageList.Add(OM);

            // Update what's shown (if the new message is empty, this SHOULDNT actually happen!)
            UpdateMessage(Parent, out OW, OM);  // will do nothing if window not exists
            return ID;
        }


        /// <summary>
        /// Update message for the BeginX.
        /// </summary>
        public static void SetMessage(OBID ID, string MessageText)
        {
            SetMessage((int)ID, MessageText);
        }

        public static void SetMessage(int ID, string MessageText)
        {
            ObscureMessage OM = Find(ID);
            if (OM == null)
                return;

            // Set message for this object
            OM.MessageText = MessageText;

            // Now update what's shown for this window, the window that contains this message.
            ObscureWindow OW;
            UpdateMessage(OM.Parent, out OW, OM);   // will do nothing if window not exists
        }

        /// <summary>
        /// End the obscurebar across everything identified with this ID.
        /// </summary>
        /// <param name="ID"></param>
        public static void End(OBID ID)
        {
            End((int)ID);
        }

        public static void End(int ID)
        {
            ObscureMessage OM = Find(ID);
            if (OM == null)
                return;
            string log = "Obscure.End " + ID;

            // Remove it. This will refresh whatever ObscureWindow is being shown for this parent.
            MessageList.Remove(OM);

            // Check if the window for this parent should disappear now
            ObscureWindow OW;
            // UpdateMessage returns false when no message for this parent remains, which is when
            // the window closes.
            if (!UpdateMessage(OM.Parent, out OW, null, true) && OW != null)
            {
                Message.CloseObscureWindow(OW.MessageID);

                // end obscure
                WindowList.Remove(OM.Parent);

                if (OW.IsMain)
                    Utils.RevealMainWindowSpecific();

                log += " (close win)";  // happens at the very end
            }
        }

        /// <summary>
        /// Remove all obscures for the main window and close up
        /// </summary>
        public static void EndAll()
        {
            // This shouldn't happen but during dev etc it does. Just keep ending because there is a prbolem with obscure bar handling it seems
            while(MessageList.Count > 0)
            {
                int count = MessageList.Count;
                try
                {
                    End(MessageList[0].ID);
                }
                catch { }
                // Break when the count did not drop, as with an exception or an entry End could
                // not remove.
                if (MessageList.Count >= count) break;
            }
            MessageList.Clear();
        }

        public static bool IsObscured(FrameworkElement Parent = null)
        {
            FixParent(ref Parent);
            return WindowList.ContainsKey(Parent);
        }

        #endregion Definition: better version

        #region Implementation

        /// <summary>
        /// Set parent to MainWindow.ObscureGrid if required
        /// </summary>
        /// <param name="Parent"></param>
        /// <returns></returns>
        private static bool FixParent(ref FrameworkElement Parent)
        {
            // A null parent means the main window's ObscureGrid; the return value tells whether
            // the main window is meant.
            if (Parent == null)
                Parent = Globals.MainWindow.ObscureGrid;

            // true if main window obscure requested
            return Parent == Globals.MainWindow.ObscureGrid;
        }

        // Find the currently shown message window for a parent and update the message it contains.
        // Update the message via layers of parents. This means the most recently begun obscurer for that parent or a child
        // with messages is shown
        // Pass out the obscure window in case we are just about to close it
        // Return true if currently shown, false
        private static bool UpdateMessage(FrameworkElement Parent, out ObscureWindow ow, ObscureMessage Expected = null, bool Ending = false)
        {
            if (!WindowList.TryGetValue(Parent, out ow))
                return false;

            // log message and also if we are ending an obscure -- if the message getting cleared is actually the one we are ending
            string log = (Ending ? "Obscure.End" : "ObscureUpdateMessage") + " message ACTUAL " + (ow.IsMain ? "(main) " : "") + "--> ";

            bool Found = false, Set = false, EndingMatched = false;

            // Find that last added message to the list that has a message for this window y walking backwards
            for (int idx = MessageList.Count - 1; idx >= 0; idx--)
            {
                ObscureMessage OM = MessageList[idx];
                if (OM.Parent == Parent)
                {
                    Found = true;
                    if (!string.IsNullOrEmpty(OM.MessageText))
                    {
                        Message.SetObscureMessage(ow.MessageWindow, OM.MessageText);
                        log += OM.MessageText;
                        Set = true;

                        // if message we are showing is the message we are ending...
                        EndingMatched = OM == Expected;
                        break;
                    }
                }
            }

            // There is an entry for this window in the list but none has a message
            if (Found && !Set)
            {
                Message.SetObscureMessage(ow.MessageWindow, null);
                log += "(no message)"; // Shouldn't really happen if we control begin
            }

            return Found;
        }

        // may return null
        static private ObscureWindow Find(string FindMessageID)
        {
            foreach (KeyValuePair<FrameworkElement, ObscureWindow> Pair in WindowList)
            {
                if (Pair.Value.MessageID == FindMessageID)
                    return Pair.Value;
            }
            return null;
        }

        // Return null if not found
        static private ObscureMessage Find(int FindID)
        {
            for (int idx = 0; idx < MessageList.Count; idx++)
            {
                if (MessageList[idx].ID == FindID)
                    return MessageList[idx];
            }
            return null;
        }

        /// <summary>
        /// Generate an ID for a BeginX but start at -1 and then use negative numbers.
        /// This a) allows to return a valid UI string key. b) Allows the int to be mashalled between Canada/Engine
        /// c) ensures the same MSB errors are not thrown for a so we can see multiple obscure bar errors
        /// </summary>
        static private int NewID()
        {
            // Returns the first negative ID not in use: -1, then -2 and so on.
            int id = -1;
            while (Find(id) != null) id--;
            return id;
        }


        #endregion Implementation
    }

    [DebuggerDisplay("IsMain={IsMain}")]
    public class ObscureWindow
    {
        public bool IsMain;
        public string MessageID;
        public Message MessageWindow;

        public ObscureWindow(string MessageID, Message MessageWindow, bool IsMain)
        {
            this.IsMain = IsMain;
            this.MessageID = MessageID;
            this.MessageWindow = MessageWindow;
        }
    }

    [DebuggerDisplay("{ID}")]
    public class ObscureMessage
    {
        public int ID;
        public FrameworkElement Parent;
        public string MessageText;

        public ObscureMessage(int ID, FrameworkElement Parent, string MessageText)
        {
            this.ID = ID;
            this.Parent = Parent;
            this.MessageText = MessageText;
        }
    }
}
