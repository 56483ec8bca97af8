/*
 * Drives the configurator's MainForm and its dialogs through the Ui helper, with each test's body
 * run inside Ui.Run. Ui.ShownForm seeds the active profile's properties from pairs of a property
 * number and a value. The tests then read controls by field name and press buttons by their
 * caption. The assertions check that settings grids are filled from those properties, that rows
 * without a property are locked, that block-check states are painted and that dialog results show
 * in the status label. configurator.global's ActiveProfileValue is shared, and some tests change
 * it directly.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    /// <summary>
    /// The cell value is cast to string, so a cell with no value gives null rather than throwing.
    /// </summary>
    private static string Cell(MainForm form, string grid, int column, int row)
    {
        return (string)Ui.Field<DataGridView>(form, grid)[column, row].Value;
    }

    [Fact]
    public void SettingsGrids_AreBuiltByTheirHeaderBuilders_AndFilledFromTheDevice()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShownForm((221001, 7.5), (221003, 3), (225003, true), (224001, 12), (229001, 1.25), (229002, 2.5));
            var dpfsParamsGrid = Ui.Field<DataGridView>(form, "dpfsParamsGrid");
            // Fourteen rows are expected, the first labelled by its header builder from the string
            // table.
            Assert.Equal(14, dpfsParamsGrid.Rows.Count);
            Assert.Equal(StringTable.akg(612250621), dpfsParamsGrid.Rows[0].HeaderCell.Value);
            // The expected text uses the current culture's ToString, so the check holds under any
            // culture's decimal mark.
            Assert.Equal(7.5.ToString(), Cell(form, "dpfsParamsGrid", 0, 0));
            Assert.Equal("3", Cell(form, "dpfsParamsGrid", 0, 1));
            // No property is seeded for the third row, so its cell stays null.
            Assert.Null(Cell(form, "dpfsParamsGrid", 0, 2));
            Assert.Equal("True", Cell(form, "nozParamsGrid", 0, 1));
            Assert.Equal(HPD.Common.NozzleInt2Str(12), Cell(form, "maskSetGrid", 0, 0));
            Assert.Equal(new[] { 1.25.ToString(), 2.5.ToString() }, new[] { Cell(form, "dvpFreqGrid", 0, 0), Cell(form, "dvpFreqGrid", 1, 0) });
            Assert.Equal(10, Ui.Field<DataGridView>(form, "plateSettingsGrid").Rows.Count);
            Assert.Equal(9, Ui.Field<DataGridView>(form, "ddSettingsTable").Rows.Count);
            Assert.Equal("stagecalfactorx", Ui.Field<DataGridView>(form, "stageSettingsGrid").Rows[2].HeaderCell.Value);
            form.Dispose();
        });
    }

    [Fact]
    public void StageCalibrationRows_ComeFromTheDevice_AndRowsItLacksAreLocked()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShownForm((220039, 1.5));
            // One property is removed from the profile after the form has been shown.
            configurator.global.ActiveProfileValue.Properties.Remove(220041);
            var stageSettingsGrid = Ui.Field<DataGridView>(form, "stageSettingsGrid");
            Assert.Equal(1.5.ToString(), Cell(form, "stageSettingsGrid", 0, 2));
            // This row has no seeded value, and the test expects 1.0 in it.
            Assert.Equal(1.0.ToString(), Cell(form, "stageSettingsGrid", 0, 3));
            // Rows without a device value are read-only and drawn in the Control background
            // colour.
            Assert.True(stageSettingsGrid[0, 0].ReadOnly);
            Assert.Equal(SystemColors.Control, stageSettingsGrid[0, 1].Style.BackColor);
            form.Dispose();
        });
    }

    [Fact]
    public void BlockCheck_PaintsEachState_AndShowsAFailureInTheOverlay()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShownForm((241001, (int)BlockCheckProgress.NotStarted), (241003, (int)BlockCheckProgress.Failed), (241005, (int)BlockCheckProgress.Passed));
            var blockCheckGrid = Ui.Field<DataGridView>(form, "blockCheckGrid");
            // A stale value is placed in the fourth row, and it is expected to be cleared by the
            // check.
            blockCheckGrid[2, 3].Value = "old";
            Ui.Click(form, "Block check");
            // NotStarted leaves the default colour, Failed paints red and Passed paints lime
            // green.
            Assert.Equal(new[] { Color.Empty, Color.Red, Color.LimeGreen }, Enumerable.Range(0, 3).Select(r => blockCheckGrid[2, r].Style.BackColor));
            Assert.Equal(new[] { 612239744, 612239759, 612239770 }.Select(StringTable.akg), Enumerable.Range(0, 3).Select(r => (string)blockCheckGrid[2, r].Value));
            Assert.Null(blockCheckGrid[2, 3].Value);
            // A failed state shows the overlay. After the failed entry is set to Passed and the
            // check is run again, the overlay is hidden.
            Assert.True(configurator.global.IsOverlayVisible());

            configurator.global.ActiveProfileValue.Properties[241003] = (int)BlockCheckProgress.Passed;
            Ui.Click(form, "Block check");
            Assert.False(configurator.global.IsOverlayVisible());
            form.Dispose();
        });
    }

    private static string StageLabel(HardwareStatusForm status)
    {
        // Both stage tests read the label only through this helper, which pumps the UI before
        // reading it.
        Ui.Pump(600);
        return Ui.Field<Label>(status, "lblStageReady").Text;
    }

    [Fact]
    public void StageStatus_OpenedFromTheForm_ShowsReady()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShownForm();
            string shown = null;
            Ui.Click<HardwareStatusForm>(form, "Stage status", status => { shown = StageLabel(status); status.Close(); });
            Assert.Equal("Stage Ready", shown);
            // Once the status window is closed, the profile's hardware connection is no longer
            // open.
            Assert.False(configurator.global.ActiveProfileValue.Hw.IsOpen);
            form.Dispose();
        });
    }

    [Fact]
    public void StageStatus_ShowsBusyAtTheLimit_AndErrorWhenTheDeviceIsLost()
    {
        Ui.Run(() =>
        {
            // A fresh profile is installed, and marking axis 2 at its plus limit is expected to
            // show Busy; closing the hardware then shows Error.
            configurator.global.ActiveProfileValue = new HPD.D100(".");
            configurator.global.ActiveProfileValue.Hw.Stage.AxesAtLimitPlus.Add(2);
            var status = new HardwareStatusForm();
            status.Show();
            Assert.Equal("Stage Busy", StageLabel(status));
            configurator.global.ActiveProfileValue.Hw.Close();
            Assert.Equal("Stage Error", StageLabel(status));
            status.Close();
        });
    }

    [Fact]
    public void Dialogs_ResultsAreReadBackIntoTheStatus()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShownForm();
            var status = Ui.Field<Label>(form, "lblStatus");
            // The OK and Cancel results of each dialog are expected to show as two different
            // status strings.
            Ui.Click<TextEntryDialog>(form, "Text entry", d => { Ui.Field<TextBox>(d, "tbText").Text = "abc"; Ui.Field<Button>(d, "btnOk").PerformClick(); });
            Assert.Equal(StringTable.Get(612243717), status.Text);
            Ui.Click<ByteEntryForm>(form, "Password", d => Ui.Field<Button>(d, "btnCancel").PerformClick());
            Assert.Equal(StringTable.Get(612243729), status.Text);
            Ui.Click<ByteEntryForm>(form, "Password", d => { Ui.Field<TextBox>(d, "tbPassword").Text = "key"; Ui.Field<Button>(d, "btnOk").PerformClick(); });
            Assert.Equal(StringTable.Get(612243717), status.Text);
            // Setting DialogResult closes the modal dialog without pressing a button.
            Ui.Click<OutputFileForm>(form, "Output file", d => { Ui.Field<TextBox>(d, "tbOutputFile").Text = "/tmp/out.csv"; d.DialogResult = DialogResult.OK; });
            Assert.Equal(StringTable.Get(612243717), status.Text);
            form.Dispose();
        });
    }

    [Fact]
    public void Readings_AreShownWithTheirIndicators_AndTheChannelListsAreLoaded()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShownForm((240001, 42), (240003, 1.5), (240005, 2.5), (240009, 9));
            Assert.Equal(configurator.global.ResourceNames, Ui.Field<ComboBox>(form, "channelNameList").Items.Cast<string>());
            Assert.Equal(configurator.global.CodeList.Select(c => c.ToString()), Ui.Field<ComboBox>(form, "channelCodeList").Items.Cast<string>());
            // Selecting the third channel fills the code box with "81".
            Ui.Field<ComboBox>(form, "channelChooser").SelectedIndex = 2;
            Assert.Equal("81", Ui.Field<TextBox>(form, "channelCodeBox").Text);

            Ui.Click(form, "Read");
            Assert.Equal("42", Ui.Field<TextBox>(form, "countBox").Text);
            Assert.Equal("42", Ui.Field<TextBox>(form, "statusCountBox").Text);
            Assert.Equal("9", Ui.Field<TextBox>(form, "storedCountBox").Text);
            // The first reading is formatted with a format string taken from the string table.
            Assert.Equal(1.5.ToString(StringTable.akg(612247301)), Ui.Field<TextBox>(form, "firstReadingBox").Text);
            Assert.True(Ui.Field<Button>(form, "hp").Enabled);
            Label[] indicators = Ui.Field<Label[]>(form, "labelGroup1");
            // The first two indicators are expected to be light green and the third light gray.
            Assert.Equal(new[] { Color.LightGreen, Color.LightGreen, Color.LightGray }, indicators.Select(l => l.BackColor));
            Assert.Equal(2.5 + StringTable.akg(612247320), Ui.Field<Label[]>(form, "labelGroup2")[1].Text);
            Assert.Equal(StringTable.Get(612243729), Ui.Field<Label>(form, "lblStatus").Text);
            form.Dispose();
        });
    }
}
