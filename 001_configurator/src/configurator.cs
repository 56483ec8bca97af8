/*
 * Windows Forms pieces of a device configurator. Small helper classes nested in MainForm write
 * values into grid cells, fill row headers and tooltips, and set a green or red status label; most
 * of their text comes from StringTable by numeric id. Enums list the order of each settings
 * table's rows. Several dialogs follow: one for text entry, one for byte entry, one for an output
 * file, and a status window. The status window opens the shared profile hardware when it loads and
 * checks the stage every 200 ms on a BackgroundWorker. It shows Ready, Busy or Error and closes
 * the hardware when the form closes. CA1416, the Windows-only API analyzer warning, is switched
 * off for the whole file.
 */
#pragma warning disable CA1416
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Timers;
using System.Threading;
using System.Windows.Forms;

public sealed partial class MainForm : Form {
  private sealed partial class CellWriter {
    /// <summary>
    /// Each writer targets column 0 of the row at RowIndex. The unboxing cast throws
    /// InvalidCastException unless PendingValue holds exactly a bool. A null value throws as well.
    /// </summary>
    internal void WriteBoolCell() {
      DataGridViewCell thisCell = Owner.dddispoptionssettings[0, RowIndex];
      bool val = (bool)PendingValue;
      thisCell.Value = val.ToString();
    }//end WriteBoolCell

    /// <summary>
    /// Builds the cell text as First, then a separator string from StringTable, then RatioB. For
    /// example, First 3 and RatioB 4 give "3", the separator, then "4". Both fields are formatted
    /// with their own ToString, and PendingValue is not used here.
    /// </summary>
    internal void WriteRatioCell() {
      DataGridView grid = Owner.dddispoptionssettings;
      DataGridViewCell thisCell = grid[0, RowIndex];
      thisCell.Value = First.ToString() + StringTable.Get(612244011) + RatioB.ToString();
    }//end WriteRatioCell

    /// <summary>
    /// WriteIntCell, WriteCountCell and WriteFlagIntCell run the same steps: unbox PendingValue as
    /// int and store its text. A boxed long, short or string in PendingValue throws
    /// InvalidCastException rather than being converted.
    /// </summary>
    internal void WriteIntCell() {
      DataGridViewCell thisCell = Owner.dddispoptionssettings[0, RowIndex];
      int val = (int)PendingValue;
      thisCell.Value = val.ToString();
    }//end WriteIntCell

    internal void WriteCountCell() {
      DataGridViewCell thisCell = Owner.dddispoptionssettings[0, RowIndex];
      int val = (int)PendingValue;
      thisCell.Value = val.ToString();
    }//end WriteCountCell

    internal void WriteFlagIntCell() {
      DataGridViewCell thisCell = Owner.dddispoptionssettings[0, RowIndex];
      int val = (int)PendingValue;
      thisCell.Value = val.ToString();
    }//end WriteFlagIntCell
  }//end CellWriter

  private sealed class StatusWriter {
    public bool IsSuccess;
    public MainForm OwnerForm;

    /// <summary>
    /// IsSuccess alone picks the label's look: true gives the green message and false gives the red
    /// one. OwnerForm must be set before the call, or reading lblStatus throws
    /// NullReferenceException.
    /// </summary>
    internal void ApplyStatus() {
      if (IsSuccess) {
        OwnerForm.lblStatus.Text = StringTable.Get(612243717);
        OwnerForm.lblStatus.ForeColor = Color.Green;
      } else {
        OwnerForm.lblStatus.Text = StringTable.Get(612243729);
        OwnerForm.lblStatus.ForeColor = Color.Red;
      }//end if
    }//end ApplyStatus
  }//end StatusWriter

  private sealed class RowLayoutWriter {
    public MainForm OwnerForm;
    public int RowCount;
    public int RowIndex;

    /// <summary>
    /// Replaces every row of ddDispCurveTable with RowCount fresh rows. Only row 0 gets a header
    /// and tooltip, and the other rows keep blank headers.
    /// </summary>
    internal void ResetHeaderRows() {
      OwnerForm.ddDispCurveTable.Rows.Clear();
      OwnerForm.ddDispCurveTable.Rows.Add(RowCount);

      // RowIndex is left at 0 after the call, so a caller that reads it afterwards sees the row
      // that was labelled.
      RowIndex = 0;
      OwnerForm.ddDispCurveTable.Rows[RowIndex].HeaderCell.Value = "UD Line";
      OwnerForm.ddDispCurveTable.Rows[RowIndex].HeaderCell.ToolTipText = "Will inversely Linearly Interpolate with Detected Res from cell enabling to Extract Res X on 1/R";
    }//end ResetHeaderRows
  }//end RowLayoutWriter

