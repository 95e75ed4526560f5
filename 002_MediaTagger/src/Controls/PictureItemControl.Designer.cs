using System.ComponentModel;

namespace MediaTagger.Controls;

public partial class PictureItemControl
{
    private IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    internal PictureBoxExif pictureBox;
    internal TextBox textBoxFileName;
    internal LibVLCSharp.WinForms.VideoView vlcControl;

    private void InitializeComponent()
    {
        this.textBoxFileName = new System.Windows.Forms.TextBox();
        this.SuspendLayout();
        // 
        // textBoxFileName
        // 
        this.textBoxFileName.Anchor = (System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
        this.textBoxFileName.BackColor = System.Drawing.SystemColors.ControlText;
        this.textBoxFileName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.textBoxFileName.ForeColor = System.Drawing.SystemColors.Control;
        this.textBoxFileName.Location = new System.Drawing.Point(0, 107);
        this.textBoxFileName.Name = "textBoxFileName";
        this.textBoxFileName.ReadOnly = true;
        this.textBoxFileName.Size = new System.Drawing.Size(146, 20);
        this.textBoxFileName.TabIndex = 2;
        this.textBoxFileName.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        // 
        // PictureItemControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.SystemColors.ControlText;
        this.Controls.Add(this.textBoxFileName);
        this.Name = "PictureItemControl";
        this.Size = new System.Drawing.Size(146, 127);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
