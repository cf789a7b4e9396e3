using System;
using System.Drawing;
using System.IO;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// The package's resources: images embedded from the Resources folder, each loaded once.
    /// </summary>
    internal static class Resources
    {
        private static Bitmap redBullet, greenBullet, solutionIcon, folderIcon, fileIcon, projectIcon;

        /// <summary>
        /// The FTP component's licence key. It is not part of the repository, so there is none.
        /// </summary>
        internal static string FtpKey
        {
            get { return null; }
        }

        /// <summary>Marks a remote item that does not exist locally (8x8).</summary>
        internal static Bitmap red_bullet { get { return redBullet ?? (redBullet = Load("red_bullet")); } }
        /// <summary>Marks a local item that does not exist remotely (8x8).</summary>
        internal static Bitmap green_bullet { get { return greenBullet ?? (greenBullet = Load("green_bullet")); } }
        /// <summary>The tree's solution icon (16x16).</summary>
        internal static Bitmap SolutionIcon { get { return solutionIcon ?? (solutionIcon = Load("SolutionIcon")); } }
        /// <summary>The tree's folder icon (16x16).</summary>
        internal static Bitmap FolderIcon { get { return folderIcon ?? (folderIcon = Load("FolderIcon")); } }
        /// <summary>The tree's file icon (16x16).</summary>
        internal static Bitmap FileIcon { get { return fileIcon ?? (fileIcon = Load("FileIcon")); } }
        /// <summary>The tree's project icon (16x16).</summary>
        internal static Bitmap ProjectIcon { get { return projectIcon ?? (projectIcon = Load("ProjectIcon")); } }

        private static Bitmap Load(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("TalleZa.Packages.Dispatch.Resources." + name + ".png"))
            using (Bitmap bitmap = new Bitmap(stream))
            {
                // A copy, so that the bitmap does not depend on the stream being kept open.
                return new Bitmap(bitmap);
            }
        }
    }
}
