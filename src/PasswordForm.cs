namespace TalleZa.Packages.Dispatch
{
    using System.Windows.Forms;

    /// <summary>
    /// Asks for the FTP password when none is saved in the deploy config.
    /// </summary>
    internal partial class PasswordForm : Form
    {
        public PasswordForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The password typed in.
        /// </summary>
        public string Password
        {
            get { return this.txtPassword.Text; }
        }
    }
}
