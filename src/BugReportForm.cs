namespace TalleZa.Packages.Dispatch
{
    using System;
    using System.Windows.Forms;
    using TalleZa.Packages.Dispatch.DispatchASP.net;

    /// <summary>
    /// Sends a bug report to the maker's web service, either as a dialog (name, email, description)
    /// or automatically for an error.
    /// </summary>
    internal partial class BugReportForm : Form
    {
        private string exceptionText = string.Empty;

        public BugReportForm()
        {
            InitializeComponent();
            this.txtName.Text = Stons.Settings.BugReportName;
            this.txtEmail.Text = Stons.Settings.BugReportEmail;
        }

        /// <summary>
        /// Attaches an error to the report; the key (the section it happened in) heads its text.
        /// </summary>
        public void SetException(string key, Exception e)
        {
            this.exceptionText = key + (e == null ? string.Empty : e.ToString());
            this.txtException.Text = this.exceptionText;
        }

        /// <summary>
        /// Sends the report with the description on the form and the attached error; tells the user
        /// whether it arrived unless sent automatically, and always traces it.
        /// </summary>
        /// <returns>Whether the service accepted the report.</returns>
        public bool SendBugReport(string name, string email, bool automatic)
        {
            bool sent = false;
            string msg;
            try
            {
                DispatchService service = new DispatchService();
                sent = service.SendBugReport(name, email, Functions.GetVersion(), this.txtDescription.Text, this.exceptionText);
                msg = sent ? "The bug report was sent. Thank you for letting us know." : "The bug report was not accepted by the server.";
            }
            catch (Exception ex)
            {
                msg = "The bug report could not be sent - " + ex.Message;
            }

            Functions.TraceLine(msg);
            if (!automatic)
                MessageBox.Show(msg, "Dispatch Bug Report", MessageBoxButtons.OK, sent ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            return sent;
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            if (!Functions.ValidateEmailAddress(this.txtEmail.Text))
            {
                MessageBox.Show("Please enter a valid email address.", "Dispatch Bug Report", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (this.SendBugReport(this.txtName.Text.Trim(), this.txtEmail.Text.Trim(), false))
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }
    }
}
