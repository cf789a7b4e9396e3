namespace TalleZa.Packages.Dispatch
{
    partial class ProjectConfigForm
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
            this.lblProject = new System.Windows.Forms.Label();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.numPort = new System.Windows.Forms.NumericUpDown();
            this.lblUser = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.chkSavePassword = new System.Windows.Forms.CheckBox();
            this.lblRemotePath = new System.Windows.Forms.Label();
            this.txtRemotePath = new System.Windows.Forms.TextBox();
            this.chkPassive = new System.Windows.Forms.CheckBox();
            this.lblTimeout = new System.Windows.Forms.Label();
            this.numTimeout = new System.Windows.Forms.NumericUpDown();
            this.chkUncheckUploaded = new System.Windows.Forms.CheckBox();
            this.lblIgnoreFilters = new System.Windows.Forms.Label();
            this.txtIgnoreFilters = new System.Windows.Forms.TextBox();
            this.lblReplacements = new System.Windows.Forms.Label();
            this.gridReplacements = new System.Windows.Forms.DataGridView();
            this.btnTest = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.colFilePattern = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colLookFor = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colReplaceWith = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.numPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridReplacements)).BeginInit();
            this.SuspendLayout();
            // 
            // lblProject
            // 
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(12, 12);
            this.lblProject.Name = "lblProject";
            this.lblProject.Size = new System.Drawing.Size(43, 13);
            this.lblProject.TabIndex = 0;
            this.lblProject.Text = "Project:";
            // 
            // lblProjectName
            // 
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblProjectName.Location = new System.Drawing.Point(107, 12);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.TabIndex = 1;
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(12, 40);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(59, 13);
            this.lblServer.TabIndex = 2;
            this.lblServer.Text = "FTP server:";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(110, 37);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(230, 20);
            this.txtServer.TabIndex = 3;
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(350, 40);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 4;
            this.lblPort.Text = "Port:";
            // 
            // numPort
            // 
            this.numPort.Location = new System.Drawing.Point(385, 37);
            this.numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numPort.Name = "numPort";
            this.numPort.Size = new System.Drawing.Size(80, 20);
            this.numPort.TabIndex = 5;
            this.numPort.Value = new decimal(new int[] { 21, 0, 0, 0 });
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(12, 66);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(32, 13);
            this.lblUser.TabIndex = 6;
            this.lblUser.Text = "User:";
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(110, 63);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(230, 20);
            this.txtUser.TabIndex = 7;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 92);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(56, 13);
            this.lblPassword.TabIndex = 8;
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(110, 89);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(230, 20);
            this.txtPassword.TabIndex = 9;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // chkSavePassword
            // 
            this.chkSavePassword.AutoSize = true;
            this.chkSavePassword.Location = new System.Drawing.Point(350, 91);
            this.chkSavePassword.Name = "chkSavePassword";
            this.chkSavePassword.Size = new System.Drawing.Size(98, 17);
            this.chkSavePassword.TabIndex = 10;
            this.chkSavePassword.Text = "Save password";
            this.chkSavePassword.UseVisualStyleBackColor = true;
            this.chkSavePassword.CheckedChanged += new System.EventHandler(this.chkSavePassword_CheckedChanged);
            // 
            // lblRemotePath
            // 
            this.lblRemotePath.AutoSize = true;
            this.lblRemotePath.Location = new System.Drawing.Point(12, 118);
            this.lblRemotePath.Name = "lblRemotePath";
            this.lblRemotePath.Size = new System.Drawing.Size(70, 13);
            this.lblRemotePath.TabIndex = 11;
            this.lblRemotePath.Text = "Remote path:";
            // 
            // txtRemotePath
            // 
            this.txtRemotePath.Location = new System.Drawing.Point(110, 115);
            this.txtRemotePath.Name = "txtRemotePath";
            this.txtRemotePath.Size = new System.Drawing.Size(230, 20);
            this.txtRemotePath.TabIndex = 12;
            // 
            // chkPassive
            // 
            this.chkPassive.AutoSize = true;
            this.chkPassive.Location = new System.Drawing.Point(350, 117);
            this.chkPassive.Name = "chkPassive";
            this.chkPassive.Size = new System.Drawing.Size(90, 17);
            this.chkPassive.TabIndex = 13;
            this.chkPassive.Text = "Passive mode";
            this.chkPassive.UseVisualStyleBackColor = true;
            // 
            // lblTimeout
            // 
            this.lblTimeout.AutoSize = true;
            this.lblTimeout.Location = new System.Drawing.Point(12, 144);
            this.lblTimeout.Name = "lblTimeout";
            this.lblTimeout.Size = new System.Drawing.Size(76, 13);
            this.lblTimeout.TabIndex = 14;
            this.lblTimeout.Text = "Timeout (sec):";
            // 
            // numTimeout
            // 
            this.numTimeout.Location = new System.Drawing.Point(110, 141);
            this.numTimeout.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
            this.numTimeout.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numTimeout.Name = "numTimeout";
            this.numTimeout.Size = new System.Drawing.Size(80, 20);
            this.numTimeout.TabIndex = 15;
            this.numTimeout.Value = new decimal(new int[] { 20, 0, 0, 0 });
            // 
            // chkUncheckUploaded
            // 
            this.chkUncheckUploaded.AutoSize = true;
            this.chkUncheckUploaded.Location = new System.Drawing.Point(210, 143);
            this.chkUncheckUploaded.Name = "chkUncheckUploaded";
            this.chkUncheckUploaded.Size = new System.Drawing.Size(150, 17);
            this.chkUncheckUploaded.TabIndex = 16;
            this.chkUncheckUploaded.Text = "Uncheck files after upload";
            this.chkUncheckUploaded.UseVisualStyleBackColor = true;
            // 
            // lblIgnoreFilters
            // 
            this.lblIgnoreFilters.AutoSize = true;
            this.lblIgnoreFilters.Location = new System.Drawing.Point(12, 174);
            this.lblIgnoreFilters.Name = "lblIgnoreFilters";
            this.lblIgnoreFilters.Size = new System.Drawing.Size(140, 13);
            this.lblIgnoreFilters.TabIndex = 17;
            this.lblIgnoreFilters.Text = "Ignore filters (one per line):";
            // 
            // txtIgnoreFilters
            // 
            this.txtIgnoreFilters.AcceptsReturn = true;
            this.txtIgnoreFilters.Location = new System.Drawing.Point(15, 192);
            this.txtIgnoreFilters.Multiline = true;
            this.txtIgnoreFilters.Name = "txtIgnoreFilters";
            this.txtIgnoreFilters.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtIgnoreFilters.Size = new System.Drawing.Size(450, 100);
            this.txtIgnoreFilters.TabIndex = 18;
            // 
            // lblReplacements
            // 
            this.lblReplacements.AutoSize = true;
            this.lblReplacements.Location = new System.Drawing.Point(12, 304);
            this.lblReplacements.Name = "lblReplacements";
            this.lblReplacements.Size = new System.Drawing.Size(105, 13);
            this.lblReplacements.TabIndex = 19;
            this.lblReplacements.Text = "String replacements:";
            // 
            // gridReplacements
            // 
            this.gridReplacements.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridReplacements.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridReplacements.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridReplacements.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colFilePattern,
            this.colLookFor,
            this.colReplaceWith});
            this.gridReplacements.Location = new System.Drawing.Point(15, 322);
            this.gridReplacements.Name = "gridReplacements";
            this.gridReplacements.RowHeadersVisible = false;
            this.gridReplacements.Size = new System.Drawing.Size(450, 130);
            this.gridReplacements.TabIndex = 20;
            // 
            // btnTest
            // 
            this.btnTest.Location = new System.Drawing.Point(15, 466);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(110, 23);
            this.btnTest.TabIndex = 21;
            this.btnTest.Text = "Test connection";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(309, 466);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 22;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(390, 466);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 23;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // colFilePattern
            // 
            this.colFilePattern.HeaderText = "File pattern";
            this.colFilePattern.Name = "colFilePattern";
            // 
            // colLookFor
            // 
            this.colLookFor.HeaderText = "Look for";
            this.colLookFor.Name = "colLookFor";
            // 
            // colReplaceWith
            // 
            this.colReplaceWith.HeaderText = "Replace with";
            this.colReplaceWith.Name = "colReplaceWith";
            // 
            // ProjectConfigForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(477, 501);
            this.Controls.Add(this.lblProject);
            this.Controls.Add(this.lblProjectName);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.numPort);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.chkSavePassword);
            this.Controls.Add(this.lblRemotePath);
            this.Controls.Add(this.txtRemotePath);
            this.Controls.Add(this.chkPassive);
            this.Controls.Add(this.lblTimeout);
            this.Controls.Add(this.numTimeout);
            this.Controls.Add(this.chkUncheckUploaded);
            this.Controls.Add(this.lblIgnoreFilters);
            this.Controls.Add(this.txtIgnoreFilters);
            this.Controls.Add(this.lblReplacements);
            this.Controls.Add(this.gridReplacements);
            this.Controls.Add(this.btnTest);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProjectConfigForm";
            this.ShowInTaskbar = false;
            this.Text = "Dispatch Deploy Config";
            ((System.ComponentModel.ISupportInitialize)(this.numPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridReplacements)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        internal System.Windows.Forms.Label lblProject;
        internal System.Windows.Forms.Label lblProjectName;
        internal System.Windows.Forms.Label lblServer;
        internal System.Windows.Forms.TextBox txtServer;
        internal System.Windows.Forms.Label lblPort;
        internal System.Windows.Forms.NumericUpDown numPort;
        internal System.Windows.Forms.Label lblUser;
        internal System.Windows.Forms.TextBox txtUser;
        internal System.Windows.Forms.Label lblPassword;
        internal System.Windows.Forms.TextBox txtPassword;
        internal System.Windows.Forms.CheckBox chkSavePassword;
        internal System.Windows.Forms.Label lblRemotePath;
        internal System.Windows.Forms.TextBox txtRemotePath;
        internal System.Windows.Forms.CheckBox chkPassive;
        internal System.Windows.Forms.Label lblTimeout;
        internal System.Windows.Forms.NumericUpDown numTimeout;
        internal System.Windows.Forms.CheckBox chkUncheckUploaded;
        internal System.Windows.Forms.Label lblIgnoreFilters;
        internal System.Windows.Forms.TextBox txtIgnoreFilters;
        internal System.Windows.Forms.Label lblReplacements;
        internal System.Windows.Forms.DataGridView gridReplacements;
        internal System.Windows.Forms.Button btnTest;
        internal System.Windows.Forms.Button btnOK;
        internal System.Windows.Forms.Button btnCancel;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colFilePattern;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colLookFor;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colReplaceWith;
    }
}
