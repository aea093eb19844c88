using System.Resources;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace PWStart
{
    partial class frmMain
    {
        private Label labInfo;

        private IContainer components = null;
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ResourceManager resources = new ResourceManager(typeof(frmMain));
            this.picLogo = new PictureBox();
            this.labInfo = new Label();
            this.pgbar = new ProgressBar();
            this.timStart = new Timer(this.components);
            base.SuspendLayout();
            this.picLogo.BackColor = Color.Transparent;
            this.picLogo.Image = (Image)resources.GetObject("picLogo.Image");
            this.picLogo.Location = new Point(0, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new Size(200, 72);
            this.picLogo.SizeMode = PictureBoxSizeMode.StretchImage;
            this.picLogo.TabIndex = 0;
            this.picLogo.TabStop = false;
            this.labInfo.BackColor = Color.Transparent;
            this.labInfo.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.labInfo.Location = new Point(8, 72);
            this.labInfo.Name = "labInfo";
            this.labInfo.Size = new Size(184, 32);
            this.labInfo.TabIndex = 1;
            this.labInfo.Text = "wird gestartet...";
            this.labInfo.TextAlign = ContentAlignment.MiddleCenter;
            this.pgbar.Location = new Point(8, 104);
            this.pgbar.Name = "pgbar";
            this.pgbar.Size = new Size(184, 16);
            this.pgbar.TabIndex = 2;
            this.pgbar.Visible = false;
            this.pgbar.Click += new System.EventHandler(this.pgbar_Click);
            this.timStart.Interval = 50;
            this.timStart.Tick += new System.EventHandler(this.timStart_Tick);
            this.AutoScaleBaseSize = new Size(6, 13);
            this.BackColor = Color.White;
            base.ClientSize = new Size(199, 128);
            base.Controls.Add(this.labInfo);
            base.Controls.Add(this.pgbar);
            base.Controls.Add(this.picLogo);
            this.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            base.FormBorderStyle = FormBorderStyle.None;
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.Name = "frmMain";
            base.Opacity = 0.0;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DIKAS";
            base.TopMost = true;
            base.Click += new System.EventHandler(this.frmMain_Click);
            base.Load += new System.EventHandler(this.frmMain_Load);
            base.ResumeLayout(false);
        }
    
    }
}
