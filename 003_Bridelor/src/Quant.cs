/*
 * Maps PCR task, reporter and quencher enum values to display and export strings, and formats
 * colours as text. Display lookups search the ValueAndString tables by the enum's integer value
 * and return "" or null when it is missing. Export strings instead index fixed arrays directly by
 * that integer.
 */
using System;
using System.Printing;

namespace Bridelor {
/// <summary>
///     A static class containing a variety of methods and objects related to quantitative PCR.
/// </summary>
public static class Quant {
  /// <summary>
  ///     Acceptable values for the REPORTER meta.
  /// </summary>
  public static ValueAndString[] Reporters = new ValueAndString[] {
        new ValueAndString (1, "ABY"),
        new ValueAndString (2, "CY5"),
        new ValueAndString (3, "FAM"),
        new ValueAndString (4, "JUN"),
        new ValueAndString (5, "Mustang Purple"),
        new ValueAndString (6, "NED"),
        new ValueAndString (7, "ROX"),
        new ValueAndString (8, "SYBR"),
        new ValueAndString (9, "TAMRA"),
        new ValueAndString (10, "VIC"),
        new ValueAndString (11, "Other")
    };

  /// <summary>
  /// A task whose integer value is 2 exports "STANDARD". A value outside 0–3 throws
  /// IndexOutOfRangeException.
  /// </summary>
  public static string TaskExportString(PCRTasks task) {
    string[] s = new string[] { "", "UNKNOWN", "STANDARD", "NTC" };
    return s[(int)task];
  }

  /// <summary>
  /// Gives the mixed-case table name, e.g. "Mustang Purple". Value 0 has no table entry and yields
  /// "".
  /// </summary>
  public static string ReporterDisplayString (PCRReporters reporter) {
    int index = ValueAndString.FindByValue(Reporters, (int)reporter);
    if (index < 0) return "";
    return Quant.Reporters[index].String;
  }

  public static string ReporterExportString(PCRReporters reporter) {
    // Export spellings are uppercase ("MUSTANG PURPLE"). Index 0 is "", and a value above 11
    // throws.
    string[] s = new string[] { "", "ABY", "CY5", "FAM", "JUN", "MUSTANG PURPLE", "NED", "ROX", "SYBR", "TAMRA", "VIC", "OTHER" };
    return s[(int)reporter];
  }

  /// <summary>
  /// Returns the shared table entry itself rather than a new object, or null when the value is
  /// absent.
  /// </summary>
  public static ValueAndString ReporterValueAndString(PCRReporters reporter) {
    int index = ValueAndString.FindByValue(Reporters, (int)reporter);
    if (index < 0) return null;
    return Quant.Reporters[index];
  }

  /// <summary>
  ///     Acceptable values for the QUENCHER meta.
  /// </summary>
  public static ValueAndString[] Quenchers = new ValueAndString[] {
        new ValueAndString (1, "NFQ-MGB"),
        new ValueAndString (2, "TAMRA")
    };

  public static string QuencherString(PCRQuenchers quencher) {
    // Values 1 and 2 give "NFQ-MGB" and "TAMRA". A value above 2 throws.
    string[] s = new string[] { "", "NFQ-MGB", "TAMRA" };
    return s[(int)quencher];
  }

  public static ValueAndString QuencherValueAndString(PCRQuenchers quencher) {
    int index = ValueAndString.FindByValue(Quenchers, (int)quencher);
    if (index < 0) return null;
    return Quant.Quenchers[index];
  }

  public static string ColorString(BridelorColor pc) {
    // Red 255, green 0 and blue 128 give "RGB(255,0,128)".
    return "RGB(" + pc.Color.R.ToString() + "," + pc.Color.G.ToString() + "," + pc.Color.B.ToString() + ")";
  }

}
}
