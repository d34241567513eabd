namespace DocumentWorkflowUpgradeUtility
{
    partial class UpgradeUtilityForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox groupBoxSql;
        private System.Windows.Forms.TextBox txtBoxPassword;
        private System.Windows.Forms.TextBox txtBoxDataSource;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.Label labelDataSource;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.TextBox txtBoxUserName;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.Button btnImportToGA;
        private System.Windows.Forms.RichTextBox txtCurrentStatus;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBoxLicense;
        private System.Windows.Forms.Label labelPublishedLicenses;
        private System.Windows.Forms.Label labelPublishLicense;
        private System.Windows.Forms.Label labelAvailableLicenses;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label valAvailableLicenses;
        private System.Windows.Forms.Label valUsedLicense;
        private System.Windows.Forms.Label valGaLicense;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutDWF;
        private System.Windows.Forms.Label labelSqlConnStatus;
        private System.Windows.Forms.Label labelGALicenseStatus;
        private System.Windows.Forms.Button btnExternalView;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpgradeUtilityForm));
            this.groupBoxSql = new System.Windows.Forms.GroupBox();
            this.labelSqlConnStatus = new System.Windows.Forms.Label();
            this.txtBoxPassword = new System.Windows.Forms.TextBox();
            this.txtBoxDataSource = new System.Windows.Forms.TextBox();
            this.txtBoxUserName = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.labelUserName = new System.Windows.Forms.Label();
            this.labelDataSource = new System.Windows.Forms.Label();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnImportToGA = new System.Windows.Forms.Button();
            this.txtCurrentStatus = new System.Windows.Forms.RichTextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnExternalView = new System.Windows.Forms.Button();
            this.groupBoxLicense = new System.Windows.Forms.GroupBox();
            this.labelGALicenseStatus = new System.Windows.Forms.Label();
            this.valGaLicense = new System.Windows.Forms.Label();
            this.valAvailableLicenses = new System.Windows.Forms.Label();
            this.valUsedLicense = new System.Windows.Forms.Label();
            this.labelAvailableLicenses = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.labelPublishedLicenses = new System.Windows.Forms.Label();
            this.labelPublishLicense = new System.Windows.Forms.Label();
            this.groupBoxSql.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBoxLicense.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxSql
            // 
            this.groupBoxSql.AccessibleDescription = null;
            this.groupBoxSql.AccessibleName = null;
            this.groupBoxSql.Controls.Add(this.labelSqlConnStatus);
            this.groupBoxSql.Controls.Add(this.txtBoxPassword);
            this.groupBoxSql.Controls.Add(this.txtBoxDataSource);
            this.groupBoxSql.Controls.Add(this.txtBoxUserName);
            this.groupBoxSql.Controls.Add(this.labelPassword);
            this.groupBoxSql.Controls.Add(this.labelUserName);
            this.groupBoxSql.Controls.Add(this.labelDataSource);
            this.groupBoxSql.Controls.Add(this.btnConnect);
            this.groupBoxSql.Location = new System.Drawing.Point(12, 12);
            this.groupBoxSql.Name = "groupBoxSql";
            this.groupBoxSql.Size = new System.Drawing.Size(267, 206);
            this.groupBoxSql.TabIndex = 0;
            this.groupBoxSql.TabStop = false;
            this.groupBoxSql.Text = "SQL Connection";
            // 
            // labelSqlConnStatus
            // 
            this.labelSqlConnStatus.AutoSize = true;
            this.labelSqlConnStatus.Location = new System.Drawing.Point(3, 184);
            this.labelSqlConnStatus.Name = "labelSqlConnStatus";
            this.labelSqlConnStatus.Size = new System.Drawing.Size(0, 13);
            this.labelSqlConnStatus.TabIndex = 7;
            // 
            // txtBoxPassword
            // 
            this.txtBoxPassword.Location = new System.Drawing.Point(13, 125);
            this.txtBoxPassword.Name = "txtBoxPassword";
            this.txtBoxPassword.PasswordChar = '*';
            this.txtBoxPassword.Size = new System.Drawing.Size(241, 20);
            this.txtBoxPassword.TabIndex = 6;
            // 
            // txtBoxDataSource
            // 
            this.txtBoxDataSource.Location = new System.Drawing.Point(13, 41);
            this.txtBoxDataSource.Name = "txtBoxDataSource";
            this.txtBoxDataSource.Size = new System.Drawing.Size(241, 20);
            this.txtBoxDataSource.TabIndex = 4;
            // 
            // txtBoxUserName
            // 
            this.txtBoxUserName.Location = new System.Drawing.Point(13, 83);
            this.txtBoxUserName.Name = "txtBoxUserName";
            this.txtBoxUserName.Size = new System.Drawing.Size(241, 20);
            this.txtBoxUserName.TabIndex = 5;
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(10, 109);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(77, 13);
            this.labelPassword.TabIndex = 3;
            this.labelPassword.Text = "SQL Password";
            // 
            // labelUserName
            // 
            this.labelUserName.AutoSize = true;
            this.labelUserName.Location = new System.Drawing.Point(10, 67);
            this.labelUserName.Name = "labelUserName";
            this.labelUserName.Size = new System.Drawing.Size(84, 13);
            this.labelUserName.TabIndex = 2;
            this.labelUserName.Text = "SQL User Name";
            // 
            // labelDataSource
            // 
            this.labelDataSource.AutoSize = true;
            this.labelDataSource.Location = new System.Drawing.Point(10, 25);
            this.labelDataSource.Name = "labelDataSource";
            this.labelDataSource.Size = new System.Drawing.Size(67, 13);
            this.labelDataSource.TabIndex = 1;
            this.labelDataSource.Text = "Data Source";
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(145, 151);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(109, 23);
            this.btnConnect.TabIndex = 0;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.BtnConnect_Click);
            // 
            // btnImportToGA
            // 
            this.btnImportToGA.Location = new System.Drawing.Point(693, 446);
            this.btnImportToGA.Name = "btnImportToGA";
            this.btnImportToGA.Size = new System.Drawing.Size(129, 23);
            this.btnImportToGA.TabIndex = 1;
            this.btnImportToGA.Text = "Import to GlobalAction";
            this.btnImportToGA.UseVisualStyleBackColor = true;
            this.btnImportToGA.Click += new System.EventHandler(this.BtnImportToGlobalAction);
            // 
            // txtCurrentStatus
            // 
            this.txtCurrentStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCurrentStatus.BackColor = System.Drawing.SystemColors.Control;
            this.txtCurrentStatus.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCurrentStatus.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.txtCurrentStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtCurrentStatus.Location = new System.Drawing.Point(13, 19);
            this.txtCurrentStatus.Name = "txtCurrentStatus";
            this.txtCurrentStatus.ReadOnly = true;
            this.txtCurrentStatus.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.txtCurrentStatus.Size = new System.Drawing.Size(241, 63);
            this.txtCurrentStatus.TabIndex = 2;
            this.txtCurrentStatus.Text = "";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnExternalView);
            this.groupBox1.Controls.Add(this.txtCurrentStatus);
            this.groupBox1.Location = new System.Drawing.Point(12, 352);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(267, 117);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Status";
            // 
            // btnExternalView
            // 
            this.btnExternalView.Location = new System.Drawing.Point(162, 88);
            this.btnExternalView.Name = "btnExternalView";
            this.btnExternalView.Size = new System.Drawing.Size(92, 23);
            this.btnExternalView.TabIndex = 5;
            this.btnExternalView.Text = "External View";
            this.btnExternalView.UseVisualStyleBackColor = true;
            this.btnExternalView.Click += new System.EventHandler(this.PopUpLogsModal);
            // 
            // groupBoxLicense
            // 
            this.groupBoxLicense.Controls.Add(this.labelGALicenseStatus);
            this.groupBoxLicense.Controls.Add(this.valGaLicense);
            this.groupBoxLicense.Controls.Add(this.valAvailableLicenses);
            this.groupBoxLicense.Controls.Add(this.valUsedLicense);
            this.groupBoxLicense.Controls.Add(this.labelAvailableLicenses);
            this.groupBoxLicense.Controls.Add(this.label4);
            this.groupBoxLicense.Controls.Add(this.labelPublishedLicenses);
            this.groupBoxLicense.Controls.Add(this.labelPublishLicense);
            this.groupBoxLicense.Location = new System.Drawing.Point(12, 224);
            this.groupBoxLicense.Name = "groupBoxLicense";
            this.groupBoxLicense.Size = new System.Drawing.Size(267, 122);
            this.groupBoxLicense.TabIndex = 4;
            this.groupBoxLicense.TabStop = false;
            this.groupBoxLicense.Text = "Feature Licenses";
            // 
            // labelGALicenseStatus
            // 
            this.labelGALicenseStatus.AutoSize = true;
            this.labelGALicenseStatus.Location = new System.Drawing.Point(3, 103);
            this.labelGALicenseStatus.Name = "labelGALicenseStatus";
            this.labelGALicenseStatus.Size = new System.Drawing.Size(0, 13);
            this.labelGALicenseStatus.TabIndex = 8;
            // 
            // valGaLicense
            // 
            this.valGaLicense.AutoSize = true;
            this.valGaLicense.Location = new System.Drawing.Point(165, 25);
            this.valGaLicense.Name = "valGaLicense";
            this.valGaLicense.Size = new System.Drawing.Size(70, 13);
            this.valGaLicense.TabIndex = 7;
            this.valGaLicense.Text = "Not Licensed";
            // 
            // valAvailableLicenses
            // 
            this.valAvailableLicenses.AutoSize = true;
            this.valAvailableLicenses.Location = new System.Drawing.Point(194, 86);
            this.valAvailableLicenses.Name = "valAvailableLicenses";
            this.valAvailableLicenses.Size = new System.Drawing.Size(13, 13);
            this.valAvailableLicenses.TabIndex = 6;
            this.valAvailableLicenses.Text = "0";
            // 
            // valUsedLicense
            // 
            this.valUsedLicense.AutoSize = true;
            this.valUsedLicense.Location = new System.Drawing.Point(194, 69);
            this.valUsedLicense.Name = "valUsedLicense";
            this.valUsedLicense.Size = new System.Drawing.Size(13, 13);
            this.valUsedLicense.TabIndex = 5;
            this.valUsedLicense.Text = "0";
            // 
            // labelAvailableLicenses
            // 
            this.labelAvailableLicenses.AutoSize = true;
            this.labelAvailableLicenses.Location = new System.Drawing.Point(28, 86);
            this.labelAvailableLicenses.Name = "labelAvailableLicenses";
            this.labelAvailableLicenses.Size = new System.Drawing.Size(53, 13);
            this.labelAvailableLicenses.TabIndex = 4;
            this.labelAvailableLicenses.Text = "Available:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 25);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(110, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "GlobalAction License:";
            // 
            // labelPublishedLicenses
            // 
            this.labelPublishedLicenses.AutoSize = true;
            this.labelPublishedLicenses.Location = new System.Drawing.Point(28, 69);
            this.labelPublishedLicenses.Name = "labelPublishedLicenses";
            this.labelPublishedLicenses.Size = new System.Drawing.Size(56, 13);
            this.labelPublishedLicenses.TabIndex = 2;
            this.labelPublishedLicenses.Text = "Published:";
            // 
            // labelPublishLicense
            // 
            this.labelPublishLicense.AutoSize = true;
            this.labelPublishLicense.Location = new System.Drawing.Point(10, 47);
            this.labelPublishLicense.Name = "labelPublishLicense";
            this.labelPublishLicense.Size = new System.Drawing.Size(224, 13);
            this.labelPublishLicense.TabIndex = 0;
            this.labelPublishLicense.Text = "Licensed to Publish 0 GlobalAction Workflows";
            // 
            // UpgradeUtilityForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(834, 481);
            this.Controls.Add(this.groupBoxLicense);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnImportToGA);
            this.Controls.Add(this.groupBoxSql);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(850, 520);
            this.MinimumSize = new System.Drawing.Size(850, 520);
            this.Name = "UpgradeUtilityForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Work XChange Upgrade Utility";
            this.Load += new System.EventHandler(this.InitializeForm);
            this.groupBoxSql.ResumeLayout(false);
            this.groupBoxSql.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBoxLicense.ResumeLayout(false);
            this.groupBoxLicense.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