  /// <summary>
  /// Fills the header text and tooltip of each of the nine ddSettingsTable rows. RowHeaders and
  /// RowTips are read with the same index, so the two arrays must keep equal length and matching
  /// order. RowCount must cover at least as many rows as RowHeaders, or Rows[row] throws.
  /// </summary>
  private sealed class TooltipRowWriter {
    public MainForm OwnerForm;
    public int RowCount;
    public string TooltipText;
    public int RowIndex;

    private static readonly int[] TooltipParts = {
      612244513, 612245442, 612245461, 612245484, 612245383, 612245406,
      612245425, 612245320, 612245347, 612245370, 612245261, 612245284,
      612245308, 612245204, 612245228, 612245124, 612245148
    };
    private static readonly int[] RowHeaders = {
      612260490, 612260429, 612260377, 612261344, 612261287,
      612261235, 612261058, 612261018, 612260950
    };
    private static readonly int[] RowTips = {
      612260517, 612260461, 612260415, 612261250, 612261194,
      612261135, 612261091, 612261047, 612260980
    };
    /// <summary>
    /// The first three rows get the long joined tooltip added after their own tip. Raising this
    /// value past RowHeaders.Length has no further effect, because the loop stops at that length.
    /// </summary>
    private const int RowsWithSharedTip = 3;

    internal void FillRowHeaders() {
      OwnerForm.ddSettingsTable.Rows.Clear();
      OwnerForm.ddSettingsTable.Rows.Add(RowCount);

      // TooltipText is reset before joining the 17 parts, so calling FillRowHeaders again rebuilds
      // the text instead of appending it a second time.
      TooltipText = string.Empty;
      foreach (int part in TooltipParts) {
        TooltipText += StringTable.Get(part);
      }//end foreach

      for (int row = 0; row < RowHeaders.Length; row++) {
        RowIndex = row;
        OwnerForm.ddSettingsTable.Rows[RowIndex].HeaderCell.Value = StringTable.Get(RowHeaders[row]);
        string tip = StringTable.Get(RowTips[row]);
        // Example: row 1 gets its own tip followed by the full TooltipText, while row 3 gets only
        // its own tip.
        if (row < RowsWithSharedTip) {
          tip += TooltipText;
        }//end if
        OwnerForm.ddSettingsTable.Rows[RowIndex].HeaderCell.ToolTipText = tip;
      }//end for row
    }//end FillRowHeaders
  }//end TooltipRowWriter

  /// <summary>
  /// ActiveState, EnabledState, CheckedState, IntRangeState, InvokeState, MeasurementState and
  /// TextRowState only hold public fields and run no code themselves.
  /// </summary>
  private sealed class ActiveState {
    public bool IsActive;
    public MainForm OwnerForm;
  }//end ActiveState

  private sealed class EnabledState {
    public bool IsEnabled;
  }//end EnabledState

  private sealed class CheckedState {
    public MainForm OwnerForm;
    public bool IsChecked;
  }//end CheckedState

  private sealed class IntRangeState {
    public MainForm OwnerForm;
    public int MinValue;
    public int MaxValue;
    public int CurrentValue;
  }//end IntRangeState

  private sealed class InvokeState {
    public MainForm OwnerForm;
    public string Label;
    public int[] IntValues;
    public MethodInvoker Invoker;
  }//end InvokeState

  private sealed class MeasurementState {
    public int Index;
    public MainForm OwnerForm;
    public int Count;
    public double MinRatio;
    public double MaxRatio;
    public object RawValue;
    public int FirstIndex;
    public int LastIndex;
  }//end MeasurementState

  private sealed class TextRowState {
    public MainForm OwnerForm;
    public int RowCount;
    public int RowIndex;
    public string Text;
  }//end TextRowState

