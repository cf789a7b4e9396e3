// Stand-in for VsWebSite.Interop (not served as a package): the automation object of a file-system or
// IIS web site project (EnvDTE.Project.Object). The package only tests `is VSWebSite`.
namespace VsWebSite
{
    /// <summary>A web site project's automation object.</summary>
    public interface VSWebSite
    {
    }
}
