namespace BridaZo.Browser.Extension
{
    partial class frmChangePIN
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
            this.lblOldPIN = new System.Windows.Forms.Label();
            this.txtOldPIN = new System.Windows.Forms.TextBox();
            this.lblNewPIN = new System.Windows.Forms.Label();
            this.txtNewPIN = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblOldPIN
            // 
            this.lblOldPIN.AutoSize = true;
            this.lblOldPIN.Location = new System.Drawing.Point(20, 23);
            this.lblOldPIN.Name = "lblOldPIN";
            this.lblOldPIN.Size = new System.Drawing.Size(110, 13);
            this.lblOldPIN.TabIndex = 0;
            this.lblOldPIN.Text = "Token / Smartcard &PIN";
            // 
            // txtOldPIN
            // 
            this.txtOldPIN.Location = new System.Drawing.Point(160, 20);
            this.txtOldPIN.Name = "txtOldPIN";
            this.txtOldPIN.PasswordChar = '*';
            this.txtOldPIN.Size = new System.Drawing.Size(180, 20);
            this.txtOldPIN.TabIndex = 1;
            // 
            // lblNewPIN
            // 
            this.lblNewPIN.AutoSize = true;
            this.lblNewPIN.Location = new System.Drawing.Point(20, 55);
            this.lblNewPIN.Name = "lblNewPIN";
            this.lblNewPIN.Size = new System.Drawing.Size(55, 13);
            this.lblNewPIN.TabIndex = 2;
            this.lblNewPIN.Text = "&New PIN";
            // 
            // txtNewPIN
            // 
            this.txtNewPIN.Location = new System.Drawing.Point(160, 52);
            this.txtNewPIN.Name = "txtNewPIN";
            this.txtNewPIN.PasswordChar = '*';
            this.txtNewPIN.Size = new System.Drawing.Size(180, 20);
            this.txtNewPIN.TabIndex = 3;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(160, 90);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(85, 25);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(255, 90);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // frmChangePIN
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(364, 131);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.txtNewPIN);
            this.Controls.Add(this.lblNewPIN);
            this.Controls.Add(this.txtOldPIN);
            this.Controls.Add(this.lblOldPIN);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmChangePIN";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BridaZo - Token PIN";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        public System.Windows.Forms.Label lblOldPIN;
        public System.Windows.Forms.TextBox txtOldPIN;
        public System.Windows.Forms.Label lblNewPIN;
        public System.Windows.Forms.TextBox txtNewPIN;
    }
}