  private delegate void BlockReadyCallback(short blockId, short status, IntPtr userData);
  private delegate void MixedWordCallback(short blockId, int value, short flags, uint word, short status, IntPtr userData);
  private delegate void ExtendedWordCallback(short blockId, int value, uint firstWord, short flags, uint secondWord, short status, short extra, IntPtr userData);

  /// <summary>
  /// These row enums take the implicit values 0, 1, 2 and so on in declaration order. Adding or
  /// reordering a member shifts the value of every member after it.
  /// </summary>
  private enum dispoptssettingstablerows {
    optloadvolumes,
    usedropvolprediction,
    rscanafterdispense,
    disabledie,
    rejectuseddie,
    pauseperwell,
    loghwcommands,
    highestwellfirst,
    refreshnozzles,
    bulkminwellvol,
    delayafterfiring,
    cdpusepremove,
    cdppremovethreshold,
    cdppremoveoffset,
    staticbarsweep,
    penidoverride,
    cellclassification,
    pdfwfpnoisereduction,
    allowjunkwells,
    ccmaxwellvolume
  }//end dispoptssettingstablerows

  private enum dispparamssettingstablerows {
    uldwthresholdvol,
    hdwallthresholdvol,
    maxpendispensevol,
    maxpendispensevolbulk,
    minpenloadvol,
    pendeadvol,
    penoverloadpct,
    minprimetime,
    mpofplatethreshold,
    mpofdispvolthreshold,
    mpofoverfillvol,
    mincelldetectvoltage,
    maxcelldetectvoltage,
    primedetecton,
    primedetectr1min,
    primedetectr1max,
    primedetectstdevmax,
    primedetectrmsemax,
    clogdetectnumbaselinevals,
    clogdetectnumsustainvals,
    clogdetectbaselineshiftpct
  }//end dispparamssettingstablerows

  private enum downtimetablerows {
    mindowntime,
    xcoeffhdwall,
    xcoeffnonhdwall
  }//end downtimetablerows

  private enum dpfsparamstablerows {
    vpp,
    frequency,
    ppw,
    pdt,
    fpw,
    ldwppw,
    ldwfpw,
    uldwppw,
    uldwfpw,
    heaton,
    heattemp,
    limiton,
    limittemp,
    constantenergyon,
    sensorselect,
    sensormeasurementperiod,
    sensorchargetime,
    pdinitialsamplestoignore,
    pdnumberofbaselinesamples,
    pdpeakthresholdvoltage,
    pdpeaknumberofsamples,
    pdvalleynumberofsamples,
    pdnumberofextrafirepulses,
    pdmedian0,
    pdmedian1,
    pdmedian2,
    pdmedian3,
    pdmedian4,
    pdmedian5,
    blowbackpulses
  }//end dpfsparamstablerows

  private enum dropvoltablerows {
    uldw,
    ldw,
    hdw
  }//end dropvoltablerows

  private enum dvpconstantstablerows {
    timeperwell,
    heatingconstant,
    coolingconstant
  }//end dvpconstantstablerows

  private enum dvpfreqtablerows {
    uldw1,
    ldw1,
    hdw1,
    hdwall
  }//end dvpfreqtablerows

  private enum fsparamstablerows {
    vpp,
    ppw,
    pdt,
    fpw,
    freq,
    heattemp,
    limittemp,
    sensorselect,
    sensormeasurementperiod,
    sensorchargetime
  }//end fsparamstablerows

  private enum masksettablerows {
    hdwallmask,
    hdw1mask,
    ldw1mask,
    uldw1mask,
    maskyoffset
  }//end masksettablerows

  private enum nozparamstablerows {
    hdwalldvfactor,
    masksetswitchingon
  }//end nozparamstablerows

  private enum penfcpenparamstablerows {
    ppindex
  }//end penfcpenparamstablerows

  private enum penparamstablerows {
    numnozzles,
    rscanexclnozzles,
    rscanlimits
  }//end penparamstablerows

  private enum platesettingstablerows {
    xspacing,
    yspacing,
    jitteramplitude,
    jitterdirdelay,
    a1pos,
    usea1offsets384,
    a1offsets384,
    mpindex,
    npindex,
    delayafterstagemove
  }//end platesettingstablerows

  private enum pogopostablerows {
    appliedpos
  }//end pogopostablerows

  private enum pogosettingstablerows {
    runcurrent,
    holdcurrent,
    jittercurrent,
    velgeneral,
    accelgeneral,
    velcreep,
    accelcreep,
    veljitter,
    acceljitter
  }//end pogosettingstablerows

