namespace TalleZa.Packages.Dispatch
{
    partial class SolutionControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.solutionTree = new TalleZa.Packages.Dispatch.SolutionTreeView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.linearTree = new TalleZa.Packages.Dispatch.LinearTreeView();
            this.licensePanel = new System.Windows.Forms.Panel();
            this.licenseLabel = new System.Windows.Forms.Label();
            this.licenseButton = new System.Windows.Forms.Button();
            this.purchaseLink = new System.Windows.Forms.LinkLabel();
            this.statusBar = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.countLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.bytesLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.licensePanel.SuspendLayout();
            this.statusBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point(0, 64);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer.Panel1.Controls.Add(this.solutionTree);
            this.splitContainer.Panel2.Controls.Add(this.linearTree);
            this.splitContainer.Panel2Collapsed = true;
            this.splitContainer.Size = new System.Drawing.Size(250, 314);
            this.splitContainer.SplitterDistance = 200;
            this.splitContainer.TabIndex = 1;
            this.splitContainer.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitContainer_SplitterMoved);
            // 
            // solutionTree
            // 
            this.solutionTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.solutionTree.HideSelection = false;
            this.solutionTree.ImageIndex = 0;
            this.solutionTree.ImageList = this.imageList;
            this.solutionTree.Name = "solutionTree";
            this.solutionTree.SelectedImageIndex = 0;
            this.solutionTree.TabIndex = 0;
            this.solutionTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.solutionTree_AfterCheck);
            this.solutionTree.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.solutionTree_AfterLabelEdit);
            this.solutionTree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.solutionTree_MouseUp);
            // 
            // imageList
            // 
            this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // linearTree
            // 
            this.linearTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.linearTree.HideSelection = false;
            this.linearTree.ImageList = this.imageList;
            this.linearTree.Name = "linearTree";
            this.linearTree.Sorted = true;
            this.linearTree.TabIndex = 0;
            // 
            // licensePanel
            // 
            this.licensePanel.Controls.Add(this.purchaseLink);
            this.licensePanel.Controls.Add(this.licenseButton);
            this.licensePanel.Controls.Add(this.licenseLabel);
            this.licensePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.licensePanel.Location = new System.Drawing.Point(0, 0);
            this.licensePanel.Name = "licensePanel";
            this.licensePanel.Size = new System.Drawing.Size(250, 64);
            this.licensePanel.TabIndex = 0;
            // 
            // licenseLabel
            // 
            this.licenseLabel.AutoSize = true;
            this.licenseLabel.Location = new System.Drawing.Point(4, 6);
            this.licenseLabel.Name = "licenseLabel";
            this.licenseLabel.TabIndex = 0;
            this.licenseLabel.Text = "Dispatch is not licensed.";
            // 
            // licenseButton
            // 
            this.licenseButton.AutoSize = true;
            this.licenseButton.Location = new System.Drawing.Point(4, 30);
            this.licenseButton.Name = "licenseButton";
            this.licenseButton.TabIndex = 1;
            this.licenseButton.Text = "Enter License Key";
            this.licenseButton.Click += new System.EventHandler(this.EnterLicenseKey);
            // 
            // purchaseLink
            // 
            this.purchaseLink.AutoSize = true;
            this.purchaseLink.Location = new System.Drawing.Point(130, 36);
            this.purchaseLink.Name = "purchaseLink";
            this.purchaseLink.TabIndex = 2;
            this.purchaseLink.TabStop = true;
            this.purchaseLink.Text = "Purchase a license";
            this.purchaseLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.purchaseLink_LinkClicked);
            // 
            // statusBar
            // 
            this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.progressBar,
            this.countLabel,
            this.bytesLabel});
            this.statusBar.Location = new System.Drawing.Point(0, 378);
            this.statusBar.Name = "statusBar";
            this.statusBar.Size = new System.Drawing.Size(250, 22);
            this.statusBar.SizingGrip = false;
            this.statusBar.TabIndex = 2;
            this.statusBar.Visible = false;
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Spring = true;
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar
            // 
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(80, 16);
            this.progressBar.Visible = false;
            // 
            // countLabel
            // 
            this.countLabel.Name = "countLabel";
            this.countLabel.Visible = false;
            // 
            // bytesLabel
            // 
            this.bytesLabel.Name = "bytesLabel";
            this.bytesLabel.Visible = false;
            // 
            // SolutionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.licensePanel);
            this.Controls.Add(this.statusBar);
            this.Name = "SolutionControl";
            this.Size = new System.Drawing.Size(250, 400);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.ResumeLayout(false);
            this.licensePanel.ResumeLayout(false);
            this.licensePanel.PerformLayout();
            this.statusBar.ResumeLayout(false);
            this.statusBar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer;
        private TalleZa.Packages.Dispatch.SolutionTreeView solutionTree;
        private System.Windows.Forms.ImageList imageList;
        private TalleZa.Packages.Dispatch.LinearTreeView linearTree;
        private System.Windows.Forms.Panel licensePanel;
        private System.Windows.Forms.Label licenseLabel;
        private System.Windows.Forms.Button licenseButton;
        private System.Windows.Forms.LinkLabel purchaseLink;
        private System.Windows.Forms.StatusStrip statusBar;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ToolStripProgressBar progressBar;
        private System.Windows.Forms.ToolStripStatusLabel countLabel;
        private System.Windows.Forms.ToolStripStatusLabel bytesLabel;
    }
}
