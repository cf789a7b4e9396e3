namespace TalleZa.Packages.Dispatch
{
    using System.Windows.Forms;

    /// <summary>
    /// Shows the product name and version.
    /// </summary>
    internal partial class AboutForm : Form
    {
        public AboutForm()
        {
            InitializeComponent();
            this.lblVersion.Text = "Version " + Functions.GetVersion();
        }
    }
}