  private enum reductionparamstablerows {
    stdcapnonbulkthresholdmolarity,
    stdcapnonbulkthresholdmass,
    stdcapbulkthresholdmolarity,
    stdcapbulkthresholdmass
  }//end reductionparamstablerows

  private enum sefvtablerows {
    volume,
    hdwalltimefactor,
    hdwalltempfactor,
    bulkevapfactor
  }//end sefvtablerows

  private enum stagepostablerows {
    startoffset,
    penplatespacing,
    noplatezmax,
    staticbarleft
  }//end stagepostablerows

  private enum stagesettingstablerows {
    pensensorspacing,
    penpenspacing,
    stagecalfactorx,
    stagecalfactory,
    useencx,
    runcurrentx,
    holdcurrentx,
    jittercurrentx,
    velgeneralx,
    accelgeneralx,
    veljitterx,
    acceljitterx,
    velcreepx,
    accelcreepx,
    useency,
    runcurrenty,
    holdcurrenty,
    jittercurrenty,
    velgeneraly,
    accelgeneraly,
    veljittery,
    acceljittery,
    velcreepy,
    accelcreepy,
    runcurrentz,
    holdcurrentz,
    velgeneralz,
    accelgeneralz,
    velcreepz,
    accelcreepz
  }//end stagesettingstablerows
}//end MainForm

public sealed partial class OutputFileForm : Form {
  #pragma warning disable 169
  #pragma warning disable 649
  private System.ComponentModel.IContainer components;
  private GroupBox grpOutputFile;
  private Button btnBrowse;
  private TextBox tbOutputFile;
  private GroupBox grpOutputFormat;
  private RadioButton rbFormatFirst;
  private RadioButton rbFormatSecond;
  private SaveFileDialog dlgSaveFile;
  #pragma warning restore 169
  #pragma warning restore 649

  /// <summary>
  /// Disposes the component container only when disposing is true, meaning an explicit Dispose
  /// rather than a finalizer, and only if it exists. base.Dispose then releases the form itself and
  /// its child controls. ByteEntryForm, TextEntryDialog and HardwareStatusForm use the same
  /// pattern.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }//end if
    base.Dispose(disposing);
  }//end Dispose

}//end OutputFileForm

public sealed partial class ByteEntryForm : Form {
  private byte[] enteredBytes;
  private byte stkey;

  private System.ComponentModel.IContainer components;

  #pragma warning disable 169
  #pragma warning disable 649
  private TextBox tbPassword;
  private Label label1;
  private Button btnCancel;
  private Button btnOk;
  #pragma warning restore 169
  #pragma warning restore 649

  /// <summary>
  /// The culture is applied before the controls are built. enteredBytes starts as an empty array
  /// rather than null.
  /// </summary>
  public ByteEntryForm() {
    configurator.@global.ApplyCulture();
    InitializeComponent();
    enteredBytes = new byte[0];
    stkey = 0;
  }//end ByteEntryForm

  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }//end if
    base.Dispose(disposing);
  }//end Dispose

}//end ByteEntryForm

public sealed class TextEntryDialog : Form {
  private System.ComponentModel.IContainer components;
  private Button btnCancel;
  private TextBox tbText;
  private Button btnOk;
  private Label label1;

  /// <summary>
  /// Starting as the empty string, not null, lets GetEnteredText return a non-null value even
  /// before the dialog is shown.
  /// </summary>
  private String enteredText = string.Empty;

  public TextEntryDialog() {
    #pragma warning disable 0618
    // Warning 0618, the obsolete-member warning, is suppressed only around the culture call. The
    // culture is set before InitializeComponent so the controls are built under it.
    configurator.@global.ApplyCulture();
    #pragma warning restore 0618
    InitializeComponent();
  }//end TextEntryDialog

  /// <summary>
  /// Only AcceptText writes enteredText, and ClearEntry empties it on each Load. After a Cancel or
  /// Escape the result is therefore the empty string, which callers cannot tell apart from an OK
  /// with an empty box.
  /// </summary>
  public String GetEnteredText() {
    return enteredText;
  }//end GetEnteredText

