using System.Drawing;
using System.Windows.Forms;

public sealed partial class ByteEntryForm
{
    /// <summary>
    /// The bytes entered, once OK was pressed; empty otherwise.
    /// </summary>
    public byte[] GetEnteredBytes()
    {
        return enteredBytes;
    }

    private void InitializeComponent()
    {
        tbPassword = new TextBox();
        label1 = new Label();
        btnCancel = new Button();
        btnOk = new Button();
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
        // btnOk
        //
        btnOk.DialogResult = DialogResult.OK;
        btnOk.Location = new Point(52, 48);
        btnOk.Size = new Size(75, 23);
        btnOk.TabIndex = 1;
        btnOk.Text = "OK";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += (sender, e) => enteredBytes = System.Text.Encoding.ASCII.GetBytes(tbPassword.Text);
        //
        // btnCancel
        //
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(132, 48);
        btnCancel.Size = new Size(75, 23);
        btnCancel.TabIndex = 2;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = true;
        //
        // ByteEntryForm
        //
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(258, 86);
        Controls.Add(label1);
        Controls.Add(tbPassword);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ResumeLayout(false);
        PerformLayout();
    }
}
