namespace TalleZa.Packages.Dispatch.DispatchASP.net {
   
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.312")]
    public delegate void SendLicenseKeyByEmailCompletedEventHandler(object sender, SendLicenseKeyByEmailCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.312")]
    public delegate void SendBugReportCompletedEventHandler(object sender, SendBugReportCompletedEventArgs e);
}
