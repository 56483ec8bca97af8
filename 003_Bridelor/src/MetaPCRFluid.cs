/*
 * Holds the actor, reporter, quencher and biogroup of a PCR fluid and moves them between an XPath
 * source, an XmlWriter and a dictionary. ReadFromXML fills the fields from the attribute map that
 * ParseMeta returns. WriteToXML and ToDictionary emit the same four names under the same rules:
 * Actor is always written, while Reporter and Quencher are left out when Undefined and Biogroup is
 * left out when blank. Biogroup is trimmed on output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.XPath;
using log4net;
using System.Xml;

namespace Bridelor {
/// <summary>
///     This class defines the properties for a fluid meta.
/// </summary>
[DebuggerDisplay("{Actor,nq}  R:{Reporter}  B:{Biogroup}")]
public class MetaPCRFluid : MetaPCR {
  public const string XMLName = "MetaPCRFluid";

  public PCRActors Actor;
  public PCRReporters Reporter;
  public PCRQuenchers Quencher;
  public string Biogroup;

  /// <summary>
  /// An Undefined reporter reads as OTHER here, while the Reporter field itself keeps Undefined.
  /// </summary>
  public PCRReporters EffectiveReporter => Reporter != PCRReporters.Undefined ? Reporter : PCRReporters.OTHER;

  public MetaPCRFluid(
      PCRActors Actor = PCRActors.Undefined,
      PCRReporters Reporter = PCRReporters.Undefined,
      PCRQuenchers Quencher = PCRQuenchers.Undefined,
      string Biogroup = null,
      int ID = -1
      )
      : base(ID) {
    this.Actor = Actor;
    this.Reporter = Reporter;
    this.Quencher = Quencher;
    this.Biogroup = Biogroup;
  }
  /// <summary>
  /// The copy keeps the same ID, so the copy and the source compare equal on ID.
  /// </summary>
  public override Meta GetCopy() {
    return new MetaPCRFluid(Actor, Reporter, Quencher, Biogroup, ID);
  }
  /// <summary>
  /// Returns true on failure and false on success. A null attribute map counts as failure.
  /// </summary>
  public override bool ReadFromXML(XPathNavigator nav) {
    try {
      Dictionary<string, string> attributes = ParseMeta(nav, this);
      if (attributes == null)
        return true;

      foreach (KeyValuePair<string, string> kv in attributes) {
        // Keys are matched in lowercase. Any other key is ignored, and a field whose key is absent
        // keeps its current value.
        switch (kv.Key) {
        case "actor":
          Actor = Utils.ParseEnum<PCRActors>(kv.Value);
          break;

        case "reporter":
          Reporter = Utils.ParseEnum<PCRReporters>(kv.Value);
          break;

        case "quencher":
          Quencher = Utils.ParseEnum<PCRQuenchers>(kv.Value);
          break;

        case "biogroup":
          Biogroup = kv.Value;
          break;

        }
      }
      // Success even when no key matched, so an element with no known attributes still returns
      // false.
      return false;
    } catch (Exception x) {
      logger.Warn("Exception parsing MetaPCRFluid:\n" + Utils.ExceptionString(x, ""));
      return true;
    }
  }

  public override void WriteToXML(XmlWriter writer) {
    // Passes false, and EndWriteToXML closes the element only after every attribute has been
    // added, because attributes must come before the element ends.
    StartWriteToXML(writer, ID, XMLName, null, false);
    writer.WriteAttributeString("Actor", Actor.ToString());
    if (Reporter != PCRReporters.Undefined)
      writer.WriteAttributeString("Reporter", Reporter.ToString());
    if (Quencher != PCRQuenchers.Undefined)
      writer.WriteAttributeString("Quencher", Quencher.ToString());
    if (!string.IsNullOrWhiteSpace(Biogroup))
      writer.WriteAttributeString("Biogroup", Biogroup.Trim());
    EndWriteToXML(writer);
  }

  /// <summary>
  /// Nests the attributes one level down, e.g. {"MetaPCRFluid": {"Actor": "X", "Biogroup": "A"}}
  /// when Reporter and Quencher are Undefined.
  /// </summary>
  public override Dictionary<string, object> ToDictionary() {
    Dictionary<string, object> mdi = new Dictionary<string, object>();
    Dictionary<string, object> tree = new Dictionary<string, object>();
    tree.Add("Actor", Actor.ToString());
    if (Reporter != PCRReporters.Undefined)
      tree.Add("Reporter", Reporter.ToString());
    if (Quencher != PCRQuenchers.Undefined)
      tree.Add("Quencher", Quencher.ToString());
    if (!string.IsNullOrWhiteSpace(Biogroup))
      tree.Add("Biogroup", Biogroup.Trim());
    mdi.Add(XMLName, tree);
    return mdi;
  }

  private static ILog logger = LogManager.GetLogger("Debug");
}
}
