/*
 * A Meta that holds no data and passes -1 to the Meta constructor: copies are new empty instances,
 * reading XML returns false, writing emits nothing, and ToDictionary returns null.
 */
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;

namespace Bridelor
{
    public class EmptyMeta : Meta
    {
        #region --- Constructor ---
        public EmptyMeta() : base(-1) { }
        #endregion --- Constructor ---

        #region --- Public methods ---
        public override Meta GetCopy()
        {
            return new EmptyMeta();
        }

        public override bool ReadFromXML(XPathNavigator nav)
        {
            return false;
        }

        public override void WriteToXML(XmlWriter writer)
        {
            return;
        }

        public override Dictionary<string, object> ToDictionary()
        {
            // Callers get null here, not an empty dictionary, so they must check for null.
            return null;
        }
        #endregion --- Public methods ---
    }
}
