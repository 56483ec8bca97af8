/*
 * Snapshot classes that hold per-run report data: a plate copy that serializes itself to XML,
 * timestamped events, the head used for each fluid fill, cassette status with a per-head tooltip,
 * and the volumes loaded and dispensed per fluid and head. Each is filled from live run objects
 * when it is built and then read by the report writers.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using System.Security;
using System.Xml;
using System.Globalization;
using System.Windows.Documents;
using System.Linq;
using log4net;
using static Bridelor.Reports;

namespace Bridelor
{
#region Report Info Classes
// Bridelor internal version of the plate
class ReportPlateInfo
{
    public int Rows, Cols;
    public double PlateAssayVolume;
    public double DMSOLimit;
    public string Name, ID;
    public int Idx;
    public WellPlate PlateType;
    public bool DontShake, DontDispense;

    public List<double> DispenseZPosition;
    /// <summary>
    /// ID is not set here and stays null until assigned, so WriteToXML leaves out its element.
    /// </summary>
    public ReportPlateInfo(Plate SourcePlate)
    {
        Name = SourcePlate.Name;
        PlateType = SourcePlate.PlateType;
        Rows = SourcePlate.Rows;
        Cols = SourcePlate.Cols;
        PlateAssayVolume = SourcePlate.AssayVolume;
        DMSOLimit = SourcePlate.DMSOLimit;
        DontShake = SourcePlate.DontShake;
        DontDispense = SourcePlate.DontDispense;
        DispenseZPosition = new List<double>();
        Idx = SourcePlate.Idx;
    }
    /// <summary>
    /// Writes one Plate element. The Index attribute comes from the Idx parameter, which hides the
    /// Idx field, so the caller's numbering is used rather than the plate's own. Numbers are
    /// formatted in the current culture, and the flags use the invariant culture.
    /// </summary>
    public void WriteToXML(XmlWriter writer, int Idx)
    {
        writer.WriteStartElement("Plate");
        writer.WriteAttributeString("Index", Idx.ToString());
        writer.WriteElementString("Type", PlateType.FullID);
        writer.WriteElementString("DLLName", PlateType.DLLName);
        if (!string.IsNullOrEmpty(Name))
            writer.WriteElementString("Name", Name);
        if (!string.IsNullOrEmpty(ID))
            writer.WriteElementString("ID", ID);
        writer.WriteElementString("Rows", Rows.ToString());
        writer.WriteElementString("Cols", Cols.ToString());
        writer.WriteElementString("AdditionalVolume", PlateAssayVolume.ToString());
        writer.WriteElementString("DMSOLimit", DMSOLimit.ToString());
        // The flags are written only when true, so a reader must treat a missing element as false.
        if (DontShake)
            writer.WriteElementString("DontShake", true.ToString(CultureInfo.InvariantCulture));
        if (DontDispense)
            writer.WriteElementString("DontDispense", true.ToString(CultureInfo.InvariantCulture));
        // ZPositions is always written, even as an empty element when no Z positions were added.
        writer.WriteStartElement("ZPositions");
        foreach (double ZPos in DispenseZPosition)
            writer.WriteElementString("ZPosition", ZPos.ToString());
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

}

/// <summary>
/// A logged run event. End is stamped with the local time when the object is built, so it records
/// when the event was reported.
/// </summary>
class ReportEvent
{
    public EventTypes Type;
    public string Text;
    public DateTime Start;
    public DateTime End;
    /// <summary>
    /// A shared marker date that the two-argument constructor puts in Start when no real start time
    /// is given.
    /// </summary>
    public static DateTime NullDateTime = new DateTime(1982, 06, 14);
    public ReportEvent(EventTypes Type, string Text)
    {
        this.Type = Type;
        this.Text = Text;
        Start = NullDateTime;
        End = DateTime.Now;
    }

    public ReportEvent(EventTypes Type, string Text, DateTime Start)
    {
        this.Type = Type;
        this.Text = Text;
        this.Start = Start;
        End = DateTime.Now;
    }
}

/// <summary>
/// Records which cassette and head dispensed which fluid (by dispense index), and when it was
/// loaded. Note is not set by the constructor and keeps its default until assigned.
/// </summary>
public class HeadReportData
{
    public Cassette CassetteType;
    public int CassetteIdx;
    public int HeadIdx;
    public int FluidDispenseIdx;
    public DateTime LoadTime;
    public DISPENSE_NOTE Note;

    public HeadReportData(Cassette CassetteType, int CassetteIdx, Split FillSplit)
    {
        this.CassetteType = CassetteType;
        this.CassetteIdx = CassetteIdx;
        this.HeadIdx = FillSplit.FillHeadIdx;
        FluidDispenseIdx = FillSplit.Fluid.DispenseIdx;
        LoadTime = FillSplit.LoadTime;
    }
}

/// <summary>
/// Per-cassette status for the run display and reports. CellConc is set by neither constructor, so
/// Concentration and NumFitPoints can be read only after CellConc is assigned.
/// </summary>
public class CassetteReportData
{
    public Cassette CassetteType { get; set; }
    public string ID { get; set; }
    public HPD.D100.HW.CCFluidCellConcReportData CellConc { get; set; }

    public CassetteReportData()
    {
        this.CassetteHeadInfo = new List<RunUX.CassetteHeadStatus>();
    }

    public List<RunUX.CassetteHeadStatus> CassetteHeadInfo { get; set; }
    public CassetteReportData(Cassette CassetteType)
    {
        this.CassetteHeadInfo = new List<RunUX.CassetteHeadStatus>();
        this.CassetteType = CassetteType;
    }

    public Double Concentration { get {return CellConc.Concentration; } }
    public int NumFitPoints
    {
        get { return CellConc.NumFitPoints; }
    }
    public string HeadStateString
    {
        get
        {
            int goodCt = 0;
            string result = "";
            foreach (RunUX.CassetteHeadStatus cHeadInfo in this.CassetteHeadInfo)
            {
                switch (cHeadInfo.HeadState)
                {
                    case HeadStates.Good:
                        result += "-";
                        goodCt++;
                        break;
                    case HeadStates.Bad:
                        result += "X";
                        break;
                    case HeadStates.Filled:
                        result += "F";
                        break;
                    case HeadStates.Skipped:
                        result += "-";
                        break;
                    default:
                        result += "?";
                        break;
                }
                result += " ";
            }

            if (goodCt > 0)
            {
                result = goodCt.ToString() + " remaining heads";
            }
            else
            {
                result = "All heads used";
            }
            result = "";
            return result;
        }
    }

    /// <summary>
    /// Builds one line per head, numbered from 1 in list order. It switches on the head's state
    /// string, not on the enum. A newline goes between entries but not after the last, so Good and
    /// then Filled with "A" gives "Head 1 is unused\nHead 2 was filled with 'A'". An empty list
    /// gives "".
    /// </summary>
    public string HeadStateStringToolTip
    {
        get
        {
            string result = "";
            int headNo = 1;

            foreach (RunUX.CassetteHeadStatus cHeadInfo in this.CassetteHeadInfo)
            {
                switch (cHeadInfo.HeadStateString)
                {
                    case "Good":
                        result += "Head " + headNo.ToString() + " is unused";
                        break;
                    case "Bad":
                        result += "Head " + headNo.ToString() + " is used";
                        break;
                    case "Filled":
                        // An empty fluid name falls back to the wording without a name.
                        if (cHeadInfo.FluidName != "")
                            result += "Head " + headNo.ToString() + " was filled with '" + cHeadInfo.FluidName + "'";
                        else
                            result += "Head " + headNo.ToString() + " was filled";
                        break;
                    case "Skipped":
                        result += "Head " + headNo.ToString() + " was skipped and is unused";
                        break;
                    default:
                        result += "Head " + headNo.ToString() + " has unknown state";
                        break;
                }
                if (headNo != this.CassetteHeadInfo.Count)
                    result += "\n";
                headNo++;
            }

            return result;
        }
    }


}

/// <summary>
/// Per-fluid totals. Loaded maps a combined cassette/head key to that head's volumes.
/// </summary>
public class FluidReportData
{
    public Fluid Fluid;
    public bool UsedD4 = false;    // maybe should be on a head by head basis, but do we ever need that info?
    public Dictionary<int, HeadData> Loaded = new Dictionary<int, HeadData>();
    public FluidReportData(Fluid Fluid)
    {
        this.Fluid = Fluid;
    }
}

/// <summary>
/// Volumes for one head and one fluid. VolumeDispensed starts at 0 and is added to later.
/// </summary>
public class HeadData
{
    public double VolumeLoaded;
    public double VolumeDispensed;
    public HeadData(double VolumeLoaded)
    {
        this.VolumeLoaded = VolumeLoaded;
    }
}
#endregion
}
