using System.Drawing;
using System.Windows.Forms;

public sealed partial class MainForm
{
    // The controls that the form's code uses.
    private DataGridView dpfsParamsGrid, stageSettingsGrid, plateSettingsGrid, fsParamsGrid, dvpFreqGrid, maskSetGrid,
        stagePosGrid, dropVolGrid, dvpConstantsGrid, nozParamsGrid, pl, blockCheckGrid, dispParamsGrid;
    private DataGridView dddispoptionssettings, ddSettingsTable, ddDispCurveTable;
    private ComboBox channelCodeList, channelNameList, channelChooser, entryList;
    private TextBox firstReadingBox, secondReadingBox, countBox, statusCountBox, storedCountBox, channelCodeBox;
    private Button hp, hu, hx, mm;
    private Label lblStatus;

    private Label[] indicatorLabels => labelGroup1;

    private Label[] valueLabels => labelGroup2;

    /// <summary>
    /// The device whose properties the grids show.
    /// </summary>
    private HPD.D100 device => configurator.global.ActiveProfileValue;

    /// <summary>
    /// Builds the window: the settings grids on one page, the readings on the other.
    /// </summary>
    private void initialiseForm()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var settingsPage = new TabPage("Settings");
        var readingsPage = new TabPage("Readings");
        tabs.TabPages.Add(settingsPage);
        tabs.TabPages.Add(readingsPage);

        var grids = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        settingsPage.Controls.Add(grids);
        dpfsParamsGrid = NewGrid(grids, nameof(dpfsParamsGrid), 1);
        stageSettingsGrid = NewGrid(grids, nameof(stageSettingsGrid), 1);
        plateSettingsGrid = NewGrid(grids, nameof(plateSettingsGrid), 1);
        fsParamsGrid = NewGrid(grids, nameof(fsParamsGrid), 1);
        dvpFreqGrid = NewGrid(grids, nameof(dvpFreqGrid), 2);
        maskSetGrid = NewGrid(grids, nameof(maskSetGrid), 1);
        stagePosGrid = NewGrid(grids, nameof(stagePosGrid), 1);
        dropVolGrid = NewGrid(grids, nameof(dropVolGrid), 1);
        dvpConstantsGrid = NewGrid(grids, nameof(dvpConstantsGrid), 1);
        nozParamsGrid = NewGrid(grids, nameof(nozParamsGrid), 1);
        pl = NewGrid(grids, nameof(pl), 1);
        blockCheckGrid = NewGrid(grids, nameof(blockCheckGrid), (int)ConfiguratorColumnAndZeroOffset.ConfiguratorColumn.BLOCK_CHECK_COLUMN + 1);
        dispParamsGrid = NewGrid(grids, nameof(dispParamsGrid), 1);
        dddispoptionssettings = NewGrid(grids, nameof(dddispoptionssettings), 1);
        ddSettingsTable = NewGrid(grids, nameof(ddSettingsTable), 1);
        ddDispCurveTable = NewGrid(grids, nameof(ddDispCurveTable), 1);

        var readings = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        readingsPage.Controls.Add(readings);
        entryList = NewControl<ComboBox>(readings, nameof(entryList));
        channelCodeList = NewControl<ComboBox>(readings, nameof(channelCodeList));
        channelNameList = NewControl<ComboBox>(readings, nameof(channelNameList));
        channelChooser = NewControl<ComboBox>(readings, nameof(channelChooser));
        firstReadingBox = NewControl<TextBox>(readings, nameof(firstReadingBox));
        secondReadingBox = NewControl<TextBox>(readings, nameof(secondReadingBox));
        countBox = NewControl<TextBox>(readings, nameof(countBox));
        statusCountBox = NewControl<TextBox>(readings, nameof(statusCountBox));
        storedCountBox = NewControl<TextBox>(readings, nameof(storedCountBox));
        channelCodeBox = NewControl<TextBox>(readings, nameof(channelCodeBox));
        hp = NewControl<Button>(readings, nameof(hp));
        hu = NewControl<Button>(readings, nameof(hu));
        hx = NewControl<Button>(readings, nameof(hx));
        mm = NewControl<Button>(readings, nameof(mm));
        for (int i = 0; i < labelGroup1.Length; i++)
        {
            labelGroup1[i] = NewControl<Label>(readings, nameof(indicatorLabels) + i);
            labelGroup2[i] = NewControl<Label>(readings, nameof(valueLabels) + i);
        }
        lblStatus = NewControl<Label>(readings, nameof(lblStatus));
        foreach (Button button in new[] { hp, hu, hx, mm })
        {
            button.Enabled = false;
        }
        channelChooser.SelectedIndexChanged += ChannelChosen;

        var commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        NewCommand(commands, "Read", ReadReadings);
        NewCommand(commands, "Block check", CheckBlocks);
        NewCommand(commands, "Stage status", ShowStageStatus);
        NewCommand(commands, "Text entry", EnterText);
        NewCommand(commands, "Password", EnterBytes);
        NewCommand(commands, "Output file", ChooseOutputFile);

        Controls.Add(tabs);
        Controls.Add(commands);
        Load += (sender, e) => LoadInstrumentSettings();
        ResumeLayout(false);
    }

    private static DataGridView NewGrid(Control parent, string name, int columns)
    {
        var grid = new DataGridView
        {
            Name = name,
            Size = new Size(380, 200),
            AllowUserToAddRows = false,
            RowHeadersWidth = 200
        };
        for (int i = 0; i < columns; i++)
        {
            grid.Columns.Add(name + i, string.Empty);
        }
        parent.Controls.Add(grid);
        return grid;
    }

    private static void NewCommand(Control parent, string text, System.EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        parent.Controls.Add(button);
    }

    private static T NewControl<T>(Control parent, string name) where T : Control, new()
    {
        var control = new T { Name = name };
        parent.Controls.Add(control);
        return control;
    }

    /// <summary>
    /// The number of entries in the entry list.
    /// </summary>
    private int EntryCount()
    {
        return entryList.Items.Count;
    }

    /// <summary>
    /// Clears the readings before a new calculation.
    /// </summary>
    private void ClearReadings()
    {
        firstReadingBox.Text = string.Empty;
        secondReadingBox.Text = string.Empty;
    }

    /// <summary>
    /// Redraws the form with its new values.
    /// </summary>
    private void RefreshView()
    {
        Refresh();
    }

    /// <summary>
    /// The selected index of a list.
    /// </summary>
    private int SelectedIndexOf(ComboBox list)
    {
        return list.SelectedIndex;
    }
}
