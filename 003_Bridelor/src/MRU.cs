using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Media;

namespace Bridelor {
	/// <summary>Handler for MRU (most recently used) file menu behavior.</summary>
	internal static class MRU {
		/* ------------------------------ Data ------------------------------ */

		private static int MRUSize = 9;				// Number of things remembered; this might be controlled by options one day
        private static int MRUShowSize = 9;            // Number of things displayed

        /// <summary>
        /// Filled once by BuildMRUButtonList; calling Initialize again would append duplicate
        /// buttons.
        /// </summary>
        private static List<Button> MRUButtons = new List<Button>();               // UI
        private static Brush FileNameBrush = new SolidColorBrush(Color.FromRgb(64,64,64));
        private static Brush FilePathBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));

        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        private static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

        private static List<string> MRUItems = new List<string>();    // Files which are MRU'ed

        /* ---------------------- Ribbon/UI related ----------------- */


        private static void BuildMRUButtonList(BridelorRibbon TheRibbon)
        {
            Ribbon = TheRibbon;
            MRUButtons.Add(Ribbon.MRU0);
            MRUButtons.Add(Ribbon.MRU1);
            MRUButtons.Add(Ribbon.MRU2);
            MRUButtons.Add(Ribbon.MRU3);
            MRUButtons.Add(Ribbon.MRU4);
            MRUButtons.Add(Ribbon.MRU5);
            MRUButtons.Add(Ribbon.MRU6);
            MRUButtons.Add(Ribbon.MRU7);
            MRUButtons.Add(Ribbon.MRU8);
            // Ten buttons (MRU0 to MRU9) exist, but with MRUSize and MRUShowSize at 9 the tenth
            // always stays collapsed.
            MRUButtons.Add(Ribbon.MRU9);
        }

        private static void RefreshMRU()
        {
            if(Ribbon == null)
                return;

            Thickness NumberMargin = new Thickness(16,0,0,0);
            for (int Idx = 0; Idx < MRUButtons.Count; Idx++)
            {
                // A button shows an item only if the item exists and its index is under
                // MRUShowSize; all other buttons are collapsed.
                if (Idx < MRUItems.Count && Idx < MRUShowSize)
                {
                    Button TheButton = MRUButtons[Idx];
                    TextBlock TB = new TextBlock();
                    TB.TextTrimming = TextTrimming.CharacterEllipsis;
                    // Label is number, file name, then folder, e.g. "1  run.xml    C:\Protocols"
                    // for "C:\Protocols\run.xml".
                    Run TR = new Run((Idx + 1).ToString());
                    TR.Foreground = FilePathBrush;
                    TB.Inlines.Add(TR);
                    TR = new Run("  " + Path.GetFileName(MRUItems[Idx]));
                    TR.Foreground = FileNameBrush;
                    TB.Inlines.Add(TR);
                    TR = new Run("    " + Path.GetDirectoryName(MRUItems[Idx]));
                    TR.Foreground = FilePathBrush;
                    TB.Inlines.Add(TR);
                    TheButton.Content = TB;
                    TheButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                    TheButton.ToolTip = MRUItems[Idx];
                    // Tag holds the list index that Clicked passes to LoadMRUItem.
                    TheButton.Tag = Idx;
                    TheButton.Visibility = Visibility.Visible;
                }
                else
                    MRUButtons[Idx].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Called from Globals when the ribbon exists
        /// </summary>
        static BridelorRibbon Ribbon;
        public static void Initialize(BridelorRibbon TheRibbon)
        {
            BuildMRUButtonList(TheRibbon);
            TrimAndRefresh();
        }

        private static void TrimMRU()
        {
            // Drops the oldest entries from the end until at most MRUSize remain.
            while (MRUItems.Count > MRUSize)
                MRUItems.RemoveAt(MRUItems.Count - 1);
        }

        /// <summary>
        /// Refresh list of most recently used protocol file menu items
        /// </summary>
        private static void TrimAndRefresh()
        {
            TrimMRU();
            RefreshMRU();
        }

        /// <summary>
        /// add a protocol name to the top of the MRU list
        /// </summary>
        /// <param name="FullPath">full path file name of protocol</param>
        public static void AddToMRU(string FullPath)
        {
            // If it exists in the middle, move it up
            for (int Idx = 0; Idx < MRUItems.Count; Idx++)
                if (string.Compare(MRUItems[Idx], FullPath, true) == 0)
                {
                    // An entry already at the top needs no change, reorder or persist.
                    if (Idx > 0)
                    {
                        MRUItems.RemoveAt(Idx);
                        // The new spelling of the path replaces the stored one.
                        MRUItems.Insert(0, FullPath);
                        TrimAndRefresh();
                        Persist.PersistentValuesChanged();
                    }
                    return;
                }

            // If we get here it doesn't exist
            MRUItems.Insert(0, FullPath);
            TrimAndRefresh();
            Persist.PersistentValuesChanged();
        }

        /// <summary>
        /// Open a protocol from the MRU list based on item index
        /// </summary>
        /// <param name="Idx"></param>
        /// <returns></returns>
        private static bool LoadMRUItem(int idx)
        {
            if (idx < 0 || idx >= MRUItems.Count)
                return false;

            string s = MRUItems[idx];
            // Reopening the current protocol asks about reverting; any other file first offers to
            // save current changes. Either prompt returning true cancels the load.
            if (s == Globals.CurrentProtocol.FilePath)
            {
                if (Protocol.CheckForNoRevert())
                    return true;
            }
            else
            {
                if (Protocol.PromptAndSaveIfNeeded(false, false, "on loading protocol from file"))
                    return true;
            }

            Protocol.OpenProtocol(s);
            return true;
        }

        /// <summary>
        /// one MRU button was clicked
        /// </summary>
        /// <param name="Tag"></param>
        public static void Clicked(object Tag)
        {
            // Only int tags, set by RefreshMRU, are acted on.
            if (Tag.GetType() != typeof(int))
                return;
            LoadMRUItem((int)Tag);
        }

        /// <summary>
        /// process key down for possible launch of one of the popup list items
        /// </summary>
        /// <returns>true if handled</returns>
        public static bool KeyDown(KeyEventArgs e)
        {
            // Digits work bare or with Alt; Alt makes WPF report Key.System, so the real key comes
            // from SystemKey.
            if (Keyboard.Modifiers != ModifierKeys.None && Keyboard.Modifiers != ModifierKeys.Alt)
                return false;
            Key Key = e.Key == Key.System ? e.SystemKey : e.Key;
            if ((Key >= Key.D0 && Key <= Key.D9) || (Key >= Key.NumPad0 && Key <= Key.NumPad9))
            {
                // Keys 1 to 9 open items 0 to 8 and key 0 maps to 10, item 9; NumPad keys fall
                // outside 0 to 9 on the first subtraction and are recomputed.
                int idx = ((int)Key) - ((int)Key.D0);
                if (idx < 0 || idx > 9)
                    idx = ((int)Key) - ((int)Key.NumPad0);
                if (idx == 0)
                    idx = 10;
                return LoadMRUItem(idx - 1);
            }
            return false;
        }

        /* ---------------------- Persistance Load/Save ---------------------- */

        /// <summary>
        /// Called to read MRU info from persistance XML file.
        /// </summary>
        /// <param name="Nav"></param>
        public static void ParseAttributesAndElements(XPathNavigator nav)
        {
            // Blank entries from the file are skipped; items are appended in file order, so
            // ReadFromXML on a non-empty list adds to it.
            if(string.IsNullOrWhiteSpace(nav.Value))
                return;
            MRUItems.Add(nav.Value);
        }
        public static void ReadFromXML(XPathNavigator nav)
        {
            XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
            TrimAndRefresh();
        }

        /// <summary>
        /// Called to save from MRU info into the persistance XML file.
        /// </summary>
        public static void WriteToXML(XmlWriter writer)
        {
            writer.WriteStartElement("MRU");
            for (int idx = 0; idx < MRUItems.Count; idx++)
                writer.WriteElementString("Item" + idx.ToString(), MRUItems[idx]);
            writer.WriteEndElement();
        }
    }
}
