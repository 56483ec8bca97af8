/*
 * Sets up the main window and holds the helpers that later fill its grids and code list. The
 * constructor picks an overlay mode from the tier that HPD.Common reports and ends the process for
 * any other tier. It then builds the active profile, lays out the form and reads one command-line
 * option that can set busy, index or ready flags in configurator.global. Two static dictionaries
 * map integer codes to display text. Each nested helper class keeps its inputs in public fields,
 * which the caller fills before running one of its methods; those methods then write into grids or
 * the code list on the owning form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using HPD;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public sealed partial class MainForm : Form
{
    private int[] ColumnWidths = new int[4] { 50, 10, 10, 20 };

    /// <summary>
    /// -32768 is short.MinValue, the smallest value a short can hold, so no short offset can be
    /// lower than this start value.
    /// </summary>
    private short MinimumOffset = -32768;
    /// <summary>
    /// Declared as a float, so arithmetic with it runs in single precision unless it is widened to
    /// double.
    /// </summary>
    private float ScaleFactor = 12.5f;
    private int MaxCount = 100000;

    /// <summary>
    /// Field initialisers run before the constructor body, so this text and the worker below exist
    /// before the tier check can end the process.
    /// </summary>
    private string titleText = StringTable.akg(612247314);
    private BackgroundWorker backgroundWorker = new BackgroundWorker();

    public MainForm()
    {
        Text = StringTable.akg(612260891) + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        //check machine works only for HPD1 HPD2
        HPD.Common.Tier tier = HPD.Common.GetTier();
        // Only Tier3 and Tier2 keep the program running. Tier3 selects OverlayMode.HPDI and Tier2
        // selects OverlayMode.HPD.
        if (tier == HPD.Common.Tier.Tier3)
        {
            configurator.global.CurrentMode = OverlayMode.HPDI;
        }
        else if (tier == HPD.Common.Tier.Tier2)
        {
            configurator.global.CurrentMode = OverlayMode.HPD;
        }
        else
        {
            // Every other tier shows the error box and then calls Environment.Exit(0). That ends
            // the whole process with exit code 0, so none of the later setup runs.
            MessageBox.Show(StringTable.akg(612261827), StringTable.akg(612261784), MessageBoxButtons.OK, MessageBoxIcon.Error);
            System.Environment.Exit(0);
        }
        // Reached only after the tier check passed, so CurrentMode is already set when the profile
        // is built from the startup folder.
        configurator.global.ActiveProfileValue = new HPD.D100(Application.StartupPath);
        initialiseForm();
        // Set after initialiseForm, so this 878 by 710 size replaces any size applied while the
        // form was being laid out.
        Size = new Size(878, 710);
        // Binds the delegate to BlockCallback on this particular form instance.
        blockReadyCallback = new BlockReadyCallback(this.BlockCallback);

        // Parse the command line arguments.
        //The arguments are stored in a List<string> arguments:
        List<string> arguments = Environment.GetCommandLineArgs().ToList();
        // Element 0 of GetCommandLineArgs is the program path, and IndexOf returns the first match
        // or -1. List<string>.IndexOf compares with the default string equality, so the option
        // name must match exactly, including case.
        int optionIndex = arguments.IndexOf(StringTable.akg(612261819));
        // Requires a value after the option. For example, with arguments ["app.exe", option] the
        // count is 2 and the index is 1; since 1 + 1 < 2 is false, the option is ignored.
        if (optionIndex >= 0 && optionIndex + 1 < arguments.Count)
        {
            string optionValue = arguments[optionIndex + 1];
            //Convert the optionValue into lower case
            //Remove leading and trailing spaces from the optionValue variable:
            optionValue = optionValue.ToLower().Trim();
            // The value is compared after ToLower (current culture) and Trim. Each of the three
            // recognised values sets IsBusy and appends its own title suffix. Any other value
            // leaves configurator.global and the title unchanged.
            if (optionValue == StringTable.akg(612261696))
            {
                configurator.global.IsBusy = true;
                Text = Text + StringTable.akg(612261711);
                // The first two values differ only in the ActiveIndex they select, 0 or 1. The
                // third value sets IsReady instead of an index.
                configurator.global.ActiveIndex = 0;
            }
            else if (optionValue == StringTable.akg(612261735))
            {
                configurator.global.IsBusy = true;
                Text = Text + StringTable.akg(612261747);
                configurator.global.ActiveIndex = 1;
            }
            else if (optionValue == StringTable.akg(612261640))
            {
                configurator.global.IsBusy = true;
                Text = Text + StringTable.akg(612261655);
                configurator.global.IsReady = true;
            }
        }
    }

    /// <summary>
    /// The components container is disposed only when disposing is true. base.Dispose always runs,
    /// whichever path is taken.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing){ if (components != null) { components.Dispose(); } }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Shared by every instance because it is static. It maps an integer code to display text.
    /// Error codes are whole thousands in the 101000-106000 range. A lookup of any other code
    /// throws KeyNotFoundException unless TryGetValue is used.
    /// </summary>
    static Dictionary<int, string> errorMessages = new Dictionary<int, string>()
        {
            { 101000, StringTable.akg(612261679) },
            { 102000, StringTable.akg(612261574) },
            { 103000, StringTable.akg(612261598) },
            { 104000, StringTable.akg(612261623) },
            { 105000, StringTable.akg(612261522) },
            { 106000, StringTable.akg(612261546) }
        };

    /// <summary>
    /// Static like errorMessages, so every instance sees the same code-to-text map.
    /// Status codes run from 201000 to 210000 in steps of 1000. The first two status codes share
    /// their strings with the first two error codes.
    /// </summary>
    static Dictionary<int, string> statusMessages = new Dictionary<int, string>()
        {
            { 201000, StringTable.akg(612261679) },
            { 202000, StringTable.akg(612261574) },
            { 203000, StringTable.akg(612261442) },
            { 204000, StringTable.akg(612261465) },
            { 205000, StringTable.akg(612261490) },
            { 206000, StringTable.akg(612261390) },
            { 207000, StringTable.akg(612261411) },
            { 208000, StringTable.akg(612261439) },
            { 209000, StringTable.akg(612258257) },
            { 210000, StringTable.akg(612258282)}
        };

    /// <summary>
    /// Holds the values that one grid write needs. The caller sets owner, rowIndex, and
    /// pendingValue or pendingValues, then calls a Push or SetStatusText method. Each of those
    /// writes column 0 of stageSettingsGrid. Every cast unboxes, so pendingValue must hold exactly
    /// the boxed type the method expects. A boxed int passed to a double method throws
    /// InvalidCastException.
    /// </summary>
    private sealed class GridRefresher
    {
        public int savedCount;
        public MainForm owner;
        public int savedSelectedIndex;
        public int savedRowCount;
        public int rowIndex;
        public object pendingValue;
        public object[] pendingValues;
        public int secondRowIndex;
        public int thirdRowIndex;
        /// <summary>
        /// Records the entry count and the selected index of entryList together, so both reflect
        /// the same moment.
        /// </summary>
        internal void CaptureSelectionState()
        {
            savedCount = owner.EntryCount();
            savedSelectedIndex = owner.entryList.SelectedIndex;
        }
        /// <summary>
        /// Keeps the row count of stageSettingsGrid as it stands when this call runs.
        /// </summary>
        internal void CaptureRowCount()
        {
            savedRowCount = owner.stageSettingsGrid.Rows.Count;
        }
        /// <summary>
        /// Besides writing the text, this unlocks the cell and clears its back colour to
        /// Color.Empty so the grid's default style shows. That undoes the grey, read-only state
        /// that RefreshStageSettingsRows gives to blanked rows. PushDoubleToCell2 does exactly the
        /// same.
        /// </summary>
        internal void PushDoubleToCell1()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
            owner.stageSettingsGrid[0, rowIndex].ReadOnly = false;
            owner.stageSettingsGrid[0, rowIndex].Style.BackColor = Color.Empty;
        }
        internal void PushDoubleToCell2()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
            owner.stageSettingsGrid[0, rowIndex].ReadOnly = false;
            owner.stageSettingsGrid[0, rowIndex].Style.BackColor = Color.Empty;
        }
        /// <summary>
        /// Writes only the value. The cell's ReadOnly flag and colour stay as they were, so a
        /// locked cell stays locked.
        /// </summary>
        internal void PushDoubleToCell3()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell4()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        /// <summary>
        /// The unbox needs a boxed int. A boxed long or short throws, even when its value would fit
        /// in an int.
        /// </summary>
        internal void PushIntToCell1()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell2()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell3()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell4()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell5()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell6()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell7()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushIntToCell8()
        {
            int value;
            value = (int)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        /// <summary>
        /// bool.ToString produces "True" or "False", and that text is what the cell shows.
        /// </summary>
        internal void PushBoolToCell1()
        {
            bool value;
            value = (bool)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushBoolToCell2()
        {
            bool value;
            value = (bool)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        /// <summary>
        /// Like PushDoubleToCell3, this writes the text and leaves ReadOnly and colour untouched.
        /// The same holds for PushDoubleToCell6 through PushDoubleToCell20.
        /// </summary>
        internal void PushDoubleToCell5()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell6()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell7()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell8()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell9()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell10()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell11()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell12()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell13()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell14()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell15()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell16()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell17()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell18()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell19()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell20()
        {
            double value;
            value = (double)pendingValue;
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        /// <summary>
        /// Runs in a fixed order. First it blanks and locks the two spacing rows, then it reads the
        /// two stage calibration values and writes them. The single rowIndex and pendingValue
        /// fields are reused from one row to the next. This works because Control.Invoke waits
        /// until the delegate has run on the grid's thread, so each write reads the values set just
        /// before it.
        /// </summary>
        internal void RefreshStageSettingsRows()
        {
            //machines before 8.8.3 don't have the moveInterval so need to protect from being
            //called - we can't check at the callsite here as what is checked is the call to controlBoardPropertyIsMissing
            //but the row index is set before calling that function so can only check there
            rowIndex = owner.settingsTableRows.IndexOf(MainForm.stagesettingstablerows.pensensorspacing);
            // IndexOf returns -1 when the row is not part of settingsTableRows. In that case this
            // row is skipped and the grid is not touched.
            if (rowIndex >= 0)
            {
                // Clears the cell, makes it read-only and paints it in SystemColors.Control, so it
                // looks like an inactive control.
                owner.stageSettingsGrid[0, rowIndex].Value = string.Empty;
                owner.stageSettingsGrid[0, rowIndex].ReadOnly = true;
                owner.stageSettingsGrid[0, rowIndex].Style.BackColor = SystemColors.Control;
            }
            //machines before 8.8.3 don't have the penToPenSpacing so need to protect from being
            //called - we can't check at the callsite here as what is checked is the call to controlBoardPropertyIsMissing
            //but the row index is set before calling that function so can only check there
            rowIndex = owner.settingsTableRows.IndexOf(MainForm.stagesettingstablerows.penpenspacing);
            if (rowIndex >= 0)
            {
                owner.stageSettingsGrid[0, rowIndex].Value = string.Empty;
                owner.stageSettingsGrid[0, rowIndex].ReadOnly = true;
                owner.stageSettingsGrid[0, rowIndex].Style.BackColor = SystemColors.Control;
            }
            rowIndex = owner.settingsTableRows.IndexOf(MainForm.stagesettingstablerows.stagecalfactorx);
            if (rowIndex >= 0)
            {
                //the idea behind having the buttons to reset the stage calibrations is to be able to fix problems with Stage movements
                pendingValue = owner.device.nh(220039, true);
                // A null result skips the write, so the cell keeps whatever text it already had.
                if (pendingValue != null)
                {
                    // Marshals the write onto the thread that owns stageSettingsGrid. This lets
                    // the method itself be called from another thread, for example a background
                    // worker.
                    this.owner.stageSettingsGrid.Invoke(new MethodInvoker(this.PushDoubleToCell21));
                }
            }
            rowIndex = owner.settingsTableRows.IndexOf(MainForm.stagesettingstablerows.stagecalfactory);
            if (rowIndex >= 0)
            {
                // Overwrites pendingValue only after the X write above has finished inside Invoke,
                // so the X cell never receives the Y value.
                pendingValue = owner.device.nh(220041, true);
                if (pendingValue != null)
                {
                    this.owner.stageSettingsGrid.Invoke(new MethodInvoker(this.PushDoubleToCell22));
                }
            }
        }
        /// <summary>
        /// PushDoubleToCell21 and PushDoubleToCell22 are the two targets used by
        /// RefreshStageSettingsRows for the X and Y rows. They write the text and leave the cell's
        /// lock state alone.
        /// </summary>
        internal void PushDoubleToCell21()
        {
            double value;
            value = (double)pendingValue;
            this.owner.stageSettingsGrid[0, this.rowIndex].Value = value.ToString();
        }
        internal void PushDoubleToCell22()
        {
            double value;
            value = (double)pendingValue;
            this.owner.stageSettingsGrid[0, this.rowIndex].Value = value.ToString();
        }
        /// <summary>
        /// The array variants map element 0 to rowIndex, element 1 to secondRowIndex and element 2
        /// to thirdRowIndex. pendingValues must have enough elements, or the index throws
        /// IndexOutOfRangeException, and each element must be a boxed int.
        /// </summary>
        internal void PushArrayIntToCell1()
        {
            int value;
            value = (int)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayIntToCell2()
        {
            int value;
            value = (int)pendingValues[1];
            owner.stageSettingsGrid[0, secondRowIndex].Value = value.ToString();
        }
        internal void PushArrayIntToCell3()
        {
            int value;
            value = (int)pendingValues[2];
            owner.stageSettingsGrid[0, thirdRowIndex].Value = value.ToString();
        }
        /// <summary>
        /// Cells 4 to 6 repeat the mapping of cells 1 to 3. Cells 7 and 8 cover only elements 0 and
        /// 1.
        /// </summary>
        internal void PushArrayIntToCell4()
        {
            int value;
            value = (int)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayIntToCell5()
        {
            int value;
            value = (int)pendingValues[1];
            owner.stageSettingsGrid[0, secondRowIndex].Value = value.ToString();
        }
        internal void PushArrayIntToCell6()
        {
            int value;
            value = (int)pendingValues[2];
            owner.stageSettingsGrid[0, thirdRowIndex].Value = value.ToString();
        }
        internal void PushArrayIntToCell7()
        {
            int value;
            value = (int)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayIntToCell8()
        {
            int value;
            value = (int)pendingValues[1];
            owner.stageSettingsGrid[0, secondRowIndex].Value = value.ToString();
        }
        /// <summary>
        /// Writes fixed table text instead of a value. Cells 1, 2, 4 and 5 use one string and cells
        /// 3, 6, 7 and 8 use the other. Odd-numbered methods target rowIndex and even-numbered ones
        /// target secondRowIndex.
        /// </summary>
        internal void SetStatusTextCell1()
        {
            owner.stageSettingsGrid[0, rowIndex].Value = StringTable.akg(612239849);
        }
        internal void SetStatusTextCell2()
        {
            owner.stageSettingsGrid[0, secondRowIndex].Value = StringTable.akg(612239849);
        }
        internal void SetStatusTextCell3()
        {
            owner.stageSettingsGrid[0, rowIndex].Value = StringTable.akg(612239860);
        }
        internal void SetStatusTextCell4()
        {
            owner.stageSettingsGrid[0, secondRowIndex].Value = StringTable.akg(612239849);
        }
        internal void SetStatusTextCell5()
        {
            owner.stageSettingsGrid[0, rowIndex].Value = StringTable.akg(612239849);
        }
        internal void SetStatusTextCell6()
        {
            owner.stageSettingsGrid[0, secondRowIndex].Value = StringTable.akg(612239860);
        }
        internal void SetStatusTextCell7()
        {
            owner.stageSettingsGrid[0, rowIndex].Value = StringTable.akg(612239860);
        }
        internal void SetStatusTextCell8()
        {
            owner.stageSettingsGrid[0, secondRowIndex].Value = StringTable.akg(612239860);
        }
        /// <summary>
        /// Every double array variant reads only element 0 and writes it to rowIndex. The array
        /// needs at least one element, and that element must be a boxed double.
        /// </summary>
        internal void PushArrayDoubleToCell1()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell2()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell3()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell4()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell5()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell6()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell7()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell8()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell9()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell10()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell11()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell12()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell13()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell14()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell15()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
        internal void PushArrayDoubleToCell16()
        {
            double value;
            value = (double)pendingValues[0];
            owner.stageSettingsGrid[0, rowIndex].Value = value.ToString();
        }
    }

    /// <summary>
    /// Shares the items array and the form with every ItemAdder that points at it. ClearListItems
    /// empties channelCodeList before new numbers are added.
    /// </summary>
    private sealed class ListSelectionHelper
    {
        public MainForm owner;
        public int[] items;
        internal void ClearListItems()
        {
            owner.channelCodeList.Items.Clear();
        }
        /// <summary>
        /// Picks index 0 only when items is non-empty and nothing is selected yet, so an existing
        /// selection is kept. It checks items rather than the list itself, so it expects the list
        /// to already hold the added entries.
        /// </summary>
        internal void SelectFirstItem()
        {
            if (items.Length > 0)
            {
                if (owner.channelCodeList.SelectedIndex < 0)
                {
                    owner.channelCodeList.SelectedIndex = 0;
                }
            }
        }
    }
    /// <summary>
    /// Reaches the form through owner.owner. Each call appends one entry, for example itemNumber 42
    /// becomes "42", so entries appear in the order the calls are made.
    /// </summary>
    private sealed class ItemAdder
    {
        public int itemNumber;
        public ListSelectionHelper owner;
        internal void AddNumberItem()
        {
            owner.owner.channelCodeList.Items.Add(itemNumber.ToString());
        }
    }

    /// <summary>
    /// Compares statusCode with the BlockCheckProgress values cast to int. NotStarted clears the
    /// colour, Failed paints red and Passed paints lime green, and each sets its own table text.
    /// Any other code leaves the cell unchanged. Only the BLOCK_CHECK_COLUMN cell of rowIndex is
    /// touched.
    /// </summary>
    private sealed class RowStatusPainter
    {
        public int statusCode;
        public DataGridView grid;
        public int rowIndex;
        internal void ApplyStatusColor()
        {
            if (statusCode == (int)BlockCheckProgress.NotStarted)
            {
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, rowIndex].Style.BackColor = Color.Empty;
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, rowIndex].Value = StringTable.akg(612239744);
            }
            else if( statusCode == (int)BlockCheckProgress.Failed)
            {
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, rowIndex].Style.BackColor = Color.Red;
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, rowIndex].Value = StringTable.akg(612239759);
            }
            else if (statusCode == (int)BlockCheckProgress.Passed)
            {
                // Passed sets both the back colour and the text.
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, rowIndex].Style.BackColor = Color.LimeGreen;
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, rowIndex].Value = StringTable.akg(612239770);
            }
        }
    }
    /// <summary>
    /// The column that is reset is whichever one BLOCK_CHECK_COLUMN names. Each row loses its
    /// colour and its value is set to null. A grid with zero rows is left as it is.
    /// </summary>
    private sealed class GridColumnClearer
    {
        public DataGridView grid;
        internal void ClearColumnTwo()
        {
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, i].Style.BackColor = Color.Empty;
                grid[(int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN, i].Value = null;
            }
        }
    }

    /// <summary>
    /// Empties the Rows collection of owner.pl, adds rowCount rows and labels the header of row 0
    /// only. rowCount must be at least 1 so that row 0 exists to be labelled.
    /// </summary>
    private sealed class HeaderRowBuilder
    {
        public MainForm owner;
        public int rowCount;
        public int rowIndex;

        internal void BuildHeaderRows()
        {
            owner.pl.Rows.Clear();
            owner.pl.Rows.Add(rowCount);
            rowIndex = 0; //Create a header name
            owner.pl.Rows[rowIndex].HeaderCell.Value = StringTable.akg(612239593);
            owner.pl.Rows[rowIndex].HeaderCell.ToolTipText = StringTable.akg(612239492);
        }
    }
    /// <summary>
    /// Replaces every row of blockCheckGrid with rowCount fresh rows. Each header joins a table
    /// prefix with the index starting from 0, so rowCount 3 gives suffixes "0", "1" and "2". After
    /// the loop the rowIndex field equals rowCount.
    /// </summary>
    private sealed class NumberedRowBuilder
    {
        public MainForm owner;
        public int rowCount;
        public int rowIndex;
        internal void BuildNumberedRows()
        {
            owner.blockCheckGrid.Rows.Clear();
            owner.blockCheckGrid.Rows.Add(rowCount);
            //Create a header name
            for (rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                owner.blockCheckGrid.Rows[rowIndex].HeaderCell.Value = StringTable.akg(612239548) + rowIndex.ToString();
                owner.blockCheckGrid.Rows[rowIndex].HeaderCell.ToolTipText = StringTable.akg(612239443) + rowIndex.ToString();
            }
        }
    }
}
