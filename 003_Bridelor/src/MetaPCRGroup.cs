/*
 * Stores a single integer group number for a meta, such as a replicate number. It reads the number
 * from the element's value attribute, writes it as the element value, and exposes it in a
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.XPath;
using System.Xml;
using log4net;

namespace Bridelor {
/// <summary>
///     This class defines the properties for a group partition (e.g., replicate) meta.
/// </summary>
[DebuggerDisplay("ID:{ID} {GetType().Name,nq}: Group {Group}")]
public class MetaPCRGroup : MetaPCR {
  public const string XMLName = "MetaPCRGroup";
  /// <summary>
  /// Group defaults to -1. Only this constructor and ReadFromXML can set it.
  /// </summary>
  public MetaPCRGroup(int Group = -1, int ID = -1)
      : base(ID) { this.Group = Group; }
  public override Meta GetCopy() {
    return new MetaPCRGroup(Group, ID);
  }
  public override bool ReadFromXML(XPathNavigator nav) {
    try {
      Dictionary<string, string> attributes = ParseMeta(nav, this);
      if (attributes == null)
        return true;
      // A missing value key or non-integer text throws and falls into the catch, which returns
      // true. Group is left unchanged.
      Group = int.Parse(attributes[XML_VALUE.ToLowerInvariant()]);
      return false;
    } catch (Exception x) {
      logger.Warn("Exception parsing MetaPCRGroup:\n" + Utils.ExceptionString(x, ""));
      return true;
    }
  }
  public override void WriteToXML(XmlWriter writer) {
    StartWriteToXML(writer, ID, XMLName, Group.ToString(), true);
  }
  public override Dictionary<string, object> ToDictionary() {
    Dictionary<string, object> mdi = new Dictionary<string, object>();
    // A group of 3 gives {"MetaPCRGroup": "3"}, a flat string rather than a nested map.
    mdi.Add(XMLName, Group.ToString());
    return mdi;
  }
  public int Group { get; private set; }

  private static ILog logger = LogManager.GetLogger("Debug");
}
}
