using System.Xml.XPath;

namespace Bridelor {
/// <summary>
///     This class extends Meta to handle metas that are specific to PCR experiments. It currently contains no information.
/// </summary>
public abstract class MetaPCR : Meta {
  /// <summary>
  /// ID -1 is the default when no ID is given.
  /// </summary>
  public MetaPCR(int ID = -1)
: base(ID) {
  }
}
}
