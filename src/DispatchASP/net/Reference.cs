namespace TalleZa.Packages.Dispatch.DispatchASP.net {
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Web.Services;
    using System.Web.Services.Protocols;

    /// <summary>
    /// Client of the maker's web service (DispatchService.asmx), in the shape of a generated
    /// web-reference proxy. The address comes from the user settings (Settings.WebServiceUrl).
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.312")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "DispatchServiceSoap", Namespace = DispatchService.ServiceNamespace)]
    public partial class DispatchService : SoapHttpClientProtocol {

        /// <summary>
        /// XML namespace of the service's messages.
        /// </summary>
        public const string ServiceNamespace = "http://www.product-site.example/webservices/";

        /// <summary>
        /// Creates the client for the service address in the settings.
        /// </summary>
        public DispatchService() {
            this.Url = Stons.Settings.WebServiceUrl;
        }

        /// <summary>
        /// Sends a bug report; returns whether the service accepted it.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "SendBugReport", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool SendBugReport(string name, string email, string version, string description, string exception) {
            object[] results = this.Invoke("SendBugReport", new object[] { name, email, version, description, exception });
            return ((bool)(results[0]));
        }
    }

    /// <summary>
    /// Result of an asynchronous SendBugReport call.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.312")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public partial class SendBugReportCompletedEventArgs : AsyncCompletedEventArgs {

        private object[] results;

        internal SendBugReportCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <summary>
        /// Whether the service accepted the report; throws the call's error, if any.
        /// </summary>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// Result of an asynchronous SendLicenseKeyByEmail call.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.312")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public partial class SendLicenseKeyByEmailCompletedEventArgs : AsyncCompletedEventArgs {

        private object[] results;

        internal SendLicenseKeyByEmailCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <summary>
        /// Whether the service sent the mail; throws the call's error, if any.
        /// </summary>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
}