  /// <summary>
  /// This is wired to Load, so each showing starts with an empty box and an empty result.
  /// </summary>
  private void ClearEntry(object sender, EventArgs e) {
    enteredText = String.Empty;
    tbText.Text = String.Empty;
  }//end ClearEntry

  /// <summary>
  /// The text is copied before Close so the value survives after the form closes. btnOk sets no
  /// DialogResult, so Close is what ends the dialog.
  /// </summary>
  private void AcceptText(object sender, EventArgs e) {
    enteredText = tbText.Text;
    Close();
  }//end AcceptText

  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }//end if
    base.Dispose(disposing);
  }//end Dispose

  /// <summary>
  /// Builds the four controls. Cancel closes through its DialogResult and the form's CancelButton,
  /// OK is wired to AcceptText, and Load is wired to ClearEntry.
  /// </summary>
  private void InitializeComponent() {
    btnCancel = new Button();
    tbText = new TextBox();
    btnOk = new Button();
    label1 = new Label();
    SuspendLayout();
    //
    // btnCancel
    //
    btnCancel.DialogResult = DialogResult.Cancel;
    btnCancel.Location = new Point(132, 48);
    btnCancel.Name = StringTable.Get(612284149);
    btnCancel.Size = new Size(75, 23);
    btnCancel.TabIndex = 0;
    btnCancel.Text = StringTable.Get(612284039);
    btnCancel.UseVisualStyleBackColor = true;
    //
    // tbText
    //
    tbText.Location = new Point(104, 16);
    tbText.Name = StringTable.Get(612284080);
    tbText.Size = new Size(136, 20);
    tbText.TabIndex = 1;
    //
    // btnOk
    //
    btnOk.Location = new Point(52, 48);
    btnOk.Name = StringTable.Get(612284134);
    btnOk.Size = new Size(75, 23);
    btnOk.TabIndex = 2;
    btnOk.Text = StringTable.Get(612284140);
    btnOk.UseVisualStyleBackColor = true;
    btnOk.Click += new EventHandler(AcceptText);
    //
    // label1
    //
    label1.Location = new Point(8, 16);
    label1.Name = StringTable.Get(612283974);
    label1.Size = new Size(96, 16);
    label1.TabIndex = 3;
    label1.Text = StringTable.Get(612283991);
    label1.TextAlign = ContentAlignment.MiddleRight;
    //
    // TextEntryDialog
    //
    AutoScaleDimensions = new SizeF(6f, 13f);
    AutoScaleMode = AutoScaleMode.Font;
    CancelButton = btnCancel;
    ClientSize = new Size(258, 86);
    Controls.Add(label1);
    Controls.Add(btnOk);
    Controls.Add(tbText);
    Controls.Add(btnCancel);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    Name = StringTable.Get(612284014);
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    Text = StringTable.Get(612284029);
    Load += new EventHandler(ClearEntry);
    ResumeLayout(false);
    PerformLayout();
  }//end InitializeComponent

}//end TextEntryDialog

public sealed class HardwareStatusForm : Form {
  private System.ComponentModel.IContainer components;
  private Label lblStageReady;
  private System.Timers.Timer tmrStagePoll;
  /// <summary>
  /// Created here and wired in the constructor. PollStage is then the only code that starts it.
  /// </summary>
  private System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();

