// Stand-in for the commercial licence library QlmLicenseLib (QLM licence validation against the
// maker's licence server). The server is not available here, so this stand-in answers like a server
// that knows no key: every key is refused. It never makes or accepts a key.
namespace QlmLicenseLib
{
    /// <summary>
    /// Validates licence keys.
    /// </summary>
    public class QlmLicense
    {
        /// <summary>
        /// The reason the last validation failed.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Validates a licence key; always false here, with the reason in <see cref="ErrorMessage"/>.
        /// </summary>
        public bool ValidateLicense(string licenseKey)
        {
            this.ErrorMessage = string.IsNullOrEmpty(licenseKey) ? "No license key" : "Invalid license key";
            return false;
        }
    }
}
