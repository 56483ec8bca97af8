/*
 * Holds the state of a window that drives two native drivers: the D2XX USB library in ftd2xx.dll
 * and the ps4000.dll oscilloscope driver. Each FT_ function other than the list and open calls
 * takes the IntPtr handle that FT_Open or FT_OpenEx fills in, and FT_Close ends that handle. In
 * the same way, each ps4000 function takes as its first argument the short handle that
 * ps4000OpenUnit returns, until ps4000CloseUnit. The fields hold the controls, capture and
 * streaming flags, lists for received bytes and blocks, background workers, timers and numeric
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using System.Drawing;

public sealed partial class MainForm : Form
{
	/// <summary>
	/// Storing a delegate in a field keeps it reachable. A delegate handed to native code, as
	/// ps4000RunBlock takes one, must stay referenced for as long as the driver may still call it.
	/// </summary>
	private BlockReadyCallback blockReadyCallback;

	private bool isCapturing = false;

	/// <summary>
	/// With a BackgroundWorker, DoWork runs on a pool thread. ProgressChanged and
	/// RunWorkerCompleted come back on the UI thread when the worker is started from it, so only
	/// those handlers may touch controls directly.
	/// </summary>
	private BackgroundWorker backgroundWorker1;

	private BackgroundWorker backgroundWorker2;

	/// <summary>
	/// Starts at zero for each new form instance.
	/// </summary>
	private int sampleCount = 0;

	/// <summary>
	/// Has no initializer, so it is null until some code assigns a list; any read before that
	/// throws NullReferenceException.
	/// </summary>
	private List<byte> sampleBytes;

	/// <summary>
	/// Also null until assigned; each element is a separate byte array, so blocks keep their own
	/// lengths rather than being merged as in sampleBytes.
	/// </summary>
	private List<byte[]> sampleBlocks;

	private bool isStreaming = false;

	/// <summary>
	/// A Thread created with new Thread is a foreground thread unless IsBackground is set, and a
	/// running foreground thread keeps the process alive after the form closes.
	/// </summary>
	private Thread captureThread;

	private bool flag1 = false;

	private bool flag2 = false;

	private bool flag3 = false;

	private bool flag4 = false;

	private bool flag5 = false;

	/// <summary>
	/// Graphics and Bitmap both wrap GDI+ resources and implement IDisposable. A Graphics obtained
	/// from a Bitmap must not be used after that Bitmap is disposed.
	/// </summary>
	private Graphics plotGraphics;

	private Bitmap plotBitmap;

	private Graphics bufferGraphics;

	private int counter = 0;

	private bool flag6 = false;

	/// <summary>
	/// These three are static, so their values are shared by every MainForm instance and last for
	/// the life of the process, not of one window.
	/// </summary>
	private static Point cursorLocation = new Point(23, 23);

	private static int cursorX = 16;

	private static int cursorY = 16;

	/// <summary>
	/// Point is a struct, so this and mouseEndPoint read as (0,0) until assigned, never null.
	/// </summary>
	private Point mouseStartPoint;

	private Point mouseEndPoint;

	/// <summary>
	/// Null until assigned; no instance is created at declaration.
	/// </summary>
	private TimerForm triggerConfig;

	private bool isDirty;

	private TreeNode selectedTreeNode;

	private string selectedDevicePath;

	/// <summary>
	/// Explicitly null at start, so code that opens this window must create it first or check for
	/// null.
	/// </summary>
	private MainForm2 channelConfig = null;

	private BackgroundWorker backgroundWorker3;

	private BackgroundWorker backgroundWorker4;

	/// <summary>
	/// Designer-style container for components that need disposal; it stays null unless something
	/// assigns it.
	/// </summary>
	private IContainer components = null;

	private Panel panel1;

	private Label label1;

	private Label label2;

	private TreeView treeView1;

	private DataGridView dataGridView1;

	private Button button1;

	private GroupBox groupBox1;

	private Button button2;

	private Button button3;

	private Button button4;

	private DataGridViewTextBoxColumn textColumn1;

	private GroupBox groupBox2;

	private TextBox textBox1;

	private Button button5;

	private GroupBox groupBox3;

	private Button button6;

	private TextBox textBox2;

	private GroupBox groupBox4;

	private GroupBox groupBox5;

	private ComboBox comboBox1;

	private GroupBox groupBox6;

	private TextBox textBox3;

	private GroupBox groupBox7;

	private Button button7;

	private GroupBox groupBox8;

	private TextBox textBox4;

	private Label label3;

	private Button button8;

	private Label label4;

	private TextBox textBox5;

	private Panel panel2;

	private Label label5;

	private GroupBox groupBox9;

	private Label label6;

	private Label label7;

	private Button button9;

	private Button button10;

	private Button button11;

	private Label label8;

	private Label label9;

	private Label label10;

	private Label label11;

	private Button button12;

	private Button button13;

	private Button button14;

	private Button button15;

	private GroupBox groupBox10;

	private TextBox textBox6;

	private TextBox textBox7;

	private TextBox textBox8;

	private Label label12;

	private Label label13;

	private Label label14;

	private GroupBox groupBox11;

	private DataGridView dataGridView2;

	private TextBox textBox9;

	private Label label15;

	private Label label16;

	private Button button16;

	private GroupBox groupBox12;

	private Button button17;

	private Button button18;

	private GroupBox groupBox13;

	private DataGridView dataGridView3;

	private Panel panel3;

	private Label label17;

	private GroupBox groupBox14;

	private Button button19;

	private TextBox textBox10;

	private GroupBox groupBox15;

	private TextBox textBox11;

	private Button button20;

	private Panel panel4;

	private Label label18;

	private ToolTip toolTip1;

	private GroupBox groupBox16;

	private DataGridView dataGridView4;

	private GroupBox groupBox17;

	private DataGridView dataGridView5;

	private TextBox textBox12;

	private Label label19;

	private Label label20;

	private Button button21;

	private Label label21;

	private Label label22;

	private Button button22;

	private Button button23;

	private Button button24;

	private GroupBox groupBox18;

	private TextBox textBox13;

	private GroupBox groupBox19;

	private Button button25;

	private Button button26;

	private Button button27;

	private SaveFileDialog saveFileDialog1;

	private Panel panel5;

	private Label label23;

	private Panel panel6;

	private Label label24;

	private DataGridViewTextBoxColumn textColumn2;

	private DataGridViewTextBoxColumn textColumn3;

	private DataGridViewTextBoxColumn textColumn4;

	private DataGridViewButtonColumn buttonColumn1;

	private DataGridViewButtonColumn buttonColumn2;

	private GroupBox groupBox20;

	private GroupBox groupBox21;

	private DataGridView dataGridView6;

	private DataGridViewTextBoxColumn textColumn5;

	private GroupBox groupBox22;

	private DataGridView dataGridView7;

	private GroupBox groupBox23;

	private DataGridView dataGridView8;

	private ComboBox comboBox2;

	private Panel panel7;

	private Label label25;

	private GroupBox groupBox24;

	private DataGridView dataGridView9;

	private GroupBox groupBox25;

	private TextBox textBox14;

	private DataGridViewTextBoxColumn textColumn6;

	private GroupBox groupBox26;

	private DataGridView dataGridView10;

	private Button button28;

	private Button button29;

	private ComboBox comboBox3;

	private GroupBox groupBox27;

	private DataGridView dataGridView11;

	private DataGridViewTextBoxColumn textColumn7;

	private Label label26;

	private Panel panel8;

	private Panel panel9;

	private Label label27;

	private Label label28;

	private DataGridViewButtonColumn buttonColumn3;

	private DataGridViewButtonColumn buttonColumn4;

	private DataGridViewButtonColumn buttonColumn5;

	private DataGridViewButtonColumn buttonColumn6;

	private DataGridViewTextBoxColumn textColumn8;

	private DataGridViewButtonColumn buttonColumn7;

	private DataGridViewButtonColumn buttonColumn8;

	private ChannelSettings channelSettingsA;

	private ChannelSettings channelSettingsB;

	private Label label29;

	private ComboBox comboBox4;

	private Panel panel10;

	private ComboBox comboBox5;

	private Button button30;

	private GroupBox groupBox28;

	private Panel panel11;

	private Label label30;

	private Label label31;

	private GroupBox groupBox29;

	private CheckBox checkBox1;

	private CheckBox checkBox2;

	private CheckBox checkBox3;

	private GroupBox groupBox30;

	private GroupBox groupBox31;

	private Panel panel12;

	private GroupBox groupBox32;

	private RadioButton radioButton1;

	private RadioButton radioButton2;

	private RadioButton radioButton3;

	private RadioButton radioButton4;

	private GroupBox groupBox33;

	private RadioButton radioButton5;

	private RadioButton radioButton6;

	private GroupBox groupBox34;

	private RadioButton radioButton7;

	private RadioButton radioButton8;

	private GroupBox groupBox35;

	private RadioButton radioButton9;

	private RadioButton radioButton10;

	private RadioButton radioButton11;

	/// <summary>
	/// A System.Timers.Timer raises Elapsed on a pool thread unless SynchronizingObject is set, so
	/// handlers that touch controls must marshal back with Invoke or BeginInvoke.
	/// </summary>
	private System.Timers.Timer timer1;

	private ComboBox comboBox6;

	private Label label32;

	private Button button31;

	private Panel panel13;

	private ComboBox comboBox7;

	private Label label33;

	private DataGridView dataGridView12;

	private Button button32;

	private Button button33;

	private Label label34;

	private Label label35;

	private Panel panel14;

	private GroupBox groupBox36;

	private ComboBox comboBox8;

	private Label label36;

	private DataGridView dataGridView13;

	private Label label37;

	private DataGridViewTextBoxColumn textColumn9;

	private GroupBox groupBox37;

	private DataGridView dataGridView14;

	private ComboBox comboBox9;

	private GroupBox groupBox38;

	private DataGridView dataGridView15;

	private DataGridViewTextBoxColumn textColumn10;

	private DataGridViewTextBoxColumn textColumn11;

	private DataGridViewTextBoxColumn textColumn12;

	private DataGridViewTextBoxColumn textColumn13;

	private DataGridViewTextBoxColumn textColumn14;

	private DataGridViewTextBoxColumn textColumn15;

	private DataGridViewTextBoxColumn textColumn16;

	private GroupBox groupBox39;

	private DataGridView dataGridView16;

	private GroupBox groupBox40;

	private Panel panel15;

	private GroupBox groupBox41;

	private ComboBox comboBox10;

	private Label label38;

	private DataGridView dataGridView17;

	private Label label39;

	private DataGridViewTextBoxColumn textColumn17;

	private GroupBox groupBox42;

	private GroupBox groupBox43;

	private DataGridView dataGridView18;

	private GroupBox groupBox44;

	private CheckBox checkBox4;

	private TabControl tabControl1;

	private TabPage tabPage1;

	private TabPage tabPage2;

	private TabPage tabPage3;

	private TabPage tabPage4;

	private TabPage tabPage5;

	private GroupBox groupBox45;

	private DataGridView dataGridView19;

	private DataGridViewTextBoxColumn textColumn18;

	private ComboBox comboBox11;

	private Label label40;

	private DataGridViewTextBoxColumn textColumn19;

	private TabPage tabPage6;

	private GroupBox groupBox46;

	private DataGridView dataGridView20;

	private DataGridViewTextBoxColumn textColumn20;

	private DataGridViewTextBoxColumn textColumn21;

	private DataGridViewTextBoxColumn textColumn22;

	private DataGridViewTextBoxColumn textColumn23;

	private DataGridViewTextBoxColumn textColumn24;

	private DataGridViewTextBoxColumn textColumn25;

	private DataGridViewTextBoxColumn textColumn26;

	private GroupBox groupBox47;

	private Button button34;

	private Button button35;

	private TextBox textBox15;

	private Panel panel16;

	private TabControl tabControl2;

	private TabPage tabPage7;

	private GroupBox groupBox48;

	private RadioButton radioButton12;

	private RadioButton radioButton13;

	private Button button36;

	private RadioButton radioButton14;

	private Button button37;

	private TextBox textBox16;

	private GroupBox groupBox49;

	private Button button38;

	private Button button39;

	private RadioButton radioButton15;

	private RadioButton radioButton16;

	private Button button40;

	private TextBox textBox17;

	private Label label41;

	private Label label42;

	private TabPage tabPage8;

	private GroupBox groupBox50;

	private GroupBox groupBox51;

	private TextBox textBox18;

	private RadioButton radioButton17;

	private RadioButton radioButton18;

	private GroupBox groupBox52;

	private RadioButton radioButton19;

	private TextBox textBox19;

	private RadioButton radioButton20;

	private GroupBox groupBox53;

	private TextBox textBox20;

	private Button button41;

	private GroupBox groupBox54;

	private Button button42;

	private Button button43;

	private RadioButton radioButton21;

	private RadioButton radioButton22;

	private TextBox textBox21;

	private Label label43;

	private Panel panel17;

	private GroupBox groupBox55;

	private Button button44;

	private Button button45;

	private TextBox textBox22;

	private GroupBox groupBox56;

	private GroupBox groupBox57;

	private Button button46;

	private RadioButton radioButton23;

	private RadioButton radioButton24;

	private GroupBox groupBox58;

	private TextBox textBox23;

	private GroupBox groupBox59;

	private TextBox textBox24;

	private Button button47;

	private Button button48;

	private GroupBox groupBox60;

	private Button button49;

	private Label label44;

	private Button button50;

	private Button button51;

	private Button button52;

	private Panel panel18;

	private GroupBox groupBox61;

	private Button button53;

	private TextBox textBox25;

	private GroupBox groupBox62;

	private Button button54;

	private TextBox textBox26;

	private Label label45;

	private Panel panel19;

	private GroupBox groupBox63;

	private Button button55;

	private TextBox textBox27;

	private GroupBox groupBox64;

	private Button button56;

	private TextBox textBox28;

	private Label label46;

	private Label label47;

	private Label label48;

	private Panel panel20;

	private Label label49;

	private TabControl tabControl3;

	private TabPage tabPage9;

	private Button button57;

	private DataGridView dataGridView21;

	private TabControl tabControl4;

	private TabPage tabPage10;

	private TabPage tabPage11;

	private TabPage tabPage12;

	private TabPage tabPage13;

	private TabPage tabPage14;

	private TabPage tabPage15;

	private TabPage tabPage16;

	private TabPage tabPage17;

	private DataGridView dataGridView22;

	private DataGridViewTextBoxColumn textColumn27;

	private DataGridViewTextBoxColumn textColumn28;

	private DataGridViewTextBoxColumn textColumn29;

	private DataGridViewTextBoxColumn textColumn30;

	private DataGridViewTextBoxColumn textColumn31;

	private DataGridViewTextBoxColumn textColumn32;

	private DataGridViewTextBoxColumn textColumn33;

	private DataGridViewTextBoxColumn textColumn34;

	private DataGridViewTextBoxColumn textColumn35;

	private DataGridViewTextBoxColumn textColumn36;

	private DataGridViewTextBoxColumn textColumn37;

	private DataGridViewTextBoxColumn textColumn38;

	private DataGridView dataGridView23;

	private DataGridViewTextBoxColumn textColumn39;

	private DataGridView dataGridView24;

	private DataGridViewTextBoxColumn textColumn40;

	private DataGridViewTextBoxColumn textColumn41;

	private DataGridViewTextBoxColumn textColumn42;

	private DataGridViewTextBoxColumn textColumn43;

	private DataGridViewTextBoxColumn textColumn44;

	private DataGridViewTextBoxColumn textColumn45;

	private DataGridViewTextBoxColumn textColumn46;

	private DataGridViewTextBoxColumn textColumn47;

	private DataGridViewTextBoxColumn textColumn48;

	private DataGridViewTextBoxColumn textColumn49;

	private DataGridViewTextBoxColumn textColumn50;

	private DataGridView dataGridView25;

	private DataGridViewTextBoxColumn textColumn51;

	private DataGridView dataGridView26;

	private DataGridViewTextBoxColumn textColumn52;

	private DataGridViewTextBoxColumn textColumn53;

	private DataGridViewTextBoxColumn textColumn54;

	private DataGridViewTextBoxColumn textColumn55;

	private DataGridViewTextBoxColumn textColumn56;

	private DataGridViewTextBoxColumn textColumn57;

	private DataGridViewTextBoxColumn textColumn58;

	private DataGridViewTextBoxColumn textColumn59;

	private DataGridViewTextBoxColumn textColumn60;

	private DataGridViewTextBoxColumn textColumn61;

	private DataGridViewTextBoxColumn textColumn62;

	private DataGridView dataGridView27;

	private DataGridViewTextBoxColumn textColumn63;

	private DataGridView dataGridView28;

	private DataGridViewTextBoxColumn textColumn64;

	private DataGridViewTextBoxColumn textColumn65;

	private DataGridViewTextBoxColumn textColumn66;

	private DataGridViewTextBoxColumn textColumn67;

	private DataGridViewTextBoxColumn textColumn68;

	private DataGridViewTextBoxColumn textColumn69;

	private DataGridViewTextBoxColumn textColumn70;

	private DataGridViewTextBoxColumn textColumn71;

	private DataGridViewTextBoxColumn textColumn72;

	private DataGridViewTextBoxColumn textColumn73;

	private DataGridViewTextBoxColumn textColumn74;

	private DataGridView dataGridView29;

	private DataGridViewTextBoxColumn textColumn75;

	private DataGridView dataGridView30;

	private DataGridViewTextBoxColumn textColumn76;

	private DataGridViewTextBoxColumn textColumn77;

	private DataGridViewTextBoxColumn textColumn78;

	private DataGridViewTextBoxColumn textColumn79;

	private DataGridViewTextBoxColumn textColumn80;

	private DataGridViewTextBoxColumn textColumn81;

	private DataGridViewTextBoxColumn textColumn82;

	private DataGridViewTextBoxColumn textColumn83;

	private DataGridViewTextBoxColumn textColumn84;

	private DataGridViewTextBoxColumn textColumn85;

	private DataGridViewTextBoxColumn textColumn86;

	private DataGridView dataGridView31;

	private DataGridViewTextBoxColumn textColumn87;

	private DataGridView dataGridView32;

	private DataGridViewTextBoxColumn textColumn88;

	private DataGridViewTextBoxColumn textColumn89;

	private DataGridViewTextBoxColumn textColumn90;

	private DataGridViewTextBoxColumn textColumn91;

	private DataGridViewTextBoxColumn textColumn92;

	private DataGridViewTextBoxColumn textColumn93;

	private DataGridViewTextBoxColumn textColumn94;

	private DataGridViewTextBoxColumn textColumn95;

	private DataGridViewTextBoxColumn textColumn96;

	private DataGridViewTextBoxColumn textColumn97;

	private DataGridViewTextBoxColumn textColumn98;

	private DataGridView dataGridView33;

	private DataGridViewTextBoxColumn textColumn99;

	private DataGridView dataGridView34;

	private DataGridViewTextBoxColumn textColumn100;

	private DataGridViewTextBoxColumn textColumn101;

	private DataGridViewTextBoxColumn textColumn102;

	private DataGridViewTextBoxColumn textColumn103;

	private DataGridViewTextBoxColumn textColumn104;

	private DataGridViewTextBoxColumn textColumn105;

	private DataGridViewTextBoxColumn textColumn106;

	private DataGridViewTextBoxColumn textColumn107;

	private DataGridViewTextBoxColumn textColumn108;

	private DataGridViewTextBoxColumn textColumn109;

	private DataGridViewTextBoxColumn textColumn110;

	private DataGridView dataGridView35;

	private DataGridViewTextBoxColumn textColumn111;

	private DataGridView dataGridView36;

	private DataGridViewTextBoxColumn textColumn112;

	private DataGridViewTextBoxColumn textColumn113;

	private DataGridViewTextBoxColumn textColumn114;

	private DataGridViewTextBoxColumn textColumn115;

	private DataGridViewTextBoxColumn textColumn116;

	private DataGridViewTextBoxColumn textColumn117;

	private DataGridViewTextBoxColumn textColumn118;

	private DataGridViewTextBoxColumn textColumn119;

	private DataGridViewTextBoxColumn textColumn120;

	private DataGridViewTextBoxColumn textColumn121;

	private DataGridViewTextBoxColumn textColumn122;

	private GroupBox groupBox65;

	private Button button58;

	private CheckBox checkBox5;

	private Button button59;

	private Button button60;

	private TextBox textBox29;

	/// <summary>
	/// Same threading rule as timer1: Elapsed does not run on the UI thread by default.
	/// </summary>
	private System.Timers.Timer timer2;

	private GroupBox groupBox66;

	private Button button61;

	private TextBox textBox30;

	private Panel panel21;

	private GroupBox groupBox67;

	private ComboBox comboBox12;

	private Label label50;

	private DataGridView dataGridView37;

	private Label label51;

	private DataGridViewTextBoxColumn textColumn123;

	private GroupBox groupBox68;

	private DataGridView dataGridView38;

	private GroupBox groupBox69;

	private GroupBox groupBox70;

	private GroupBox groupBox71;

	private Button button62;

	private TextBox textBox31;

	private TextBox textBox32;

	private Label label52;

	private GroupBox groupBox72;

	private Label label53;

	private TextBox textBox33;

	private Button button63;

	private CheckBox checkBox6;

	private GroupBox groupBox73;

	private TextBox textBox34;

	private Label label54;

	private Label label55;

	private TabPage tabPage18;

	private GroupBox groupBox74;

	private Button button64;

	private GroupBox groupBox75;

	private Button button65;

	private Button button66;

	private DataGridView dataGridView39;

	private DataGridView dataGridView40;

	private DataGridViewTextBoxColumn textColumn124;

	private DataGridViewTextBoxColumn textColumn125;

	private DataGridViewTextBoxColumn textColumn126;

	private DataGridViewTextBoxColumn textColumn127;

	private DataGridViewTextBoxColumn textColumn128;

	private DataGridViewTextBoxColumn textColumn129;

	private CheckBox checkBox7;

	private CheckBox checkBox8;

	private Label label56;

	private CheckBox checkBox9;

	private Label label57;

	/// <summary>
	/// Same threading rule as the other System.Timers.Timer fields.
	/// </summary>
	private System.Timers.Timer timer3;

	private DataGridViewTextBoxColumn textColumn130;

	private DataGridViewTextBoxColumn textColumn131;

	private DataGridViewTextBoxColumn textColumn132;

	private DataGridViewTextBoxColumn textColumn133;

	private DataGridViewTextBoxColumn textColumn134;

	private DataGridViewTextBoxColumn textColumn135;

	private GroupBox groupBox76;

	private Label label58;

	private TextBox textBox35;

	private Button button67;

	private DataGridViewTextBoxColumn textColumn136;

	private ByteEntryForm passwordDialog;

	private OutputFileForm outputFileDialog;

	private bool isInitialized = false;

	/// <summary>
	/// The array is allocated with three slots, but each slot starts null; the Label objects must
	/// be stored in it before any element is used. The same holds for labelGroup2.
	/// </summary>
	private Label[] labelGroup1 = new Label[3];

	private Label[] labelGroup2 = new Label[3];

	/// <summary>
	/// StreamWriter buffers its output, so text reaches the file only on Flush, on AutoFlush, or
	/// when the writer is disposed; an unclosed writer can lose its last lines.
	/// </summary>
	private StreamWriter logWriter;

	private StreamingSession streamingSession;

	/// <summary>
	/// Field initializers run before the constructor body, so this dialog exists as soon as the
	/// form is constructed, unlike the other dialog fields, which start null.
	/// </summary>
	private TextEntryDialog textEntryDialog = new TextEntryDialog();

	/// <summary>
	/// voltageRangeA and voltageRangeB start at 0.0 because they have no initializer, while
	/// voltageRangeC starts at 10.0.
	/// </summary>
	private double voltageRangeA;

	private double voltageRangeB;

	private double voltageRangeC = 10.0;

	private BackgroundWorker backgroundWorker5;

	private HardwareStatusForm hardwareStatusForm;

	/// <summary>
	/// Null until assigned, like settingsTableRows and logLines below.
	/// </summary>
	private List<stagepostablerows> postTableRows;

	private List<stagesettingstablerows> settingsTableRows;

	private List<string> logLines;

	/// <summary>
	/// These seven doubles get fixed start values per instance; nothing here changes them.
	/// </summary>
	private double offsetA = 10.0;

	private double offsetB = 12.0;

	private double offsetC = 14.0;

	private double offsetD = 10.0;

	private double timebaseSeconds = 12.0;

	private double triggerLevel = 14.0;

	private double triggerHysteresis = 10.0;

	/// <summary>
	/// Another worker under the same rule: only its DoWork handler runs off the UI thread.
	/// </summary>
	private BackgroundWorker backgroundWorker6;

	private bool isConnected = false;

	/// <summary>
	/// The same native FT_ListDevices entry point is declared three times, with different managed
	/// parameter types, so that one function can be called for a count, a string buffer or a
	/// number. This form passes the first argument by reference so the driver can write a count or
	/// value into it.
	/// </summary>
	[DllImport("ftd2xx.dll", CharSet = CharSet.Ansi)]
	private static extern uint FT_ListDevices(ref uint p0, string p1, uint p2);
	/// <summary>
	/// Here the first argument is a plain value such as an index, and the StringBuilder receives a
	/// text result. With CharSet.Ansi the text comes back as 8-bit characters. The builder needs
	/// enough capacity before the call, because the driver writes into its buffer.
	/// </summary>
	[DllImport("ftd2xx.dll", CharSet = CharSet.Ansi)]
	private static extern uint FT_ListDevices(uint p0, StringBuilder p1, uint p2);
	/// <summary>
	/// This variant receives a number through the second argument rather than text.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_ListDevices(uint p0, ref uint p1, uint p2);
	/// <summary>
	/// Opens a device identified by a string, marshalled as ANSI, with the flags value saying how
	/// the string is matched. On success the driver writes the handle into p2.
	/// </summary>
	[DllImport("ftd2xx.dll", CharSet = CharSet.Ansi)]
	private static extern uint FT_OpenEx(string p0, uint p1, ref IntPtr p2);
	/// <summary>
	/// Same entry point as above, with the identifier passed as a number instead of a string.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_OpenEx(uint p0, uint p1, ref IntPtr p2);
	/// <summary>
	/// Opens by zero-based device index, so index 0 is the first device listed. The handle arrives
	/// through the ref argument. Every D2XX function returns a status, and 0 means success.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_Open(uint p0, ref IntPtr p1);
	/// <summary>
	/// Releases the handle from FT_Open or FT_OpenEx; after this, that IntPtr must not be passed to
	/// any FT_ call.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_Close(IntPtr p0);
	/// <summary>
	/// Reads up to p2 bytes into p1 and reports through p3 how many actually arrived. When the read
	/// timeout expires, the call can succeed with fewer bytes, so p3 rather than p2 gives the valid
	/// length.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_Read(IntPtr p0, byte[] p1, uint p2, ref uint p3);
	/// <summary>
	/// Writes p2 bytes from p1; p3 returns how many were written, which can be fewer than asked if
	/// the write timeout expires.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_Write(IntPtr p0, byte[] p1, uint p2, ref uint p3);
	/// <summary>
	/// Sends a reset to the device itself; settings such as baud rate may need to be applied again
	/// afterwards.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_ResetDevice(IntPtr p0);
	/// <summary>
	/// Resets the port on the host side without re-enumerating the device.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_ResetPort(IntPtr p0);
	/// <summary>
	/// EntryPoint maps this managed name to the native FT_CyclePort. Cycling makes the device
	/// re-enumerate, so the current handle must be closed and the device opened again.
	/// </summary>
	[DllImport("ftd2xx.dll", EntryPoint = "FT_CyclePort")]
	private static extern uint CyclePort(IntPtr p0);
	/// <summary>
	/// p1 is a bit mask: 1 clears the receive buffer and 2 clears the transmit buffer, so 3 clears
	/// both.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_Purge(IntPtr p0, uint p1);
	/// <summary>
	/// Sets how many times the driver retries resetting a USB pipe.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetResetPipeRetryCount(IntPtr p0, uint p1);
	/// <summary>
	/// Read and write timeouts in milliseconds, which bound how long FT_Read and FT_Write can
	/// block.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetTimeouts(IntPtr p0, uint p1, uint p2);
	/// <summary>
	/// Takes word length, stop bits and parity in that order; for example 8, 0, 0 gives eight data
	/// bits, one stop bit and no parity.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetDataCharacteristics(IntPtr p0, byte p1, byte p2, byte p3);
	/// <summary>
	/// Returns the number of bytes already waiting in the receive queue. Reading exactly that many
	/// with FT_Read avoids waiting on the read timeout.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_GetQueueStatus(IntPtr p0, ref uint p1);
	/// <summary>
	/// Reads the latency timer, in milliseconds, into p1; FT_SetLatencyTimer below writes it.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_GetLatencyTimer(IntPtr p0, ref byte p1);
	/// <summary>
	/// Sets the latency timer in milliseconds. A shorter value sends partial USB packets to the
	/// host sooner, at the cost of more, smaller transfers.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetLatencyTimer(IntPtr p0, byte p1);
	/// <summary>
	/// Sets the USB transfer sizes in bytes for the in and out directions; the driver expects the
	/// in size to be a multiple of 64.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetUSBParameters(IntPtr p0, uint p1, uint p2);
	/// <summary>
	/// Sets the baud rate as a plain number of bits per second.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetBaudRate(IntPtr p0, uint p1);
	/// <summary>
	/// Sets the flow-control mode; the two byte arguments are the XON and XOFF characters, which
	/// matter only in XON/XOFF mode.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetFlowControl(IntPtr p0, uint p1, byte p2, byte p3);
	/// <summary>
	/// p1 is a pin direction mask and p2 the bit mode; mode 0 returns the chip to its default mode.
	/// </summary>
	[DllImport("ftd2xx.dll")]
	private static extern uint FT_SetBitMode(IntPtr p0, byte p1, byte p2);
	/// <summary>
	/// Opens the first available unit and returns its handle through the out parameter. That short
	/// value is the first argument of every other ps4000 call declared here.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000OpenUnit(out short p0);
	/// <summary>
	/// Closes the unit opened by ps4000OpenUnit; the handle is no longer valid afterwards.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000CloseUnit(short p0);
	/// <summary>
	/// Starts a block capture. Its arguments are the pre-trigger and post-trigger sample counts,
	/// the timebase index, an oversample factor, an out value for time the unit is busy, and the
	/// segment index. Then come the callback the driver invokes when data is ready and a pointer
	/// handed back to that callback. Data should be read with ps4000GetValues only after that
	/// callback fires.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000RunBlock(short p0, int p1, int p2, uint p3, short p4, out int p5, ushort p6, BlockReadyCallback p7, IntPtr p8);
	/// <summary>
	/// Stops block, rapid-block or streaming capture; it also ends a capture that is still waiting
	/// for a trigger.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000Stop(short p0);
	/// <summary>
	/// Sets up one channel before a capture starts, taking the channel, two short values and a
	/// Coupling value.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetChannel(short p0, Channel p1, short p2, short p3, Coupling p4);
	/// <summary>
	/// Registers the array the driver fills for one channel on later ps4000GetValues calls. The
	/// same array instance is the one read back, and p3 gives its length in samples.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetDataBuffer(short p0, Channel p1, short[] p2, int p3);
	/// <summary>
	/// Like ps4000SetDataBuffer, but with two arrays per channel: one for the maximum and one for
	/// the minimum of each aggregated group when downsampling.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetDataBuffers(short p0, Channel p1, short[] p2, short[] p3, int p4);
	/// <summary>
	/// Sets one trigger threshold direction for each of six sources at once, in parameter order.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetTriggerChannelDirections(short p0, ThresholdDirection p1, ThresholdDirection p2, ThresholdDirection p3, ThresholdDirection p4, ThresholdDirection p5, ThresholdDirection p6);
	/// <summary>
	/// Checks a timebase index against a sample count. It returns, through out parameters, the
	/// sample interval as a float and the largest sample count that fits. Calling it before
	/// ps4000RunBlock confirms the timebase is usable.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000GetTimebase2(short p0, uint p1, int p2, out float p3, short p4, out int p5, ushort p6);
	/// <summary>
	/// Copies captured samples into the registered buffers, starting at index p1. p2 goes in as the
	/// number wanted and comes back as the number delivered. Then come the downsample ratio, the
	/// ratio mode and the segment index; p6 returns per-channel overflow bits.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000GetValues(short p0, uint p1, ref uint p2, uint p3, RatioMode p4, ushort p5, out short p6);
	/// <summary>
	/// Adds a pulse-width condition to the trigger. p2 is the number of entries in the condition
	/// array, followed by a direction, two width limits and the pulse-width type.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetPulseWidthQualifier(short p0, PulseWidthCondition[] p1, short p2, ThresholdDirection p3, uint p4, uint p5, PulseWidthType p6);
	/// <summary>
	/// Sets threshold properties for each trigger channel. p2 is the array length and p4 an
	/// auto-trigger timeout in milliseconds, where 0 means wait for a real trigger.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetTriggerChannelProperties(short p0, TriggerChannelProperties[] p1, short p2, short p3, int p4);
	/// <summary>
	/// Combines the channel states into trigger conditions; p2 is the number of entries in the
	/// array.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetTriggerChannelConditions(short p0, TriggerChannelConditions[] p1, short p2);
	/// <summary>
	/// Delays the trigger point by p1 sample periods after the trigger event.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetTriggerDelay(short p0, uint p1);
	/// <summary>
	/// Writes the info string selected by p4 into the StringBuilder, whose capacity must match p2.
	/// p3 returns the length the driver needed, so a short buffer can be detected.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000GetUnitInfo(short p0, StringBuilder p1, short p2, out short p3, int p4);
	/// <summary>
	/// Starts streaming. p1 goes in as the requested sample interval and comes back as the interval
	/// actually used, in the given TimeUnits. Next come the pre- and post-trigger sample limits,
	/// the auto-stop switch, the downsample ratio and the overview buffer size.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000RunStreaming(short p0, ref uint p1, TimeUnits p2, uint p3, uint p4, bool p5, uint p6, uint p7);
	/// <summary>
	/// Must be polled repeatedly during streaming; each call makes the driver invoke the callback
	/// with any newly available samples.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000GetStreamingLatestValues(short p0, ExtendedWordCallback p1, IntPtr p2);
	/// <summary>
	/// Sets how many captures one run collects into memory segments. The count must not exceed the
	/// segments set up by ps4000MemorySegments.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetNoOfCaptures(short p0, ushort p1);
	/// <summary>
	/// Splits capture memory into p1 segments and returns through p2 the sample count available in
	/// each; more segments means fewer samples per segment.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000MemorySegments(short p0, ushort p1, out int p2);
	/// <summary>
	/// Registers a buffer for one channel and one segment, the last argument being the segment
	/// index. Each segment in a bulk read needs its own buffer.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetDataBufferBulk(short p0, Channel p1, short[] p2, int p3, ushort p4);
	/// <summary>
	/// Reads segments p2 through p3 in one call. p1 is the sample count in and out, and p4 receives
	/// one overflow value per segment, so it needs at least p3 - p2 + 1 entries.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000GetValuesBulk(short p0, ref uint p1, ushort p2, ushort p3, short[] p4);
	/// <summary>
	/// Sets a single-channel level trigger. Its arguments are an enable flag, the source channel, a
	/// threshold in ADC counts, the direction, a delay in samples, and an auto-trigger time in
	/// milliseconds, where 0 means wait indefinitely.
	/// </summary>
	[DllImport("ps4000.dll")]
	private static extern short ps4000SetSimpleTrigger(short p0, short p1, Channel p2, short p3, ThresholdDirection p4, uint p5, short p6);
}
