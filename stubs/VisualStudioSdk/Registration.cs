// Stand-in for the managed package framework's registration attributes (Microsoft.VisualStudio.Shell.15.0):
// read by regpkg in Visual Studio; here the host reads ProvideOptionPage (for Tools.Options).
using System;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>How a tool window docks.</summary>
    public enum VsDockStyle
    {
        none, MDI, Float, Linked, Tabbed, AlwaysFloat
    }

    /// <summary>Where a tool window docks relative to <see cref="ProvideToolWindowAttribute.Window"/>.</summary>
    public enum ToolWindowOrientation
    {
        none, Top, Left, Right, Bottom
    }

    /// <summary>Marks the class as a package.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        /// <summary>Whether the package's resources are managed only.</summary>
        public bool UseManagedResourcesOnly { get; set; }
    }

    /// <summary>The registry root the package is registered under.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DefaultRegistryRootAttribute : Attribute
    {
        /// <summary>Registers under <paramref name="root"/>.</summary>
        public DefaultRegistryRootAttribute(string root) { }
    }

    /// <summary>Loads the package when the UI context becomes active.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        /// <summary>Autoloads in the UI context <paramref name="cmdUiContextGuid"/>.</summary>
        public ProvideAutoLoadAttribute(string cmdUiContextGuid) { }
    }

    /// <summary>The package's command table resource.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        /// <summary>Command table resource <paramref name="resourceID"/>, version <paramref name="version"/>.</summary>
        public ProvideMenuResourceAttribute(short resourceID, int version) { }
    }

    /// <summary>A Tools.Options page of the package.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public sealed class ProvideOptionPageAttribute : Attribute
    {
        /// <summary>Registers <paramref name="pageType"/> under <paramref name="categoryName"/>/<paramref name="pageName"/>.</summary>
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            this.PageType = pageType;
            this.CategoryName = categoryName;
            this.PageName = pageName;
        }
        /// <summary>The DialogPage type; its GUID is the page's guid.</summary>
        public Type PageType { get; }
        /// <summary>The category shown in Tools.Options.</summary>
        public string CategoryName { get; }
        /// <summary>The page name shown in Tools.Options.</summary>
        public string PageName { get; }
    }

    /// <summary>A tool window of the package.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public sealed class ProvideToolWindowAttribute : Attribute
    {
        /// <summary>Registers the tool window pane type <paramref name="toolType"/>.</summary>
        public ProvideToolWindowAttribute(Type toolType) { this.ToolType = toolType; }
        /// <summary>The pane type.</summary>
        public Type ToolType { get; }
        /// <summary>How the window docks.</summary>
        public VsDockStyle Style { get; set; }
        /// <summary>The guid of the window it docks with.</summary>
        public string Window { get; set; }
        /// <summary>Where it docks relative to <see cref="Window"/>.</summary>
        public ToolWindowOrientation Orientation { get; set; }
    }

    /// <summary>The package load key.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ProvideLoadKeyAttribute : Attribute
    {
        /// <summary>Registers the load key resource for the product.</summary>
        public ProvideLoadKeyAttribute(string minimumEdition, string productVersion, string productName, string companyName, short resourceId)
        {
        }
    }
}
