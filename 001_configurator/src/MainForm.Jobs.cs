using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Joins the form's helpers to the window: the settings grids are built and filled when the form
/// loads, the readings are read and the block check and the dialogs run from the form's buttons.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Device property ids. Each settings table's rows are read from the odd ids after the id of its
    /// row 0, the second value of a row from the id after the row's own; the stage settings table's
    /// calibration rows are 220039 and 220041, as RefreshStageSettingsRows reads them.
    /// </summary>
    private static readonly Dictionary<Type, int> SettingsTableIds = new Dictionary<Type, int>
    {
        { typeof(stagesettingstablerows), 220035 },
        { typeof(dpfsparamstablerows), 221001 },
        { typeof(fsparamstablerows), 222001 },
        { typeof(platesettingstablerows), 223001 },
        { typeof(masksettablerows), 224001 },
        { typeof(nozparamstablerows), 225001 },
        { typeof(dropvoltablerows), 226001 },
        { typeof(stagepostablerows), 227001 },
        { typeof(dvpconstantstablerows), 228001 },
        { typeof(dvpfreqtablerows), 229001 },
        { typeof(dispparamssettingstablerows), 230001 },
        { typeof(dispoptssettingstablerows), 231001 }
    };

    /// <summary>
    /// Device property ids of the readings (a count, three values, a stored count) and of the result
    /// of each block's check.
    /// </summary>
    private const int ReadingsId = 240001;
    /// <summary>
    /// Block row n's result is read from BlockCheckId + 2n, so row 3 is read from 241007.
    /// </summary>
    private const int BlockCheckId = 241001;

    /// <summary>
    /// Runs on Load. Every grid must have its rows before FillTable, because FillTable reads one
    /// device value per existing row and never adds rows.
    /// </summary>
    private void LoadInstrumentSettings()
    {
        bool ready = configurator.global.IsReady;
        // Row counts depend on IsReady: 30 and 10 rows when ready, 14 and 7 otherwise.
        new PrimaryGridInitializer { Owner = this, RowCount = ready ? 30 : 14 }.PopulatePrimaryGridHeaders();
        new ThirdGridHeaderSetup { Owner = this, RowCount = ready ? 10 : 7 }.Populate();
        new FourthGridHeaderSetup { Owner = this, RowCount = 10 }.Populate();
        new TertiaryGridInitializer { Owner = this, RowCount = 5 }.PopulateTertiaryGridHeaders();
        new SecondaryGridInitializer { Owner = this, RowCount = 2 }.PopulateSecondaryGridHeaders();
        new QuaternaryGridInitializer { Owner = this, RowCount = 3 }.PopulateQuaternaryGridHeaders();
        new QuinaryGridInitializer { Owner = this, RowCount = 4 }.PopulateQuinaryGridHeaders();
        new FirstGridHeaderSetup { Owner = this, RowCount = 3 }.Populate();
        new SecondGridHeaderSetup { Owner = this, RowCount = 4 }.Populate();
        new HeaderRowBuilder { owner = this, rowCount = 1 }.BuildHeaderRows();
        // One row per code in CodeList.
        new NumberedRowBuilder { owner = this, rowCount = configurator.global.CodeList.Count }.BuildNumberedRows();
        new RowLayoutWriter { OwnerForm = this, RowCount = 1 }.ResetHeaderRows();
        new TooltipRowWriter { OwnerForm = this, RowCount = 9 }.FillRowHeaders();
        // Only the stage settings list is kept; the other two calls are made for their rows and
        // header names.
        settingsTableRows = NamedRows<stagesettingstablerows>(stageSettingsGrid);
        NamedRows<dispparamssettingstablerows>(dispParamsGrid);
        NamedRows<dispoptssettingstablerows>(dddispoptionssettings);

        var dpfsParamsWriter = new PrimaryCellWriter { Owner = this };
        dpfsParamsWriter.CaptureRowCount();
        FillTable(dpfsParamsGrid, typeof(dpfsparamstablerows), 0, (row, value) =>
        {
            dpfsParamsWriter.RowIndex = row;
            dpfsParamsWriter.CellValue = value;
            Write(value, dpfsParamsWriter.WriteDoubleCell, dpfsParamsWriter.WriteIntCell, dpfsParamsWriter.WriteBoolCell);
        });
        var fsParamsWriter = new ThirdGridValueWriter { Owner = this };
        FillTable(fsParamsGrid, typeof(fsparamstablerows), 0, (row, value) =>
        {
            fsParamsWriter.RowIndex = row;
            // Only the member matching the value's type is used: an int leaves FirstValue at 0,
            // and a double leaves SecondValue at 0. With no bool writer, bool values are skipped.
            fsParamsWriter.FirstValue = value as double? ?? 0;
            fsParamsWriter.SecondValue = value as int? ?? 0;
            Write(value, fsParamsWriter.WriteCellOne, fsParamsWriter.WriteCellSix, null);
        });
        var plateSettingsWriter = new CellWriter { Owner = this };
        plateSettingsWriter.CaptureState();
        FillTable(plateSettingsGrid, typeof(platesettingstablerows), 0, (row, value) =>
        {
            plateSettingsWriter.RowIndex = row;
            plateSettingsWriter.PendingValue = value;
            Write(value, plateSettingsWriter.WriteFirstCell, plateSettingsWriter.WriteFourthCell, null);
        });
        var maskSetWriter = new TertiaryNozzleWriter { Owner = this };
        maskSetWriter.CaptureRowCount();
        FillTable(maskSetGrid, typeof(masksettablerows), 0, (row, value) =>
        {
            maskSetWriter.RowIndex = row;
            maskSetWriter.CellValue = value;
            Write(value, maskSetWriter.WriteDoubleCell, maskSetWriter.WriteNozzleCell, null);
        });
        var nozParamsWriter = new SecondaryCellWriter { Owner = this };
        nozParamsWriter.CaptureRowCount();
        FillTable(nozParamsGrid, typeof(nozparamstablerows), 0, (row, value) =>
        {
            nozParamsWriter.RowIndex = row;
            nozParamsWriter.CellValue = value;
            Write(value, nozParamsWriter.WriteDoubleCell, null, nozParamsWriter.WriteBoolCell);
        });
        var dropVolWriter = new QuaternaryCellWriter { Owner = this };
        dropVolWriter.CaptureRowCount();
        FillTable(dropVolGrid, typeof(dropvoltablerows), 0, (row, value) =>
        {
            dropVolWriter.RowIndex = row;
            dropVolWriter.CellValue = value;
            Write(value, dropVolWriter.WriteDoubleCell, null, null);
        });
        var stagePosWriter = new QuinaryCellWriter { Owner = this };
        stagePosWriter.CaptureRowCount();
        FillTable(stagePosGrid, typeof(stagepostablerows), 0, (row, value) =>
        {
            stagePosWriter.RowIndex = row;
            stagePosWriter.CellValue = value;
            Write(value, stagePosWriter.WriteDoubleCell, null, null);
        });
        var dvpConstantsWriter = new FirstGridValueWriter { Owner = this };
        dvpConstantsWriter.CaptureItemCount();
        FillTable(dvpConstantsGrid, typeof(dvpconstantstablerows), 0, (row, value) =>
        {
            dvpConstantsWriter.RowIndex = row;
            dvpConstantsWriter.Value = value;
            Write(value, dvpConstantsWriter.WriteFirstValue, null, null);
        });
        var dvpFreqWriter = new SecondGridValueWriter { Owner = this };
        dvpFreqWriter.CaptureItemCount();
        FillTable(dvpFreqGrid, typeof(dvpfreqtablerows), 0, (row, value) =>
        {
            dvpFreqWriter.RowIndex = row;
            dvpFreqWriter.Value = value;
            Write(value, dvpFreqWriter.WriteFirstValue, null, null);
        });
        // dvpFreqGrid has two columns. Slot 1 reads the id after each row's own, so row 3 takes
        // 229007 for the first column and 229008 for the second.
        FillTable(dvpFreqGrid, typeof(dvpfreqtablerows), 1, (row, value) =>
        {
            dvpFreqWriter.RowIndex = row;
            dvpFreqWriter.Value = value;
            Write(value, dvpFreqWriter.WriteSecondValue, null, null);
        });
        var dispParamsWriter = new LoCellWriter { Owner = this };
        FillTable(dispParamsGrid, typeof(dispparamssettingstablerows), 0, (row, value) =>
        {
            dispParamsWriter.RowIndex = row;
            dispParamsWriter.CellValue = value;
            Write(value, dispParamsWriter.WriteDoubleCell, dispParamsWriter.WriteIntCell, dispParamsWriter.WriteBoolCell);
        });
        var dispOptionsWriter = new CellWriter { Owner = this };
        FillTable(dddispoptionssettings, typeof(dispoptssettingstablerows), 0, (row, value) =>
        {
            dispOptionsWriter.RowIndex = row;
            dispOptionsWriter.PendingValue = value;
            // There is no double writer here, so double values leave their cells unchanged.
            Write(value, null, dispOptionsWriter.WriteIntCell, dispOptionsWriter.WriteBoolCell);
        });
        var stageSettingsWriter = new GridRefresher { owner = this };
        FillTable(stageSettingsGrid, typeof(stagesettingstablerows), 0, (row, value) =>
        {
            stageSettingsWriter.rowIndex = row;
            stageSettingsWriter.pendingValue = value;
            Write(value, stageSettingsWriter.PushDoubleToCell1, stageSettingsWriter.PushIntToCell1, stageSettingsWriter.PushBoolToCell1);
        });
        // Runs after the stage settings fill, so that fill cannot overwrite the calibration rows
        // (rows 2 and 3, at 220039 and 220041) after it.
        RefreshStageCalibration();
        LoadChannelLists();
    }

    /// <summary>
    /// Adds a row for each member of the table's row enum, headed by its name.
    /// </summary>
    private static List<T> NamedRows<T>(DataGridView grid)
    {
        // Enum.GetValues orders the rows by the members' numeric values, not by declaration order.
        // Two names for one value give two rows that may carry the same header.
        List<T> rows = Enum.GetValues(typeof(T)).Cast<T>().ToList();
        // Clearing first drops any rows a builder added, so the row count matches the enum and
        // FillTable reads exactly those rows.
        grid.Rows.Clear();
        grid.Rows.Add(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            grid.Rows[i].HeaderCell.Value = rows[i].ToString();
        }
        return rows;
    }

    /// <summary>
    /// Reads each row's value of a settings table from the device; a property the device lacks
    /// leaves its cell as it is.
    /// </summary>
    private void FillTable(DataGridView grid, Type rows, int slot, Action<int, object> write)
    {
        for (int row = 0; row < grid.Rows.Count; row++)
        {
            // The id is the table's base plus 2 × row plus slot, so fsparams row 2, slot 0 reads
            // 222005. A row type missing from SettingsTableIds throws KeyNotFoundException.
            object value = device.nh(SettingsTableIds[rows] + 2 * row + slot, true);
            if (value != null)
            {
                write(row, value);
            }
        }
    }

    /// <summary>
    /// Runs the writer for the value's type (double, int or bool), where the grid has one.
    /// </summary>
    private static void Write(object value, MethodInvoker asDouble, MethodInvoker asInt, MethodInvoker asBool)
    {
        // Types must match exactly. A float, long or string value writes nothing, and so does a
        // type whose writer is null.
        MethodInvoker write = value is double ? asDouble : value is int ? asInt : value is bool ? asBool : null;
        write?.Invoke();
    }

    /// <summary>
    /// Reads the stage calibration rows again from the device.
    /// </summary>
    private void RefreshStageCalibration()
    {
        var refresher = new GridRefresher { owner = this };
        refresher.CaptureSelectionState();
        refresher.CaptureRowCount();
        refresher.RefreshStageSettingsRows();
    }

    /// <summary>
    /// Lists the channels by name and by code, and resets the input field.
    /// </summary>
    private void LoadChannelLists()
    {
        // ChannelChosen looks up CodeList by channelChooser's index. ResourceNames and CodeList
        // must therefore list the channels in the same order, with no more names than codes.
        var loader = new ComboItemsLoader { Owner = this, Codes = configurator.global.CodeList.ToArray() };
        loader.ClearItems();
        foreach (string name in configurator.global.ResourceNames)
        {
            loader.Item = name;
            loader.AddItem();
        }
        loader.SelectDefault();
        var codes = new ListSelectionHelper { owner = this, items = loader.Codes };
        codes.ClearListItems();
        foreach (int code in codes.items)
        {
            new ItemAdder { owner = codes, itemNumber = code }.AddNumberItem();
        }
        codes.SelectFirstItem();
        channelChooser.Items.Clear();
        channelChooser.Items.AddRange(configurator.global.ResourceNames.ToArray());
        var input = new InputFieldResetter { Owner = this };
        input.ClearInput();
        input.SelectFirstItem();
    }

    /// <summary>
    /// The code of the channel chosen in channelChooser goes into the input field.
    /// </summary>
    private void ChannelChosen(object sender, EventArgs e)
    {
        var input = new InputFieldResetter { Owner = this, SelectedIndex = channelChooser.SelectedIndex };
        // SelectedIndex is -1 when nothing is chosen, as after the list is cleared, and the input
        // field is then left as it is.
        if (input.SelectedIndex >= 0)
        {
            input.Number = configurator.global.CodeList[input.SelectedIndex];
            input.WriteNumberToInput();
        }
    }

    /// <summary>
    /// Reads the readings from the device and shows them; each indicator is green where its value
    /// was read, and the status tells whether all were.
    /// </summary>
    private void ReadReadings(object sender, EventArgs e)
    {
        // The readings sit on odd ids: the count at 240001, the values at 240003, 240005 and
        // 240007, and the stored count at 240009.
        object count = device.nh(ReadingsId, true);
        // A value not boxed as a double, an int included, becomes null and counts as not read.
        double?[] values = { device.nh(ReadingsId + 2, true) as double?, device.nh(ReadingsId + 4, true) as double?, device.nh(ReadingsId + 6, true) as double? };
        object stored = device.nh(ReadingsId + 8, true);
        var reading = new ReadingTextUpdater
        {
            Owner = this,
            Value = count,
            IsSet = values[0].HasValue && values[1].HasValue ? 0 : 1,
            First = values[0] ?? 0,
            Second = values[1] ?? 0,
            HasThird = values[2].HasValue,
            Third = values[2] ?? 0
        };
        reading.ResetCalculation();
        if (count is int)
        {
            reading.WriteText();
        }
        reading.UpdateSummary();
        reading.EnableControls();
        var status = new StatusTextUpdater { Owner = this, StoredValue = stored };
        if (count is int)
        {
            status.Value = (int)count;
            status.WriteValueText();
        }
        else
        {
            status.ClearStatusText();
        }
        if (stored is int)
        {
            status.WriteStoredText();
        }
        status.RefreshView();
        var labels = new LabelTextUpdater { Owner = this, Values = values.Select(v => v ?? 0).ToArray() };
        var painter = new IndicatorLabelPainter { Owner = this };
        // values has three entries, so indicatorLabels must not have more than three.
        for (int i = 0; i < indicatorLabels.Length; i++)
        {
            painter.LabelIndex = i;
            painter.ShowLabelOne();
            if (values[i].HasValue)
            {
                painter.PaintGreen();
            }
            else
            {
                painter.PaintGray();
            }
            labels.Index = i;
            labels.SetLabelText();
        }
        // Success needs an int count and all three values; the stored count is not checked.
        new StatusWriter { OwnerForm = this, IsSuccess = count is int && values.All(v => v.HasValue) }.ApplyStatus();
    }

    /// <summary>
    /// Paints each block's check result as the device reports it; a failed block is shown in the
    /// overlay at the block grid.
    /// </summary>
    private void CheckBlocks(object sender, EventArgs e)
    {
        // The column is cleared first, so a row that reports no result this time keeps nothing
        // from the last check.
        new GridColumnClearer { grid = blockCheckGrid }.ClearColumnTwo();
        bool failed = false;
        for (int row = 0; row < blockCheckGrid.Rows.Count; row++)
        {
            if (device.nh(BlockCheckId + 2 * row, true) is int status)
            {
                new RowStatusPainter { grid = blockCheckGrid, rowIndex = row, statusCode = status }.ApplyStatusColor();
                // The loop goes on after a failure, so every reported row is still painted.
                failed |= status == (int)BlockCheckProgress.Failed;
            }
        }
        if (failed)
        {
            configurator.global.ShowMessage(StringTable.akg(612239759));
            configurator.global.ShowOverlay(blockCheckGrid.PointToScreen(Point.Empty), 3000, 1);
        }
        else
        {
            // Hides an overlay left by an earlier failed check.
            configurator.global.HideOverlay();
        }
    }

    private void ShowStageStatus(object sender, EventArgs e)
    {
        hardwareStatusForm = new HardwareStatusForm();
        hardwareStatusForm.ShowDialog(this);
    }

    /// <summary>
    /// Each dialog's result goes to the status: success when a value was entered or chosen.
    /// </summary>
    private void EnterText(object sender, EventArgs e)
    {
        textEntryDialog.ShowDialog(this);
        // Success here rests on the entered text alone, not on how the dialog was closed.
        new StatusWriter { OwnerForm = this, IsSuccess = textEntryDialog.GetEnteredText().Length > 0 }.ApplyStatus();
    }

    private void EnterBytes(object sender, EventArgs e)
    {
        passwordDialog = new ByteEntryForm();
        // The bytes count only after OK; a cancelled dialog is a failure whatever it holds.
        bool entered = passwordDialog.ShowDialog(this) == DialogResult.OK;
        new StatusWriter { OwnerForm = this, IsSuccess = entered && passwordDialog.GetEnteredBytes().Length > 0 }.ApplyStatus();
    }

    private void ChooseOutputFile(object sender, EventArgs e)
    {
        outputFileDialog = new OutputFileForm();
        // OutputFileForm returns OK only from Browse_Click, after a file was chosen in its save
        // dialog.
        bool chosen = outputFileDialog.ShowDialog(this) == DialogResult.OK;
        new StatusWriter { OwnerForm = this, IsSuccess = chosen && outputFileDialog.FileName.Length > 0 }.ApplyStatus();
    }
}
