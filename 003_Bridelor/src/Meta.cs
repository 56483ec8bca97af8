using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

using log4net;

namespace Bridelor
{
    /// <summary>
    /// Meta objects are simply annotations at the plate or well level that
    /// clients create.  They can be used for anything.  
    /// 
    /// Objects reference each other with ID integers
    /// so that the core doesn't need to know anything about the client(s).
    /// 
    /// Rendering of this information is up to the client.
    /// 
    /// A Meta is always assigned a Protocol-Level ID after being created,
    /// and that ID ordinal is unchanging with each Protocol session (although
    /// serialization/deserialization Protocol methods handle changes as well).
    /// 
    /// Meta objects are immutable except for the ID.
    /// </summary>
    public abstract class Meta
    {
        protected const string XML_ID = "ID";
        protected const string XML_VALUE = "Value";

        public int ID { get; protected set; } // should NEVER write -1

        static ILog logger = LogManager.GetLogger("Debug");

        public Meta(int ID = -1) { this.ID = ID; }

        public void SetID(int ID) { this.ID = ID; }

        // drops IDs of metas that don't exist; returns false if none are left
        public static bool HasMetaData(Protocol protocol, List<int> MetaDataIDs)
        {
            if (MetaDataIDs == null || MetaDataIDs.Count < 1)
            {
                return false;
            }
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = MetaDataIDs.Count - 1; i >= 0; i--)
            {
                if (!protocol.MetaExists(MetaDataIDs[i]))
                {
                    MetaDataIDs.RemoveAt(i); // residual from 4.2.x, IDK what to do about this condition
                }
            }
            return MetaDataIDs.Count > 0;
        }

        // return the metas that exist; IDs of missing metas are dropped
        public static List<Meta> MetaDataList(Protocol protocol, List<int> MetaDataIDs)
        {
            var metas = new List<Meta>();
            if (MetaDataIDs == null || MetaDataIDs.Count < 1)
            {
                return metas;
            }
            // Walks backwards so RemoveAt is safe; inserting at the front keeps the metas in the order of the IDs.
            for (int i = MetaDataIDs.Count - 1; i >= 0; i--)
            {
                Meta m = protocol.GetMeta(MetaDataIDs[i]);
                if (m != null)
                {
                    metas.Insert(0, m);
                }
                else
                {
                    MetaDataIDs.RemoveAt(i); // residual from 4.2.x, IDK what to do about this condition
                }
            }
            return metas;
        }

        public abstract Meta GetCopy();

        protected T ValueToEnum<T>(Dictionary<string,string> dict)
        {
            string v = "";
            if (dict.ContainsKey(XML_VALUE.ToLowerInvariant()))
            {
                v = dict[XML_VALUE.ToLowerInvariant()];
            }
            return Utils.ParseEnum<T>(v);
        }

        // output is a dictionary of the recognized attributes and children
        protected Dictionary<string,string> ParseMeta(XPathNavigator nav, Meta m)
        {
            Dictionary<string, string> dict = null;
            try
            {
                dict = XML.ParseAttributesAndChildren(nav);
                // Returns null when parsing fails or there is no ID; the ID is written to m before
                // the rest of the parse is known to be complete.
                if (dict == null) return null;

                // id is required.
                if (dict.ContainsKey(XML_ID.ToLowerInvariant()))
                {
                    // Int32.Parse throws on text that is not a number; the catch below logs it and
                    // returns null.
                    m.ID = Int32.Parse(dict[XML_ID.ToLowerInvariant()]);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Exception parsing meta:\n" + Utils.ExceptionString(e, ""));
                return null;
            }
            return dict;
        }

        protected void StartWriteToXML(XmlWriter writer, int ID, string Name, string Value = null, bool EndIt = false)
        {
            writer.WriteStartElement(Name);
            writer.WriteAttributeString("ID", ID.ToString());
            if (Value != null)
            {
                writer.WriteAttributeString("Value", Value);
            }
            if (EndIt) {
                EndWriteToXML(writer);
            }
        }
        protected void EndWriteToXML(XmlWriter writer)
        {
            writer.WriteEndElement();
        }
        public abstract bool ReadFromXML(XPathNavigator nav);
        public abstract void WriteToXML(XmlWriter writer);

        public abstract Dictionary<string,object> ToDictionary();

        public static void WriteMetaListToXML(XmlWriter writer, Protocol protocol, List<int> MetaDataIDs)
        {
            if (MetaDataIDs != null && MetaDataIDs.Count > 0)
            {
                // Walks backwards so removal is safe; an ID is written out only when the meta
                // exists, and every ID written is also recorded in ReferencedMeta_temp.
                for (int i = MetaDataIDs.Count - 1; i >= 0; i--)
                {
                    if (protocol.MetaData.ContainsKey(MetaDataIDs[i]))
                    {
                        Utils.EnsureInList(protocol.ReferencedMeta_temp, MetaDataIDs[i]);
                    }
                    else
                    {
                        MetaDataIDs.RemoveAt(i); // 4.2.x residual?
                    }
                }
                // Written only when there is at least one ID; this is the list after missing IDs
                // have been removed.
                writer.WriteElementString("Meta", Utils.IntListToString(MetaDataIDs));
            }
        }

        public static void ToDictionary(ref Dictionary<string, object> parent, Protocol protocol, List<int> MetaDataIDs)
        {
            if (MetaDataIDs != null && MetaDataIDs.Count > 0)
            {
                for (int i = MetaDataIDs.Count - 1; i >= 0; i--)
                {
                    if (protocol.MetaData.ContainsKey(MetaDataIDs[i]))
                    {
                        Utils.EnsureInList(protocol.ReferencedMeta_temp, MetaDataIDs[i]);
                    }
                    else
                    {
                        MetaDataIDs.RemoveAt(i); // 4.2.x residual?
                    }
                }
                // Throws when the parent already has a "Meta" key, because Dictionary.Add does not
                // allow duplicate keys.
                parent.Add("Meta", Utils.IntListToString(MetaDataIDs));
            }
        }        
    }    
}
