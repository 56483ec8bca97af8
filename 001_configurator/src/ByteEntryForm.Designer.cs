using System.Drawing;
using System.Windows.Forms;

public sealed partial class ByteEntryForm
{
    /// <summary>
    /// The bytes entered, once OK was pressed; empty otherwise.
    /// </summary>
    public byte[] GetEnteredBytes()
    {
        return stdin;
    }

    private void InitializeComponent()
    {
        tbPassword = new TextBox();
        label1 = new Label();
        pbPassCancel = new Button();
        btnPassReset = new Button();
        SuspendLayout();
        //
        // label1
        //
        label1.Location = new Point(8, 16);
        label1.Size = new Size(96, 16);
        label1.TabIndex = 3;
        label1.TextAlign = ContentAlignment.MiddleRight;
        //
        // tbPassword
        //
        tbPassword.Location = new Point(104, 16);
        tbPassword.Size = new Size(136, 20);
        tbPassword.TabIndex = 0;
        tbPassword.UseSystemPasswordChar = true;
        //
        // btnPassReset
        //
        btnPassReset.DialogResult = DialogResult.OK;
        btnPassReset.Location = new Point(52, 48);
        btnPassReset.Size = new Size(75, 23);
        btnPassReset.TabIndex = 1;
        btnPassReset.Text = "OK";
        btnPassReset.UseVisualStyleBackColor = true;
        btnPassReset.Click += (sender, e) => stdin = System.Text.Encoding.ASCII.GetBytes(tbPassword.Text);
        //
        // pbPassCancel
        //
        pbPassCancel.DialogResult = DialogResult.Cancel;
        pbPassCancel.Location = new Point(132, 48);
        pbPassCancel.Size = new Size(75, 23);
        pbPassCancel.TabIndex = 2;
        pbPassCancel.Text = "Cancel";
        pbPassCancel.UseVisualStyleBackColor = true;
        //
        // ByteEntryForm
        //
        AcceptButton = btnPassReset;
        CancelButton = pbPassCancel;
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(258, 86);
        Controls.Add(label1);
        Controls.Add(tbPassword);
        Controls.Add(btnPassReset);
        Controls.Add(pbPassCancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ResumeLayout(false);
        PerformLayout();
    }
}
