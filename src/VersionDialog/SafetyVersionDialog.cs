/*
 * Shows a version string in a borderless form and closes the form when the label, the panel or the
 * form itself is clicked. Setting VersionText only changes the label text. Each time the label
 * paints, the text is measured and the form, panel and label are resized around it, then the form
 * is recentred on its parent.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using PELTELOR.ElreVia.Core.OnlineHelp;
using APEnvironment.SafetyColors;

namespace PELTELOR.ElreVia.SafetyVersion.VersionDialog
{
	[global::PELTELOR.ElreVia.Core.OnlineHelp.AssociatedOnlineHelpTopic("ELREVIA_Safety.chm::/sil3_help_versioninfo.htm")]
	public class SafetyVersionDialog : Form
	{
		private System.ComponentModel.IContainer components = null;
		public SafetyVersionDialog()
		{
			// This must run before VersionText is used, since it creates the label.
			InitializeComponent();
		}

		/// <summary>
		/// Setting this does not resize anything until the label's next paint.
		/// </summary>
		public string VersionText
		{
			get
			{
				return _versionLabel.Text;
			}
			set
			{
				_versionLabel.Text = value;
			}
		}

		private void VersionLabelClick(object sender, System.EventArgs e)
		{
			this.Close();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("AP.Naming", "MethodName", Justification = "CDS-29517 (not fixed now, because test code might break)")]
		void _panelVersion_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("AP.Naming", "MethodName", Justification = "CDS-29517 (not fixed now, because test code might break)")]
		void _versionLabel_Paint(object sender, PaintEventArgs e)
		{
			// Measuring in pixels keeps the sizes in the same units that SetBounds uses.
			e.Graphics.PageUnit = GraphicsUnit.Pixel;	
			SizeF sizeF = e.Graphics.MeasureString(this._versionLabel.Text, this._versionLabel.Font);
			int width = (int) sizeF.Width;
			int height = (int) sizeF.Height;
			// For text measuring 100x20, the form becomes 146x66, the panel 140x60 at (3,3), and
			// the label sits at (20,20) inside the panel. The 3-pixel gap lets the black form
			// background show as a frame.
			const int offset = 40;
			const int border = 3;		
			this.SetBounds(this.Location.X, this.Location.Y, width + offset + border * 2, height + offset + border * 2);
			this._panelVersion.SetBounds(border, border, width + offset, height + offset);
			Point ptLabel = new Point((this._panelVersion.Width - width)/2, (this._panelVersion.Height - height)/2);
			this._versionLabel.SetBounds(ptLabel.X, ptLabel.Y, width, height);
			// Because this runs on every label paint, the form recentres whenever the label
			// repaints.
			this.CenterToParent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SafetyVersionDialog));
            this._versionLabel = new System.Windows.Forms.Label();
            this._panelVersion = new System.Windows.Forms.Panel();
            this._panelVersion.SuspendLayout();
            this.SuspendLayout();
            // 
            // _versionLabel
            // 
            resources.ApplyResources(this._versionLabel, "_versionLabel");
            this._versionLabel.BackColor = APEnvironment.SafetyColors.Colors.SafetyColorLight;
            this._versionLabel.Name = "_versionLabel";
            this._versionLabel.Click += new System.EventHandler(this.VersionLabelClick);
            this._versionLabel.Paint += new System.Windows.Forms.PaintEventHandler(this._versionLabel_Paint);
            // 
            // _panelVersion
            // 
            this._panelVersion.BackColor = APEnvironment.SafetyColors.Colors.SafetyColorLight;
            this._panelVersion.Controls.Add(this._versionLabel);
            resources.ApplyResources(this._panelVersion, "_panelVersion");
            this._panelVersion.Name = "_panelVersion";
            this._panelVersion.Click += new System.EventHandler(this._panelVersion_Click);
            // 
            // SafetyVersionDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this._panelVersion);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SafetyVersionDialog";
            this.Click += new System.EventHandler(this.VersionLabelClick);
            this._panelVersion.ResumeLayout(false);
            this._panelVersion.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion

        private Label _versionLabel;
        private Panel _panelVersion;
	}
}
