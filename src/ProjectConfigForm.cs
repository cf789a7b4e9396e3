namespace TalleZa.Packages.Dispatch
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Xceed.Ftp;

    /// <summary>
    /// Edits a project's deploy config: FTP connection, ignore filters and string replacements.
    /// OK writes the values back into DeployConfig; Cancel leaves it untouched.
    /// </summary>
    internal partial class ProjectConfigForm : Form
    {
        private string projectName;

        public ProjectConfigForm()
        {
            InitializeComponent();
        }

        #region properties
        /// <summary>
        /// Name of the project, shown in the title.
        /// </summary>
        public string ProjectName
        {
            get { return this.projectName; }
            set { this.projectName = value; this.Text = "Dispatch Deploy Config - " + value; this.lblProjectName.Text = value; }
        }

        /// <summary>
        /// The project whose config is edited.
        /// </summary>
        public ProjectNode ProjectNode { get; set; }

        /// <summary>
        /// The config OK writes into.
        /// </summary>
        public DeployConfig DeployConfig { get; set; }
        #endregion

        /// <summary>
        /// Fills the fields from a config; a new one (no server yet) shows "/" as remote path.
        /// </summary>
        public void Hydrate(DeployConfig config)
        {
            this.txtServer.Text = config.FtpServer;
            this.numPort.Value = config.FtpPort;
            this.txtUser.Text = config.FtpUserID;
            this.txtPassword.Text = config.FtpPassword;
            this.chkSavePassword.Checked = config.SavePassword;
            this.txtPassword.Enabled = config.SavePassword;
            this.chkPassive.Checked = config.FtpPassive;
            this.txtRemotePath.Text = String.IsNullOrEmpty(config.FtpServer) && String.IsNullOrEmpty(config.FtpRemotePath) ? "/" : config.FtpRemotePath;
            this.numTimeout.Value = config.FtpTimeout;
            this.chkUncheckUploaded.Checked = config.UncheckUploadedFiles;
            this.txtIgnoreFilters.Lines = (string[])config.IgnoreFilters.ToArray(typeof(string));
            this.gridReplacements.Rows.Clear();
            foreach (StringReplacement replacement in config.StringReplacements)
                this.gridReplacements.Rows.Add(replacement.FilePattern, replacement.LookFor, replacement.ReplaceWith);
        }

        /// <summary>
        /// Writes the values on screen into a config; the password is kept only with "save password".
        /// </summary>
        private void WriteTo(DeployConfig config)
        {
            config.FtpServer = this.txtServer.Text.Trim();
            config.FtpPort = (int)this.numPort.Value;
            config.FtpUserID = this.txtUser.Text.Trim();
            config.SavePassword = this.chkSavePassword.Checked;
            config.FtpPassword = this.chkSavePassword.Checked && this.txtPassword.Text != String.Empty ? this.txtPassword.Text : null;
            config.FtpPassive = this.chkPassive.Checked;
            config.FtpRemotePath = this.txtRemotePath.Text.Trim();
            config.FtpTimeout = (int)this.numTimeout.Value;
            config.UncheckUploadedFiles = this.chkUncheckUploaded.Checked;

            ArrayList filters = new ArrayList();
            foreach (string line in this.txtIgnoreFilters.Lines)
            {
                if (line.Trim() != String.Empty)
                    filters.Add(line.Trim());
            }
            config.IgnoreFilters = filters;

            List<StringReplacement> replacements = new List<StringReplacement>();
            foreach (DataGridViewRow row in this.gridReplacements.Rows)
            {
                if (row.IsNewRow)
                    continue;
                StringReplacement replacement = new StringReplacement();
                replacement.FilePattern = Convert.ToString(row.Cells[0].Value);
                replacement.LookFor = Convert.ToString(row.Cells[1].Value);
                replacement.ReplaceWith = Convert.ToString(row.Cells[2].Value);
                if (replacement.FilePattern != String.Empty || replacement.LookFor != String.Empty)
                    replacements.Add(replacement);
            }
            config.StringReplacements = replacements;
        }

        /// <summary>
        /// Connects with a copy of the config holding the values on screen and disconnects again.
        /// A failure has already been shown by Functions.GetFtpClientSafe.
        /// </summary>
        /// <returns>Whether the connection worked.</returns>
        internal bool TestConnection()
        {
            DeployConfig config = new DeployConfig();
            config.ProjectPath = this.DeployConfig.ProjectPath;
            this.WriteTo(config);

            this.Cursor = Cursors.WaitCursor;
            FtpClient client = Functions.GetFtpClientSafe(config, true, false, true);
            this.Cursor = Cursors.Default;
            if (client == null)
                return false;

            Functions.DisconnectFtpClient(client);
            return true;
        }

        #region event handlers
        private void btnOK_Click(object sender, EventArgs e)
        {
            this.WriteTo(this.DeployConfig);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnTest_Click(object sender, EventArgs e)
        {
            if (this.TestConnection())
                MessageBox.Show("Connection successful", "Dispatch Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void chkSavePassword_CheckedChanged(object sender, EventArgs e)
        {
            this.txtPassword.Enabled = this.chkSavePassword.Checked;
        }
        #endregion
    }
}
