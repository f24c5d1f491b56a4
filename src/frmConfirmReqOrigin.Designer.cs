namespace BridaZo.Browser.Extension
{
    partial class frmConfirmReqOrigin
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnDeny = new System.Windows.Forms.Button();
            this.btnAllowOnce = new System.Windows.Forms.Button();
            this.btnAlwaysAllow = new System.Windows.Forms.Button();
            this.lblOriginSite = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btnManageSites = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lbAlwaysAllowedSites = new System.Windows.Forms.ListBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnDeny
            // 
            this.btnDeny.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnDeny.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.142858F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDeny.Location = new System.Drawing.Point(28, 122);
            this.btnDeny.Name = "btnDeny";
            this.btnDeny.Size = new System.Drawing.Size(100, 27);
            this.btnDeny.TabIndex = 0;
            this.btnDeny.Text = "&Deny";
            this.btnDeny.UseVisualStyleBackColor = true;
            // 
            // btnAllowOnce
            // 
            this.btnAllowOnce.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAllowOnce.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.142858F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAllowOnce.Location = new System.Drawing.Point(157, 122);
            this.btnAllowOnce.Name = "btnAllowOnce";
            this.btnAllowOnce.Size = new System.Drawing.Size(100, 27);
            this.btnAllowOnce.TabIndex = 1;
            this.btnAllowOnce.Text = "Allow &Once";
            this.btnAllowOnce.UseVisualStyleBackColor = true;
            // 
            // btnAlwaysAllow
            // 
            this.btnAlwaysAllow.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnAlwaysAllow.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.142858F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAlwaysAllow.Location = new System.Drawing.Point(286, 122);
            this.btnAlwaysAllow.Name = "btnAlwaysAllow";
            this.btnAlwaysAllow.Size = new System.Drawing.Size(100, 27);
            this.btnAlwaysAllow.TabIndex = 2;
            this.btnAlwaysAllow.Text = "&Always Allow";
            this.btnAlwaysAllow.UseVisualStyleBackColor = true;
            // 
            // lblOriginSite
            // 
            this.lblOriginSite.AutoSize = true;
            this.lblOriginSite.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblOriginSite.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.lblOriginSite.Location = new System.Drawing.Point(20, 59);
            this.lblOriginSite.Name = "lblOriginSite";
            this.lblOriginSite.Size = new System.Drawing.Size(300, 29);
            this.lblOriginSite.TabIndex = 3;
            this.lblOriginSite.Text = "https://portal.example";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(20, 80);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(500, 42);
            this.label2.TabIndex = 4;
            this.label2.Text = "is trying to detect smartcards connected, or read certificate or use key for sign" +
    "ing / encryption. Please select your option.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::BridaZo.Browser.Extension.Properties.Resources.png_icon_32_px;
            this.pictureBox1.Location = new System.Drawing.Point(101, 6);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(145, 12);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(518, 29);
            this.label3.TabIndex = 6;
            this.label3.Text = "BridaZo - Confirm Key Listing / Usage";
            // 
            // btnManageSites
            // 
            this.btnManageSites.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.142858F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnManageSites.Location = new System.Drawing.Point(415, 122);
            this.btnManageSites.Name = "btnManageSites";
            this.btnManageSites.Size = new System.Drawing.Size(100, 27);
            this.btnManageSites.TabIndex = 3;
            this.btnManageSites.Text = "&Manage Sites";
            this.btnManageSites.UseVisualStyleBackColor = true;
            this.btnManageSites.Click += new System.EventHandler(this.btnManageSites_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.142858F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(215, 3);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(143, 25);
            this.label4.TabIndex = 0;
            this.label4.Text = "Allowed &Sites";
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.lbAlwaysAllowedSites);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Location = new System.Drawing.Point(12, 169);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(514, 316);
            this.panel1.TabIndex = 9;
            // 
            // lbAlwaysAllowedSites
            // 
            this.lbAlwaysAllowedSites.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbAlwaysAllowedSites.IntegralHeight = false;
            this.lbAlwaysAllowedSites.ItemHeight = 24;
            this.lbAlwaysAllowedSites.Location = new System.Drawing.Point(18, 32);
            this.lbAlwaysAllowedSites.Name = "lbAlwaysAllowedSites";
            this.lbAlwaysAllowedSites.ScrollAlwaysVisible = true;
            this.lbAlwaysAllowedSites.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.lbAlwaysAllowedSites.Size = new System.Drawing.Size(468, 266);
            this.lbAlwaysAllowedSites.Sorted = true;
            this.lbAlwaysAllowedSites.TabIndex = 1;
            this.toolTip1.SetToolTip(this.lbAlwaysAllowedSites, "Select items and press Del key to remove from Allowed Sites List");
            this.lbAlwaysAllowedSites.KeyUp += new System.Windows.Forms.KeyEventHandler(this.lbAlwaysAllowedSites_KeyUp);
            // 
            // frmConfirmReqOrigin
            // 
            this.AcceptButton = this.btnAllowOnce;
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnDeny;
            this.ClientSize = new System.Drawing.Size(546, 496);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnManageSites);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblOriginSite);
            this.Controls.Add(this.btnAlwaysAllow);
            this.Controls.Add(this.btnAllowOnce);
            this.Controls.Add(this.btnDeny);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.142858F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmConfirmReqOrigin";
            this.Opacity = 0.95D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BridaZo";
            this.Load += new System.EventHandler(this.frmConfirmReqOrigin_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmConfirmReqOrigin_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnDeny;
        private System.Windows.Forms.Button btnAllowOnce;
        private System.Windows.Forms.Button btnAlwaysAllow;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnManageSites;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ListBox lbAlwaysAllowedSites;
        private System.Windows.Forms.ToolTip toolTip1;
        public System.Windows.Forms.Label lblOriginSite;
    }
}
