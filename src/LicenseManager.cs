using System;
using System.Windows.Forms;
using QlmLicenseLib;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// The outcome of validating a licence key.
    /// </summary>
    internal class LicenseValidationResult
    {
        internal LicenseValidationResult(bool isValid, bool isDemo, string message)
        {
            this.IsValid = isValid;
            this.IsDemo = isDemo;
            this.Message = message;
        }

        /// <summary>The key was accepted.</summary>
        public bool IsValid { get; private set; }
        /// <summary>The accepted key is a demo key.</summary>
        public bool IsDemo { get; private set; }
        /// <summary>Why the key was refused, if it was.</summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// Checks the licence through QlmLicenseLib and enables or disables the package accordingly.
    /// </summary>
    internal class LicenseManager
    {
        private LicenseValidationResult validationResult = new LicenseValidationResult(false, false, "Not validated");

        #region Properties
        /// <summary>
        /// The result of the last validation that decided the licence state.
        /// </summary>
        public LicenseValidationResult ValidationResult
        {
            get { return this.validationResult; }
        }

        /// <summary>
        /// True once a key was validated.
        /// </summary>
        public bool IsLicensed
        {
            get { return this.validationResult.IsValid; }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Validates the saved key at startup: a valid key loads the package, anything else shows
        /// the licence panel. Both happen on the control's thread.
        /// </summary>
        public void KickoffInitializeValidation()
        {
            this.validationResult = Validate(Stons.Settings.LicenseKey);

            if (this.IsLicensed)
            {
                Stons.SolutionControl.Invoke(new MethodInvoker(delegate { Stons.Package.Load(true); }));
            }
            else
            {
                Functions.TraceLine("License validation failed: " + this.validationResult.Message);
                Stons.SolutionControl.Invoke(new MethodInvoker(delegate { Stons.Package.InvalidateDueToLicensing(); }));
            }
        }

        /// <summary>
        /// Validates a key entered by the user. Only a valid key is saved to the settings, and it
        /// loads the package. Returns true when the key was accepted, so the package is licensed.
        /// </summary>
        internal bool ValidateKey(string key)
        {
            LicenseValidationResult result = Validate(key);
            // A refused key does not take away a licence already validated.
            if (!result.IsValid && this.IsLicensed)
                return false;

            this.validationResult = result;
            if (result.IsValid)
            {
                Stons.Settings.LicenseKey = key;
                Stons.Settings.Save();
                Stons.Package.Load(true);
            }
            return this.IsLicensed;
        }

        private static LicenseValidationResult Validate(string key)
        {
            QlmLicense license = new QlmLicense();
            bool valid = license.ValidateLicense(key);
            return new LicenseValidationResult(valid, false, valid ? null : license.ErrorMessage);
        }
        #endregion
    }
}
