using System.IO;
using System.Windows.Forms;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// A node of the solution tree: the solution, a project, a folder or a file. It carries the
    /// local item it shows and the remote item that mirrors it on the server.
    /// </summary>
    public class ProjectItemNode : TreeNode
    {
        #region member fields
        private string localPath;
        private ProjectItemType itemType;
        private DirectoryInfo directoryInfo;
        private FileInfo fileInfo;
        private ProjectNode projectNode;
        /// <summary>
        /// Every node starts with its own remote item, whose status is ItemStatus.New (not yet
        /// compared with the server).
        /// </summary>
        private RemoteItem remoteItem = new RemoteItem();
        #endregion

        #region constructors
        /// <summary>
        /// Creates an empty node; the caller sets its text, image and paths.
        /// </summary>
        public ProjectItemNode()
        {
        }

        /// <summary>
        /// Creates a node with the given text, showing the image at imageIndex whether selected or
        /// not.
        /// </summary>
        public ProjectItemNode(string text, int imageIndex)
            : base(text, imageIndex, imageIndex)
        {
        }
        #endregion

        #region properties
        /// <summary>
        /// Full local path of the item (the folder for a project).
        /// </summary>
        public string LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        /// <summary>
        /// What the node shows: solution, project, folder or file.
        /// </summary>
        public ProjectItemType ItemType
        {
            get { return itemType; }
            set { itemType = value; }
        }

        /// <summary>
        /// The folder of a project or folder node.
        /// </summary>
        public DirectoryInfo DirectoryInfo
        {
            get { return directoryInfo; }
            set { directoryInfo = value; }
        }

        /// <summary>
        /// The file of a file node.
        /// </summary>
        public FileInfo FileInfo
        {
            get { return fileInfo; }
            set { fileInfo = value; }
        }

        /// <summary>
        /// The project the node belongs to; null for the solution node.
        /// </summary>
        public ProjectNode ProjectNode
        {
            get { return projectNode; }
            set { projectNode = value; }
        }

        /// <summary>
        /// The server side of the item; never null.
        /// </summary>
        public RemoteItem RemoteItem
        {
            get { return remoteItem; }
            set { remoteItem = value; }
        }

        /// <summary>
        /// Remote path relative to the project's remote root, e.g. "/css/a.css"; null without a
        /// project or deploy config.
        /// </summary>
        public string RemotePath
        {
            get { return projectNode == null ? null : projectNode.GetRemoteFromLocalPath(localPath, false); }
        }

        /// <summary>
        /// Remote path including the project's remote root, e.g. "/www/css/a.css"; null without a
        /// project or deploy config.
        /// </summary>
        public string RemotePathWithRoot
        {
            get { return projectNode == null ? null : projectNode.GetRemoteFromLocalPath(localPath, true); }
        }
        #endregion
    }
}
