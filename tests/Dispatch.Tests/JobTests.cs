/*
 * Drives the package's commands end to end against one shared host. xUnit gives every test in the
 * "Host" collection the same HostFixture and runs them one after another, so any setting, file,
 * check mark or panel a test changes is put back in a finally block for the tests after it.
 * Controls and project state are touched only inside Host.Invoke lambdas. Commands are run by
 * number through f.Run. A dialog a command raises is answered by a handler registered with Answer
 * or AnswerMessageBox before the command runs, and the handler's Result is read after the command.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace TalleZa.Packages.Dispatch.Tests
{
    /// <summary>
    /// One test a job, each through the package as the host joins it: a menu command invoked as the
    /// host's menus do, then the result checked on disk, on the FTP server, in the tree or in the
    /// Output pane.
    /// </summary>
    [Collection("Host")]
    public class JobTests
    {
        private readonly HostFixture f;

        public JobTests(HostFixture fixture)
        {
            this.f = fixture;
        }

        private ProjectItemNode Root
        {
            // This is read through Host.Invoke on every access rather than cached, so a test
            // always sees the root the project holds at that moment.
            get { return this.f.Host.Invoke(() => this.f.Project.Root); }
        }

        private DeployConfig Config
        {
            // This returns the live DeployConfig object; tests change it inside Host.Invoke and
            // read the saved copy back with DeployConfig.Load.
            get { return this.f.Host.Invoke(() => this.f.Project.DeployConfig); }
        }

        /// <summary>Shows the remote items of the site with one remote-only file, and selects that file's node.</summary>
        private ProjectItemNode ShowRemoteOnly(string name)
        {
            // The file is written only on the server side, so the node the commands produce is one
            // that exists remotely but not locally.
            File.WriteAllText(this.f.Remote(name), "remote " + name);
            // The two commands act on the selection, so the root is selected first.
            this.f.Select(this.Root);
            this.f.Run(8233);
            this.f.Run(8229);
            ProjectItemNode node = this.f.Node(name);
            // This fails here if the remote listing did not add the node, before any caller acts
            // on a missing selection.
            Assert.NotNull(node);
            this.f.Select(node);
            return node;
        }

        private void HideRemote()
        {
            this.f.Select(this.Root);
            this.f.Run(8240);
        }

        /// <summary>Renames the selected node: the new name typed in the tree's label editor, then the edit ended as Enter ends it.</summary>
        private void RenameInTree(ProjectItemNode node, string newName)
        {
            // BeginInvoke is used rather than a blocking call so the test can give up after 30
            // seconds if the edit hangs. EndInvoke then rethrows any exception raised inside the
            // lambda.
            IAsyncResult ended = this.f.Host.MainWindow.BeginInvoke(new MethodInvoker(() =>
            {
                Stons.MenuCommands[8231].Invoke();
                // Single throws unless exactly one visible TextBox, the tree's label editor, is
                // open after the command.
                Stons.SolutionControl.SolutionTree.Controls.OfType<TextBox>().Single(t => t.Visible).Text = newName;
                // Passing false ends the edit without cancelling it, as Enter does, so the tree's
                // after-label-edit handling runs with the typed name.
                node.EndEdit(false);
            }));
            Assert.True(ended.AsyncWaitHandle.WaitOne(30000), "the label edit did not end");
            this.f.Host.MainWindow.EndInvoke(ended);
            // The rename's server work finishes through the fixture's worker, so the caller's
            // assertions wait for it.
            this.f.WaitForWorker();
        }

        [Fact]
        public void OpenWindowShowsTheHiddenToolWindow()
        {
            IVsWindowFrame frame = this.f.Host.Invoke(() => (IVsWindowFrame)Stons.ToolWindowPane.Frame);
            // The frame is hidden first, so the following assertion proves the command itself
            // makes the control visible again.
            this.f.Host.Invoke(() => frame.Hide());
            Assert.False(this.f.Host.Invoke(() => Stons.SolutionControl.Visible));
            this.f.Run(8209);
            Assert.True(this.f.Host.Invoke(() => Stons.SolutionControl.Visible));
        }

        [Fact]
        public void RefreshLoadsTheSolutionsWebProjects()
        {
            // The nodes are cleared so the solution and project nodes checked afterwards can only
            // come from the command.
            this.f.Host.Invoke(() => Stons.SolutionControl.SolutionTree.Nodes.Clear());
            this.f.Run(8197);
            TreeNode solution = this.f.Host.Invoke(() => Stons.SolutionControl.SolutionTree.Nodes[0]);
            Assert.Equal("Site", this.f.Host.Invoke(() => solution.Nodes.Cast<TreeNode>().Single().Text));
            Assert.NotNull(this.f.Node("css/site.css"));
        }

        [Fact]
        public void EditDeployConfigSavesTheFormToDeployConfig()
        {
            this.f.Select(this.Root);
            // Both answers are registered before Run because the config form and the
            // test-connection message box appear while the command is running.
            var tested = this.f.AnswerMessageBox(DialogResult.OK);
            var answered = this.f.Answer(form => form is ProjectConfigForm, form =>
            {
                ((ProjectConfigForm)form).numTimeout.Value = 33;
                ((ProjectConfigForm)form).btnTest.PerformClick();
                ((ProjectConfigForm)form).btnOK.PerformClick();
            });
            this.f.Run(8200);
            Assert.NotNull(answered.Result);
            Assert.Contains("successful", tested.Result);
            // The timeout is read back from deploy.config on disk, which proves the form saved it
            // and did not only change the object in memory.
            Assert.Equal(33, DeployConfig.Load(Path.Combine(this.f.SiteDir, "deploy.config")).FtpTimeout);
        }

        [Fact]
        public void UploadSendsCheckedItemsWithReplacements()
        {
            this.f.Host.Invoke(() =>
            {
                this.Config.StringReplacements.Add(new StringReplacement { FilePattern = "Web.config", LookFor = "DEV", ReplaceWith = "PROD" });
                // With no saved password the upload has to ask for one, which brings up the
                // PasswordForm answered below.
                this.Config.SavePassword = false;
                this.Config.FtpPassword = null;
            });
            bool promptOnUIThread = false;
            try
            {
                this.f.CheckOnly("Default.aspx", "Web.config");
                var prompted = this.f.Answer(form => form is PasswordForm, form =>
                {
                    // This records whether the prompt form was created on the UI thread; it is
                    // asserted only after the finally block has restored the config.
                    promptOnUIThread = !form.InvokeRequired;
                    ((PasswordForm)form).txtPassword.Text = HostFixture.Password;
                    ((PasswordForm)form).btnOK.PerformClick();
                });
                this.f.Run(8194);
                Assert.NotNull(prompted.Result);
            }
            finally
            {
                // This restores the shared config, saves it and clears the cached password, so
                // later tests upload without a prompt.
                this.f.Host.Invoke(() =>
                {
                    this.Config.StringReplacements.Clear();
                    this.Config.SavePassword = true;
                    this.Config.FtpPassword = HostFixture.Password;
                    this.Config.Save();
                    Stons.PasswordCache.Clear();
                });
            }
            Assert.True(promptOnUIThread);
            Assert.Equal("<%@ Page %>", File.ReadAllText(this.f.Remote("Default.aspx")));
            // The replacement DEV to PROD applies to the uploaded copy only: the server's
            // Web.config holds PROD while the local file still holds DEV.
            Assert.Contains("PROD", File.ReadAllText(this.f.Remote("Web.config")));
            Assert.Contains("DEV", File.ReadAllText(Path.Combine(this.f.SiteDir, "Web.config")));
            Assert.False(this.f.IsChecked("Default.aspx"));
        }

        [Fact]
        public void UploadReportsAFailedFileThatAnotherFollows()
        {
            // A folder on the server where css/site.css belongs makes that file fail; Web.config,
            // sent after it, succeeds.
            string blocked = this.f.Remote("css/site.css");
            // A file left there by an earlier upload is removed first, so the folder can be
            // created at that path.
            if (File.Exists(blocked))
                File.Delete(blocked);
            Directory.CreateDirectory(blocked);
            try
            {
                // The file that fails is sent before Web.config, so Web.config arriving shows the
                // upload carries on past a failure.
                this.f.CheckOnly("css/site.css", "Web.config");
                this.f.Run(8194);
                Assert.True(File.Exists(this.f.Remote("Web.config")));
                Assert.Equal("Upload failed - see the Output window", this.f.Host.Invoke(() => Stons.SolutionControl.StatusLabel.Text));
            }
            finally
            {
                // The blocking folder is deleted recursively and CheckOnly with no names clears
                // every check mark for the next test.
                Directory.Delete(blocked, true);
                this.f.CheckOnly();
            }
        }

        [Fact]
        public void UploadSelectedItemSendsTheSolutionExplorerSelection()
        {
            // The remote copy is deleted so the content assertion can only pass if this command
            // sent the file again.
            File.Delete(this.f.Remote("css/site.css"));
            // The selection is made through the host's Solution Explorer, not through the
            // package's own tree.
            this.f.Host.SelectInSolutionExplorer(Path.Combine(this.f.SiteDir, "css/site.css"));
            Assert.True(this.f.Host.Invoke(() => { int status = Stons.MenuCommands[8210].OleStatus; return Stons.MenuCommands[8210].Visible; }));
            this.f.Run(8210);
            Assert.Equal("body { color: red; }", File.ReadAllText(this.f.Remote("css/site.css")));
        }

        [Fact]
        public void CompareWithLastUploadChecksFilesWrittenSince()
        {
            this.f.CheckOnly("Default.aspx", "css/site.css");
            this.f.Run(8194);
            this.f.CheckOnly();
            // Moving site.css's write time five minutes ahead makes it newer than the upload just
            // logged, while Default.aspx stays older. Only site.css should then be checked again.
            File.SetLastWriteTime(Path.Combine(this.f.SiteDir, "css/site.css"), DateTime.Now.AddMinutes(5));
            this.f.Select(this.Root);
            this.f.Run(8196);
            Assert.True(this.f.IsChecked("css/site.css"));
            Assert.False(this.f.IsChecked("Default.aspx"));
        }

        [Fact]
        public void CompareWithServerUnchecksUpToDateFiles()
        {
            this.f.CheckOnly("Default.aspx", "css/site.css");
            this.f.Run(8194);
            // This is the same setup as the previous test, but the comparison is made against the
            // server's file times instead of the upload log.
            File.SetLastWriteTime(Path.Combine(this.f.SiteDir, "css/site.css"), DateTime.Now.AddMinutes(5));
            this.f.CheckOnly();
            this.f.Select(this.Root);
            this.f.Run(8195);
            Assert.True(this.f.IsChecked("css/site.css"));
            Assert.False(this.f.IsChecked("Default.aspx"));
        }

        [Fact]
        public void ResetLocalTimesLogsEveryItemAsUploadedNow()
        {
            // The start time is taken a second early so that an upload log time rounded down to
            // the clock's resolution still counts.
            DateTime start = DateTime.Now.AddSeconds(-1);
            this.f.CheckOnly("Default.aspx");
            this.f.Select(this.Root);
            this.f.Run(8199);
            DeployConfig saved = DeployConfig.Load(Path.Combine(this.f.SiteDir, "deploy.config"));
            // The log key is the item's site-relative path. Path.Combine gives "/css/site.css",
            // and the separator swap turns that into "\css\site.css" on Windows.
            Assert.True(saved.UploadLog[Path.Combine("/css", "site.css").Replace('/', Path.DirectorySeparatorChar)] >= start);
            Assert.False(this.f.IsChecked("Default.aspx"));
        }

        [Fact]
        public void ToggleAutoUncheckFlipsTheSavedSetting()
        {
            bool before = this.Config.UncheckUploadedFiles;
            this.f.Select(this.Root);
            this.f.Run(8213);
            Assert.Equal(!before, DeployConfig.Load(Path.Combine(this.f.SiteDir, "deploy.config")).UncheckUploadedFiles);
            // Running the command a second time restores the shared setting. That value is checked
            // on the live config object, not on the saved file.
            this.f.Run(8213);
            Assert.Equal(before, this.Config.UncheckUploadedFiles);
        }

        [Fact]
        public void LinearViewListsTheCheckedItems()
        {
            this.f.CheckOnly("css/site.css");
            // The first run opens the linear view's panel. The run in finally closes it again even
            // when an assertion fails.
            this.f.Run(8212);
            try
            {
                Assert.False(this.f.Host.Invoke(() => Stons.SolutionControl.SplitContainer.Panel2Collapsed));
                // The linear tree has two levels, so the item names are taken from the children of
                // each top-level node.
                string[] items = this.f.Host.Invoke(() => Stons.SolutionControl.LinearTree.Nodes.Cast<TreeNode>()
                    .SelectMany(p => p.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToArray());
                Assert.Contains(items, t => t.Contains("site.css"));
                Assert.DoesNotContain(items, t => t.Contains("Default.aspx"));
            }
            finally
            {
                this.f.Run(8212);
            }
            Assert.True(this.f.Host.Invoke(() => Stons.SolutionControl.SplitContainer.Panel2Collapsed));
        }

        [Fact]
        public void StopEndsARunningUpload()
        {
            string path = this.f.Write("stopped.txt", "never sent");
            try
            {
                // The pause spaces the new file's write time from the earlier ones before the
                // nodes are refreshed, so that stopped.txt appears in the tree to be checked.
                Thread.Sleep(1500);
                this.f.Host.Invoke(() => this.f.Project.RefreshNodes(true));
                this.f.CheckOnly("stopped.txt");
                // The UI thread stays busy while the upload starts, so the worker waits on its first
                // call to it; Stop then ends the worker there.
                this.f.Host.Invoke(() =>
                {
                    Stons.MenuCommands[8194].Invoke();
                    Thread.Sleep(500);
                    // Both commands run inside one Host.Invoke, so the UI thread stays busy from
                    // the start of the upload until Stop.
                    Stons.MenuCommands[8201].Invoke();
                });
                this.f.WaitForWorker();
                // ThreadAborted shows that the upload ended through Stop, and the missing remote
                // file shows that nothing was sent.
                Assert.True(this.f.Host.Invoke(() => Stons.SolutionControl.ThreadAborted));
                Assert.False(File.Exists(this.f.Remote("stopped.txt")));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ShowRefreshAndHideRemoteItems()
        {
            ProjectItemNode node = this.ShowRemoteOnly("remote-only.txt");
            try
            {
                Assert.Equal(ItemStatus.ExistsRemotelyNotLocally, this.f.Host.Invoke(() => node.RemoteItem.ItemStatus));

                // Hovering the item shows its tip, which stays long enough to be read.
                this.f.Host.Invoke(() =>
                {
                    node.EnsureVisible();
                    MouseEventArgs hover = new MouseEventArgs(MouseButtons.None, 0, node.Bounds.X + 5, node.Bounds.Y + 5, 0);
                    // OnMouseMove is protected, so reflection calls it on the tree with a point
                    // five pixels inside the node's bounds.
                    typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Stons.SolutionControl.SolutionTree, new object[] { hover });
                });
                Thread.Sleep(1000);
                // The tip window is a private field of ToolTip, read by reflection, which ties
                // this line to the field names of the WinForms implementation the tests run on.
                Control tip = this.f.Host.Invoke(() => (Control)typeof(ToolTip).GetField("tooltip_window", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Stons.SolutionControl.SolutionTree.toolTip));
                Assert.True(this.f.Host.Invoke(() => tip.Visible), "the tip is gone");
                // A second remote-only file added after the listing checks that the command picks
                // up new server items.
                File.WriteAllText(this.f.Remote("later.txt"), "later");
                this.f.Select(this.Root);
                this.f.Run(8229);
                Assert.NotNull(this.f.Node("later.txt"));
                this.HideRemote();
                // A node taken out of its tree has a null TreeView, which shows the hide command
                // removed it.
                Assert.Null(this.f.Host.Invoke(() => node.TreeView));
            }
            finally
            {
                File.Delete(this.f.Remote("remote-only.txt"));
                File.Delete(this.f.Remote("later.txt"));
            }
        }

        [Fact]
        public void DownloadFetchesTheRemoteItem()
        {
            this.ShowRemoteOnly("fetch.txt");
            string local = Path.Combine(this.f.SiteDir, "fetch.txt");
            try
            {
                // The node of the remote-only file is still selected from ShowRemoteOnly, so the
                // command acts on it.
                this.f.Run(8230);
                Assert.Equal("remote fetch.txt", File.ReadAllText(local));
            }
            finally
            {
                this.HideRemote();
                File.Delete(local);
                File.Delete(this.f.Remote("fetch.txt"));
            }
        }

        [Fact]
        public void DeleteRemovesTheRemoteItemAfterConfirming()
        {
            this.ShowRemoteOnly("doomed.txt");
            // The answer is given in advance, and its captured text must hold "Delete", which
            // shows a confirmation was asked.
            var confirmed = this.f.AnswerMessageBox(DialogResult.Yes);
            this.f.Run(8232);
            Assert.Contains("Delete", confirmed.Result);
            Assert.False(File.Exists(this.f.Remote("doomed.txt")));
            this.HideRemote();

            // A page deleted with its grouped code file, as the tree shows them when the page is
            // listed first, takes both off the server.
            File.WriteAllText(this.f.Remote("Default.aspx"), "page");
            File.WriteAllText(this.f.Remote("Default.aspx.cs"), "code");
            ProjectItemNode page = this.f.Node("Default.aspx"), code = this.f.Node("Default.aspx.cs");
            this.f.Host.Invoke(() =>
            {
                // If the code file is not already under the page, it is moved there, giving the
                // grouped shape that the deletion should treat as one.
                if (code.Parent != page)
                {
                    code.Remove();
                    page.Nodes.Add(code);
                }
            });
            try
            {
                this.f.Select(page);
                confirmed = this.f.AnswerMessageBox(DialogResult.Yes);
                this.f.Run(8232);
                Assert.NotNull(confirmed.Result);
                Assert.False(File.Exists(this.f.Remote("Default.aspx")));
                Assert.False(File.Exists(this.f.Remote("Default.aspx.cs")));
            }
            finally
            {
                // The command run here is the one RefreshLoadsTheSolutionsWebProjects checks, so
                // the tree's nodes are loaded again after the regrouping above.
                this.f.Run(8197);
            }
        }

        [Fact]
        public void RenameRenamesTheRemoteItem()
        {
            ProjectItemNode node = this.ShowRemoteOnly("old-name.txt");
            try
            {
                this.RenameInTree(node, "new-name.txt");
                Assert.True(File.Exists(this.f.Remote("new-name.txt")));
                Assert.False(File.Exists(this.f.Remote("old-name.txt")));
                Assert.Equal("new-name.txt", this.f.Host.Invoke(() => node.Text));

                // A rename the server refuses is shown and leaves the tree as it was.
                File.Delete(this.f.Remote("new-name.txt"));
                // The remote file is gone, so renaming it fails on the server, and the message box
                // that reports this is answered with OK.
                var refused = this.f.AnswerMessageBox(DialogResult.OK);
                this.RenameInTree(node, "third.txt");
                Assert.NotNull(refused.Result);
                // After the refused rename the node keeps its old label, and no node with the new
                // name exists.
                Assert.Equal("new-name.txt", this.f.Host.Invoke(() => node.Text));
                Assert.Null(this.f.Node("third.txt"));
            }
            finally
            {
                this.HideRemote();
                File.Delete(this.f.Remote("old-name.txt"));
                File.Delete(this.f.Remote("new-name.txt"));
                File.Delete(this.f.Remote("third.txt"));
            }
        }

        [Fact]
        public void OptionsPageSavesTheSettings()
        {
            // The setting is flipped from whatever value it had. The final Invoke saves the old
            // value back, so the shared settings do not change for later tests.
            bool before = this.f.Host.Invoke(() => Stons.Settings.ShowTimeStampOutput);
            var answered = this.f.Answer(form => form.Name == "ToolsOptions", form =>
            {
                PropertyGrid grid = form.Controls.OfType<PropertyGrid>().Single();
                ((OptionsPage)grid.SelectedObject).ShowTimeStampOutput = !before;
                form.AcceptButton.PerformClick();
            });
            this.f.Run(8228);
            Assert.NotNull(answered.Result);
            // Settings.Load reads the saved file, so this proves the options form's accept button
            // saved the setting.
            Assert.Equal(!before, Settings.Load().ShowTimeStampOutput);
            this.f.Host.Invoke(() => { Stons.Settings.ShowTimeStampOutput = before; Stons.Settings.Save(); });
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            var answered = this.f.Answer(form => form is AboutForm, form =>
            {
                // This assertion runs inside the form's handler. The test still checks Result
                // afterwards to prove that the form appeared at all.
                Assert.Contains(Functions.GetVersion(), ((AboutForm)form).lblVersion.Text);
                form.Close();
            });
            this.f.Run(8215);
            Assert.NotNull(answered.Result);
        }

        [Fact]
        public void HelpOpensTheHelpAddress()
        {
            this.f.Run(8226);
            Assert.True(this.f.WasOpened(Stons.HelpUrl));
            // The help address must be opened without an "Opening" line for it in the Output text.
            Assert.DoesNotContain("Opening " + Stons.HelpUrl, this.f.Host.OutputText);
        }

        [Fact]
        public void CheckForUpdateOpensTheNewVersionsInstaller()
        {
            HttpListener server = new HttpListener();
            // The port is taken from 20000 to 39999, since the upper bound of Random.Next is
            // exclusive. A clash with a port already in use makes Start throw.
            int port = new Random().Next(20000, 40000);
            server.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            server.Start();
            AsyncCallback answer = null;
            answer = r =>
            {
                HttpListenerContext c;
                try
                {
                    // The listener is re-armed before the request is served so the next request is
                    // accepted. Once server.Close runs, EndGetContext throws and the callback
                    // returns, which ends the loop.
                    c = server.EndGetContext(r);
                    server.BeginGetContext(answer, null);
                }
                catch (Exception)
                {
                    return; // closed by the test
                }
                byte[] body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath.EndsWith(".msi") ? "installer"
                    : string.Format("<VersionConfig><Version>99.0.0.0</Version><InstallerUrl>http://127.0.0.1:{0}/DispatchSetup.msi</InstallerUrl></VersionConfig>", port));
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            };
            server.BeginGetContext(answer, null);
            string before = Stons.UpdateConfigUrl;
            Stons.UpdateConfigUrl = string.Format("http://127.0.0.1:{0}/version.xml", port);
            // The update check asks the licence itself; the test begins behind it, as a valid
            // licence would leave it.
            System.Reflection.FieldInfo result = typeof(LicenseManager).GetField("validationResult", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // The private validation result is replaced by reflection and the old one is restored
            // in finally, so the package's licence state after this test is unchanged.
            object refused = result.GetValue(Stons.LicenseManager);
            result.SetValue(Stons.LicenseManager, new LicenseValidationResult(true, false, null));
            try
            {
                var asked = this.f.AnswerMessageBox(DialogResult.Yes);
                this.f.Run(8217);
                Assert.Contains("99.0.0.0", asked.Result);
                // The installer is expected as DispatchSetup.msi in a Dispatch folder under the
                // user's application data. The content check proves it was downloaded from the
                // listener.
                string installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dispatch", "DispatchSetup.msi");
                Assert.True(this.f.WasOpened(installer));
                Assert.Equal("installer", File.ReadAllText(installer));
                // The Output text must hold no "Performing update" line after the installer is
                // opened.
                Assert.DoesNotContain("Performing update", this.f.Host.OutputText);
            }
            finally
            {
                Stons.UpdateConfigUrl = before;
                result.SetValue(Stons.LicenseManager, refused);
                server.Close();
            }
        }

        [Fact]
        public void ReportBugDeliversTheReport()
        {
            var arrived = this.f.AnswerMessageBox(DialogResult.OK);
            var sent = this.f.Answer(form => form is BugReportForm, form =>
            {
                BugReportForm bug = (BugReportForm)form;
                bug.txtEmail.Text = "user@example.com";
                bug.txtDescription.Text = "The upload hangs";
                bug.btnSend.PerformClick();
            });
            this.f.Run(8224);
            Assert.NotNull(sent.Result);
            Assert.NotNull(arrived.Result);
            // The description typed into the form must appear in the file the fixture exposes as
            // ReportsFile, which shows the report was delivered.
            Assert.Contains("The upload hangs", File.ReadAllText(this.f.ReportsFile));
        }

        [Fact]
        public void TracedErrorIsReportedOnTheUsersBehalf()
        {
            // Auto-submission needs both settings. Only AutoSubmitErrorReports is reset in
            // finally.
            this.f.Host.Invoke(() => { Stons.Settings.AutoSubmitErrorReports = true; Stons.Settings.BugReportEmail = "user@example.com"; });
            try
            {
                var told = this.f.AnswerMessageBox(DialogResult.OK);
                // TraceError is called directly rather than through a command. The message box,
                // the report file and the Output text are then each expected to hold the error.
                this.f.Host.Invoke(() => Functions.TraceError("Uploading", new InvalidOperationException("disk on fire"), true));
                Assert.Contains("on your behalf", told.Result);
                Assert.Contains("disk on fire", File.ReadAllText(this.f.ReportsFile));
                Assert.Contains("disk on fire", this.f.Host.OutputText);
            }
            finally
            {
                this.f.Host.Invoke(() => Stons.Settings.AutoSubmitErrorReports = false);
            }
        }

        [Fact]
        public void LicenceKeyIsRefusedAndThePackageStaysDisabled()
        {
            // The package is invalidated first, so the licence command runs on a disabled package.
            this.f.Host.Invoke(() => Stons.Package.InvalidateDueToLicensing());
            try
            {
                var refused = this.f.AnswerMessageBox(DialogResult.OK);
                var entered = this.f.Answer(form => form is LicenseKeyForm, form =>
                {
                    ((LicenseKeyForm)form).txtKey.Text = "ABCD-EFGH-IJKL-MNOP";
                    ((LicenseKeyForm)form).btnOK.PerformClick();
                    // The handler waits for the refusal message box to be answered before it
                    // closes the key form, so closing it cannot race the refusal.
                    refused.Wait();
                    form.Close();
                });
                this.f.Run(8227);
                Assert.NotNull(entered.Result);
                Assert.Contains("not valid", refused.Result);
                Assert.False(this.f.Host.Invoke(() => Stons.Package.Enabled));
                Assert.True(this.f.Host.Invoke(() => Stons.SolutionControl.LicensePanel.Visible));
                // This command stays disabled while the package is unlicensed.
                Assert.False(this.f.Host.Invoke(() => Stons.MenuCommands[8194].Enabled));
            }
            finally
            {
                // Load(true) brings the shared package back to its loaded state for the tests
                // after this one.
                this.f.Host.Invoke(() => Stons.Package.Load(true));
            }
        }

        [Fact]
        public void TrackChangedItemsChecksAWrittenFile()
        {
            this.f.CheckOnly();
            // The project starts watching a moment after it loads; a user keeps saving.
            for (int i = 0; i < 15 && !this.f.IsChecked("css/site.css"); i++)
            {
                File.AppendAllText(Path.Combine(this.f.SiteDir, "css/site.css"), " ");
                Thread.Sleep(1000);
            }
            Assert.True(this.f.IsChecked("css/site.css"));
        }

        [Fact]
        public void ItemsAddedAndRemovedInTheHostRefreshTheTree()
        {
            string path = this.f.Write("added.txt", "new");
            // The tree is polled every 100 ms, up to 50 times, giving about 5 seconds each for the
            // node to appear and then to go.
            for (int i = 0; i < 50 && this.f.Node("added.txt") == null; i++)
                Thread.Sleep(100);
            Assert.NotNull(this.f.Node("added.txt"));
            File.Delete(path);
            for (int i = 0; i < 50 && this.f.Node("added.txt") != null; i++)
                Thread.Sleep(100);
            Assert.Null(this.f.Node("added.txt"));
        }

        [Fact]
        public void ShowSolutionExplorerFocusesIt()
        {
            // Find searches every child control. Single throws unless the main window holds
            // exactly one control named SolutionExplorer.
            Control explorer = this.f.Host.Invoke(() => this.f.Host.MainWindow.Controls.Find("SolutionExplorer", true).Single());
            // Focus is put in the package's tree first, so the assertion proves the command moved
            // it to the explorer.
            this.f.Host.Invoke(() => Stons.SolutionControl.SolutionTree.Focus());
            this.f.Run(8242);
            Assert.True(this.f.Host.Invoke(() => explorer.Focused));
        }
    }
}
