using System;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class OutputFileForm
{
    public OutputFileForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The output file chosen; empty until one is.
    /// </summary>
    public string FileName => tbOutputFile.Text;

    /// <summary>
    /// A file chosen in the save dialog is taken, and closes this one.
    /// </summary>
    private void Browse_Click(object sender, EventArgs e)
    {
        if (dlgSaveFile.ShowDialog(this) == DialogResult.OK)
        {
            tbOutputFile.Text = dlgSaveFile.FileName;
            DialogResult = DialogResult.OK;
        }
    }

    private void InitializeComponent()
    {
        grpOutputFile = new GroupBox();
        tbOutputFile = new TextBox();
        btnBrowse = new Button();
        grpOutputFormat = new GroupBox();
        rbFormatFirst = new RadioButton();
        rbFormatSecond = new RadioButton();
        dlgSaveFile = new SaveFileDialog();
        SuspendLayout();
        //
        // grpOutputFile
        //
        grpOutputFile.Location = new Point(8, 8);
        grpOutputFile.Size = new Size(320, 52);
        grpOutputFile.Controls.Add(tbOutputFile);
        grpOutputFile.Controls.Add(btnBrowse);
        tbOutputFile.Location = new Point(8, 20);
        tbOutputFile.Size = new Size(220, 20);
        tbOutputFile.ReadOnly = true;
        btnBrowse.Location = new Point(236, 18);
        btnBrowse.Size = new Size(75, 23);
        btnBrowse.Text = "...";
        btnBrowse.Click += new EventHandler(Browse_Click);
        //
        // grpOutputFormat
        //
        grpOutputFormat.Location = new Point(8, 68);
        grpOutputFormat.Size = new Size(320, 52);
        grpOutputFormat.Controls.Add(rbFormatFirst);
        grpOutputFormat.Controls.Add(rbFormatSecond);
        rbFormatFirst.Location = new Point(8, 20);
        rbFormatFirst.AutoSize = true;
        rbFormatFirst.Checked = true;
        rbFormatSecond.Location = new Point(160, 20);
        rbFormatSecond.AutoSize = true;
        //
        // OutputFileForm
        //
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(336, 128);
        Controls.Add(grpOutputFile);
        Controls.Add(grpOutputFormat);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ResumeLayout(false);
    }
}