  /// <summary>
  /// The worker's handlers are attached after InitializeComponent. The timer has not started at
  /// this point, because only Stage_Load starts it, so no poll can run before they are wired.
  /// </summary>
  public HardwareStatusForm() {
    InitializeComponent();
    worker.DoWork += new DoWorkEventHandler(QueryStageLimit);
    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ShowStageState);
  }//end HardwareStatusForm

  private void Stage_Load(object sender, System.EventArgs e) {
    // Hw.Open reports success as either 0 or 1000. Any other value leaves the timer stopped, so
    // the label shows the error state and never polls.
    int result = configurator.@global.ActiveProfileValue.Hw.Open(false);
    if ((result == (int)HPD.DeviceErrorCodes.DEVICE_OK) || (result == (int)HPD.DeviceErrorCodes.HW_OK)) {
      tmrStagePoll.Start();
    } else {
      lblStageReady.BackColor = System.Drawing.Color.Red;
      lblStageReady.Text = "Stage Error";
    }//end if hresult
  }//end Stage_Load

  /// <summary>
  /// The timer is stopped before the hardware is closed, so no new poll is queued against closed
  /// hardware once Close begins.
  /// </summary>
  private void CloseHardware(object sender, FormClosingEventArgs e) {
    tmrStagePoll.Stop();
    configurator.@global.ActiveProfileValue.Hw.Close();
  }//end CloseHardware

  /// <summary>
  /// Ticks that arrive while a query is still running are skipped, not queued. For example, a query
  /// that takes 500 ms lets two 200 ms ticks pass unused, so at most one query runs at a time.
  /// </summary>
  private void PollStage(object sender, System.Timers.ElapsedEventArgs e) {
    if (!worker.IsBusy)  {
      worker.RunWorkerAsync();} }//end PollStage

  /// <summary>
  /// Runs on the worker thread and touches no controls. It turns the stage call into 1 when the
  /// stage is at its plus limit, 0 when it is not, and -1 when the call does not return HW_OK.
  /// </summary>
  private void QueryStageLimit(object sender, DoWorkEventArgs e) {
    // The initial true value is never read on its own. isAtLimit is only checked after the call
    // returns HW_OK, and by then the out argument has set it.
    System.Boolean isAtLimit = true;
    if (configurator.@global.ActiveProfileValue.Hw.Stage.IsAtLimitPlus(2, out isAtLimit) == (int)HPD.DeviceErrorCodes.HW_OK) {
      if (isAtLimit) {
        e.Result = 1;
      } else {
        e.Result = 0;
      }//end if isatlimit
    } else {
      e.Result = -1;// an error occurred
    }//end if
  }//end QueryStageLimit

  /// <summary>
  /// The cast assumes DoWork always sets an int. If DoWork threw, reading e.Result rethrows that
  /// exception here. The 1/0/-1 codes must stay in step with QueryStageLimit.
  /// </summary>
  private void ShowStageState(object sender, RunWorkerCompletedEventArgs e) {
    int result = (int)e.Result;
    if (result == 1)    {
      lblStageReady.BackColor = System.Drawing.SystemColors.Control;
      lblStageReady.Text = "Stage Busy";
    } else if (result == 0)    {
      lblStageReady.BackColor = System.Drawing.Color.Green;
      lblStageReady.Text = "Stage Ready";
    } else    {
      lblStageReady.BackColor = System.Drawing.Color.Red;
      lblStageReady.Text = "Stage Error";
    }//end if result
  }//end ShowStageState

  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }//end if
    base.Dispose(disposing);
  }//end Dispose

  /// <summary>
  /// Sets the poll timer to 200 ms. SynchronizingObject = this raises Elapsed on the form's UI
  /// thread, so RunWorkerAsync is called from that thread and ShowStageState runs there too.
  /// BeginInit and EndInit wrap the timer setup so its properties are applied together.
  /// </summary>
  private void InitializeComponent() {
    lblStageReady = new Label();
    tmrStagePoll = new System.Timers.Timer();
    ((ISupportInitialize)tmrStagePoll).BeginInit();
    SuspendLayout();
    //
    // lblStageReady
    //
    lblStageReady.BorderStyle = BorderStyle.FixedSingle;
    lblStageReady.Location = new Point(16, 16);
    lblStageReady.Name = StringTable.Get(612280828);
    lblStageReady.Size = new Size(256, 56);
    lblStageReady.TabIndex = 0;
    lblStageReady.Text = "Stage Ready";
    lblStageReady.TextAlign = ContentAlignment.MiddleCenter;
    //
    // tmrStagePoll
    //
    tmrStagePoll.Interval = 200d;
    tmrStagePoll.SynchronizingObject = this;
    tmrStagePoll.Elapsed += new ElapsedEventHandler(PollStage);
    //
    // HardwareStatusForm
    //
    AutoScaleDimensions = new SizeF(6f, 13f);
    AutoScaleMode = AutoScaleMode.Font;
    ClientSize = new Size(290, 90);
    Controls.Add(lblStageReady);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    Name = StringTable.Get(612280719);
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    Text = StringTable.Get(612280738);
    FormClosing += new FormClosingEventHandler(CloseHardware);
    Load += new EventHandler(Stage_Load);
    ((ISupportInitialize)tmrStagePoll).EndInit();
    ResumeLayout(false);
  }//end InitializeComponent

}//end HardwareStatusForm
