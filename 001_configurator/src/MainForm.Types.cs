using System;
using System.Runtime.InteropServices;

/// <summary>
/// Which dispenser the configurator serves, from the access key's tier.
/// </summary>
public enum OverlayMode
{
    Normal,
    HPD,
    HPDI
}

/// <summary>
/// The state of one block in the block check.
/// </summary>
public enum BlockCheckProgress
{
    NotStarted,
    Failed,
    Passed
}

public static class ConfiguratorColumnAndZeroOffset
{
    /// <summary>
    /// Columns of the block grid.
    /// </summary>
    public enum ConfiguratorColumn
    {
        BLOCK_CHECK_COLUMN = 2
    }
}

/// <summary>
/// The channel set-up window; the form keeps a field for it and opens none yet.
/// </summary>
public sealed class MainForm2 : System.Windows.Forms.Form
{
}

/// <summary>
/// The settings of one scope channel.
/// </summary>
public sealed class ChannelSettings
{
}

/// <summary>
/// A streaming capture from the scope.
/// </summary>
public sealed class StreamingSession
{
}

public sealed partial class MainForm
{
    private sealed partial class LoCellWriter
    {
        public MainForm Owner;

        public int RowIndex;

        public object CellValue;
    }

    /// <summary>
    /// Called by the ps4000 driver when a captured block is ready.
    /// </summary>
    private void BlockCallback(short handle, short status, IntPtr userData)
    {
        isCapturing = false;
    }

    // Types of the ps4000 driver's calls, as the imports of this form name them. Nothing calls the
    // imports, so the types carry no members.
    private enum Channel { }
    private enum Coupling { }
    private enum ThresholdDirection { }
    private enum RatioMode { }
    private enum PulseWidthType { }
    private enum TimeUnits { }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PulseWidthCondition { }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TriggerChannelProperties { }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TriggerChannelConditions { }
}
