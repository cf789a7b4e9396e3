namespace TalleZa.Packages.Dispatch
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Takes a licence key and has the licence manager validate it; closes with OK only when the
    /// key is valid.
    /// </summary>
    internal partial class LicenseKeyForm : Form
    {
        public LicenseKeyForm()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (Stons.LicenseManager.ValidateKey(this.txtKey.Text.Trim()))
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                MessageBox.Show("The license key is not valid.", "Dispatch License", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void lnkPurchase_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SolutionControl.OpenUrl(Stons.PurchaseUrl);
        }
    }
}
