/*
 * Holds one PCRTasks value for a meta. It reads the value from the parsed attributes through
 * ValueToEnum, writes it as the element value via StartWriteToXML, and exposes its name in a
 * dictionary keyed by XMLName.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.XPath;
using log4net;
using System.Xml;

namespace Bridelor {
/// <summary>
///     This class defines the properties for a task meta.
/// </summary>
[DebuggerDisplay("ID:{ID} {GetType().Name,nq}: {Task,nq}")]
public class MetaPCRTask : MetaPCR {
  public const string XMLName = "MetaPCRTask";
  /// <summary>
  /// Task defaults to Undefined and can be changed afterwards only by ReadFromXML.
  /// </summary>
  public MetaPCRTask(PCRTasks Task = PCRTasks.Undefined, int ID = -1)
      : base(ID) {
    this.Task = Task;
  }
  public override Meta GetCopy() {
    return new MetaPCRTask(Task, ID);
  }
  /// <summary>
  /// Returns true on failure and false on success. A null attribute map or any exception counts as
  /// failure, and in either case Task keeps its earlier value.
  /// </summary>
  public override bool ReadFromXML(XPathNavigator nav) {
    try {
      Dictionary<string, string> attributes = ParseMeta(nav, this);
      if (attributes == null)
        return true;
      Task = ValueToEnum<PCRTasks>(attributes);
      return false;
    } catch (Exception x) {
      logger.Warn("Exception parsing MetaPCRTask:\n" + Utils.ExceptionString(x, ""));
      return true;
    }
  }
  public override void WriteToXML(XmlWriter writer) {
    StartWriteToXML(writer, ID, XMLName, Task.ToString(), true);
  }
  public override Dictionary<string, object> ToDictionary() {
    Dictionary<string, object> mdi = new Dictionary<string, object>();
    // The enum's name is stored as a plain string under XMLName.
    mdi.Add(XMLName, Task.ToString());
    return mdi;
  }
  public PCRTasks Task { get; private set; }

  private static ILog logger = LogManager.GetLogger("Debug");
}
}
