namespace BingMapsUpdateTool
{
    partial class frmUpdate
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
            this.lblEntityName = new System.Windows.Forms.Label();
            this.txtEntityName = new System.Windows.Forms.TextBox();
            this.lblAttr = new System.Windows.Forms.Label();
            this.txtAttr = new System.Windows.Forms.TextBox();
            this.lblValue = new System.Windows.Forms.Label();
            this.txtValue = new System.Windows.Forms.TextBox();
            this.chkTestKey = new System.Windows.Forms.CheckBox();
            this.chkEmptyLatLon = new System.Windows.Forms.CheckBox();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.prgUpdate = new System.Windows.Forms.ProgressBar();
            this.lblUpdated = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblEntityName
            // 
            this.lblEntityName.AutoSize = true;
            this.lblEntityName.Location = new System.Drawing.Point(12, 15);
            this.lblEntityName.Name = "lblEntityName";
            this.lblEntityName.Text = "Entität:";
            // 
            // txtEntityName
            // 
            this.txtEntityName.Location = new System.Drawing.Point(110, 12);
            this.txtEntityName.Name = "txtEntityName";
            this.txtEntityName.Size = new System.Drawing.Size(200, 20);
            // 
            // lblAttr
            // 
            this.lblAttr.AutoSize = true;
            this.lblAttr.Location = new System.Drawing.Point(12, 41);
            this.lblAttr.Name = "lblAttr";
            this.lblAttr.Text = "Filter Feld:";
            // 
            // txtAttr
            // 
            this.txtAttr.Location = new System.Drawing.Point(110, 38);
            this.txtAttr.Name = "txtAttr";
            this.txtAttr.Size = new System.Drawing.Size(200, 20);
            // 
            // lblValue
            // 
            this.lblValue.AutoSize = true;
            this.lblValue.Location = new System.Drawing.Point(12, 67);
            this.lblValue.Name = "lblValue";
            this.lblValue.Text = "Filter Wert:";
            // 
            // txtValue
            // 
            this.txtValue.Location = new System.Drawing.Point(110, 64);
            this.txtValue.Name = "txtValue";
            this.txtValue.Size = new System.Drawing.Size(200, 20);
            // 
            // chkTestKey
            // 
            this.chkTestKey.AutoSize = true;
            this.chkTestKey.Location = new System.Drawing.Point(330, 14);
            this.chkTestKey.Name = "chkTestKey";
            this.chkTestKey.Text = "Test Key (einzeln abfragen)";
            // 
            // chkEmptyLatLon
            // 
            this.chkEmptyLatLon.AutoSize = true;
            this.chkEmptyLatLon.Location = new System.Drawing.Point(330, 40);
            this.chkEmptyLatLon.Name = "chkEmptyLatLon";
            this.chkEmptyLatLon.Text = "Nur ohne Koordinaten";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new System.Drawing.Point(330, 62);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(90, 23);
            this.btnUpdate.Text = "Update";
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new System.Drawing.Point(430, 62);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 23);
            this.btnCancel.Text = "Abbrechen";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // prgUpdate
            // 
            this.prgUpdate.Location = new System.Drawing.Point(12, 95);
            this.prgUpdate.Name = "prgUpdate";
            this.prgUpdate.Size = new System.Drawing.Size(400, 15);
            // 
            // lblUpdated
            // 
            this.lblUpdated.AutoSize = true;
            this.lblUpdated.Location = new System.Drawing.Point(430, 96);
            this.lblUpdated.Name = "lblUpdated";
            // 
            // txtLog
            // 
            this.txtLog.Location = new System.Drawing.Point(12, 120);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(560, 330);
            // 
            // frmUpdate
            // 
            this.ClientSize = new System.Drawing.Size(584, 462);
            this.Controls.Add(this.lblEntityName);
            this.Controls.Add(this.txtEntityName);
            this.Controls.Add(this.lblAttr);
            this.Controls.Add(this.txtAttr);
            this.Controls.Add(this.lblValue);
            this.Controls.Add(this.txtValue);
            this.Controls.Add(this.chkTestKey);
            this.Controls.Add(this.chkEmptyLatLon);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.prgUpdate);
            this.Controls.Add(this.lblUpdated);
            this.Controls.Add(this.txtLog);
            this.Name = "frmUpdate";
            this.Text = "Bing Maps Update Tool";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblEntityName;
        public System.Windows.Forms.TextBox txtEntityName;
        private System.Windows.Forms.Label lblAttr;
        public System.Windows.Forms.TextBox txtAttr;
        private System.Windows.Forms.Label lblValue;
        public System.Windows.Forms.TextBox txtValue;
        public System.Windows.Forms.CheckBox chkTestKey;
        public System.Windows.Forms.CheckBox chkEmptyLatLon;
        public System.Windows.Forms.Button btnUpdate;
        public System.Windows.Forms.Button btnCancel;
        public System.Windows.Forms.ProgressBar prgUpdate;
        public System.Windows.Forms.Label lblUpdated;
        public System.Windows.Forms.TextBox txtLog;
    }
}
