/*
 * Runs the deploy rules against one shared HostFixture, which gives the site folder, the FTP
 * folder, the project tree and a UI host thread. Because every class in the "Host" collection uses
 * the same fixture, each test puts back what it changes in a finally block: moved folders, cached
 * passwords, added tree nodes and scratch folders. Calls that can show a dialog run through
 * f.Host.Invoke. The matching AnswerMessageBox or Answer handler is registered before that call,
 * so the dialog is dismissed and its text or form can be checked afterwards. Private members are
 * reached by reflection through CallPrivate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xceed.Ftp;
using Xunit;

namespace TalleZa.Packages.Dispatch.Tests
{
    /// <summary>
    /// The rules the jobs rest on: remote path mapping, ignore filters, FTP reply matching, string
    /// replacement, deploy.config on disk, login and connection errors, a missing remote folder,
    /// the change watcher's debounce and the check box of a remote-only item.
    /// </summary>
    [Collection("Host")]
    public class RuleTests
    {
        /// <summary>
        /// The fixture given to the constructor; it is set once and shared by all tests in the
        /// collection.
        /// </summary>
        private readonly HostFixture f;

        public RuleTests(HostFixture fixture)
        {
            this.f = fixture;
        }

        private static object CallPrivate(object target, string name, params object[] args)
        {
            // Looks up a non-public instance method by name on the runtime type and invokes it. If
            // the name is missing, GetMethod returns null and this throws NullReferenceException;
            // if the name is overloaded, GetMethod throws AmbiguousMatchException. An exception
            // thrown by the target arrives wrapped in TargetInvocationException.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>A new folder outside the site; the caller deletes it.</summary>
        private string Scratch()
        {
            // The "N" GUID format is 32 hex digits with no hyphens, so repeated or concurrent runs
            // never reuse a folder name.
            return Directory.CreateDirectory(Path.Combine(this.f.Root, "rules-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// With remote path "site": a path already under the initial folder is kept as it is,
        /// matched without regard to case ("/HOME/u"). Any other rooted path gets the initial
        /// folder put in front. A relative path gets both the initial folder and "site". With an
        /// initial of "/" or "", "/other/a.txt" becomes "/site/other/a.txt".
        /// </summary>
        [Theory]
        [InlineData("/home/u", "/HOME/u/site/a.txt", "/HOME/u/site/a.txt")]
        [InlineData("/home/u", "/Site/a.txt", "/home/u/Site/a.txt")]
        [InlineData("/home/u", "css/a.css", "/home/u/site/css/a.css")]
        [InlineData("/", "/site/a.txt", "/site/a.txt")]
        [InlineData("/", "/other/a.txt", "/site/other/a.txt")]
        [InlineData("", "css/a.css", "/site/css/a.css")]
        public void FullifyPathQualifiesAnyRemotePath(string initial, string path, string expected)
        {
            DeployConfig config = new DeployConfig { FtpRemotePath = "site", FtpRemoteInitial = initial };
            Assert.Equal(expected, config.FullifyPath(path));
        }

        /// <summary>
        /// Stripping ignores case and trims spaces ("/HOME/U/site" gives "/site"). Exactly the
        /// login folder gives "", and with a trailing slash it gives "/". The print form shows both
        /// as "&lt;root&gt;".
        /// </summary>
        [Theory]
        [InlineData("/home/u", "/HOME/U/site", "/site", "/site")]
        [InlineData("/home/u", " /other ", "/other", "/other")]
        [InlineData("/home/u", "/home/u", "", "<root>")]
        [InlineData("/home/u", "/home/u/", "/", "<root>")]
        [InlineData("/", "/site", "/site", "/site")]
        [InlineData("/", "/", "/", "<root>")]
        public void StripInitialFtpRemovesTheLoginFolder(string initial, string path, string stripped, string printed)
        {
            DeployConfig config = new DeployConfig { FtpRemotePath = "/site", FtpRemoteInitial = initial };
            Assert.Equal(stripped, Functions.StripInitialFtp(config, path));
            Assert.Equal(printed, Functions.StripInitialFtpPrint(config, path));
        }

        /// <summary>
        /// Exactly one slash is left at the join ("a/" + "/b" gives "a/b"). Backslashes become
        /// forward slashes. An empty prefix still yields a leading slash, and a trailing slash on
        /// the second part is kept.
        /// </summary>
        [Theory]
        [InlineData("a/", "/b", "a/b")]
        [InlineData("/site", @"css\a.css", "/site/css/a.css")]
        [InlineData("/", "/site/", "/site/")]
        [InlineData("", "x", "/x")]
        public void CombineRemotePathsJoinsWithOneSlash(string pre, string post, string expected)
        {
            Assert.Equal(expected, Functions.CombineRemotePaths(pre, post));
        }

        [Theory]
        [InlineData("", "/site", "")]
        [InlineData("css", "/site/css", "/css")]
        [InlineData("css/site.css", "/site/css/site.css", "/css/site.css")]
        public void RemotePathOfALocalItemMapsBack(string rel, string withRoot, string withoutRoot)
        {
            ProjectNode project = this.f.Project;
            // TrimEnd drops a trailing separator, so the round trip through GetLocalFromRemotePath
            // below can compare equal even when rel is empty and the path is the site folder
            // itself.
            string local = Path.Combine(this.f.SiteDir, rel).TrimEnd('/');
            Assert.Equal(withRoot, project.GetRemoteFromLocalPath(local, true));
            // Without the remote root, the site folder maps to "" and a child maps to its path
            // under the root, for example "/css".
            Assert.Equal(withoutRoot, project.GetRemoteFromLocalPath(local, false));
            // A lower-cased local path still maps, and it gives the lower-cased remote path, so
            // the lookup does not depend on case.
            Assert.Equal(withRoot.ToLower(), project.GetRemoteFromLocalPath(local.ToLower(), true));
            Assert.Equal(local, CallPrivate(project, "GetLocalFromRemotePath", withRoot));
            // A trailing slash on the remote path must map to the same local path.
            Assert.Equal(local, CallPrivate(project, "GetLocalFromRemotePath", withRoot + "/"));
        }

        /// <summary>
        /// The cases show: .pdb is dropped in any folder; "App.XML" under bin is dropped but
        /// "App.xml" at the top is kept; the bin folder itself is kept; Thumbs.db, deploy.config
        /// and *.deploy are dropped anywhere; "deploy.config.bak" is kept.
        /// </summary>
        [Theory]
        [InlineData("a/b.pdb", false, true)]
        [InlineData("bin/App.XML", false, true)]
        [InlineData("App.xml", false, false)]
        [InlineData("bin", true, false)]
        [InlineData("css/Thumbs.db", false, true)]
        [InlineData("sub/deploy.config", false, true)]
        [InlineData("deploy.config.bak", false, false)]
        [InlineData("Site.deploy", false, true)]
        public void DoIgnoreAppliesTheDefaultAndInternalFilters(string rel, bool folder, bool ignored)
        {
            string dir = this.Scratch();
            try
            {
                string path = Path.Combine(dir, rel);
                // Only the folder case is created on disk, so DoIgnore can see it as a directory;
                // file paths are passed without the file existing.
                if (folder)
                    Directory.CreateDirectory(path);
                Assert.Equal(ignored, this.f.Project.DoIgnore(path));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The cases show that a reply code alone does not decide a match: "550 Permission denied."
        /// matches InvalidPerms but not ItemMissing. They also show that "ALREADY EXISTS" in upper
        /// case still matches ItemExists.
        /// </summary>
        [Theory]
        [InlineData("530 Login incorrect.", "InvalidCredentials", true)]
        [InlineData("550 No such file or directory.", "ItemMissing", true)]
        [InlineData("550 Permission denied.", "InvalidPerms", true)]
        [InlineData("550 Permission denied.", "ItemMissing", false)]
        [InlineData("Cannot create a file when that file ALREADY EXISTS.", "ItemExists", true)]
        [InlineData("The file is being used by another process.", "ItemInUse", true)]
        [InlineData("The filename, directory name, or volume label syntax is incorrect.", "InvalidSyntax", true)]
        [InlineData("226 Transfer complete.", "InvalidCredentials", false)]
        public void ValidateFtpMessageMatchesTheKeysTexts(string message, string key, bool matches)
        {
            Functions.AddFtpMessages();
            // A second call must not add the texts again; the next line checks that every key's
            // list holds no duplicates.
            Functions.AddFtpMessages();
            Assert.Equal(Stons.FtpMessages[key].Distinct().Count(), Stons.FtpMessages[key].Count);
            Assert.Equal(matches, Functions.ValidateFtpMessage(message, key));
        }

        /// <summary>
        /// The cases cover replacing every match, an empty replacement deleting the text, a text
        /// with no match, and a read-only file.
        /// </summary>
        [Theory]
        [InlineData("ab-ab-ab", "ab", "xyz", false, "xyz-xyz-xyz")]
        [InlineData("a.b.c", ".", "", false, "abc")]
        [InlineData("<c>DEV</c>", "PROD", "x", false, "<c>DEV</c>")]
        [InlineData("<c>DEV</c>", "DEV", "PROD", true, "<c>PROD</c>")]
        public void ReplaceInFileReplacesEveryMatch(string text, string lookFor, string replaceWith, bool readOnly, string expected)
        {
            string dir = this.Scratch();
            try
            {
                string path = Path.Combine(dir, "Web.config");
                File.WriteAllText(path, text);
                DateTime old = new DateTime(2000, 1, 1);
                // An old write time lets the test tell whether the file was rewritten at all.
                File.SetLastWriteTime(path, old);
                if (readOnly)
                    File.SetAttributes(path, FileAttributes.ReadOnly);
                // The call is expected to return true even when nothing matched.
                Assert.True(Functions.ReplaceInFile(path, lookFor, replaceWith));
                Assert.Equal(expected, File.ReadAllText(path));
                // The write time changes exactly when the text changes, so a file with no match
                // must be left untouched.
                Assert.Equal(expected == text, File.GetLastWriteTime(path) == old);
                // The read-only flag must be cleared, including on a file that started read-only.
                Assert.False(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DeployConfigStoresThePasswordEncryptedAndKeepsTheFileReadOnly()
        {
            string dir = this.Scratch();
            try
            {
                DeployConfig config = this.f.NewConfig();
                config.ProjectPath = dir;
                DateTime uploaded = new DateTime(2024, 5, 6, 7, 8, 9);
                // Upload log keys are backslash paths relative to the project, and the timestamp
                // must come back exactly after a save and load.
                config.UploadLog.Add(@"\css\site.css", uploaded);
                Assert.True(config.Save());
                Assert.Equal(HostFixture.Password, config.FtpPassword);
                // After saving, the object still holds the plain password while the file text does
                // not contain it.
                Assert.DoesNotContain(HostFixture.Password, File.ReadAllText(config.SavePath));
                DeployConfig loaded = DeployConfig.Load(config.SavePath);
                Assert.Equal(HostFixture.Password, loaded.FtpPassword);
                Assert.True(loaded.SavePassword);
                Assert.Equal(uploaded, loaded.UploadLog[@"\css\site.css"]);

                // Mono keeps no Hidden attribute on Unix (only a leading dot hides a file), so
                // only read-only can be kept here.
                File.SetAttributes(config.SavePath, FileAttributes.ReadOnly);
                // Saving with no password over a read-only file must still succeed, keep the
                // read-only flag and load back with SavePassword false.
                config.FtpPassword = null;
                Assert.True(config.Save());
                Assert.True(File.GetAttributes(config.SavePath).HasFlag(FileAttributes.ReadOnly));
                Assert.False(DeployConfig.Load(config.SavePath).SavePassword);

                // A failed save leaves the plain-text password in place.
                DeployConfig unsaved = this.f.NewConfig();
                // With no project path the save fails and shows a message box; told.Result being
                // non-null proves the box appeared.
                unsaved.ProjectPath = null;
                var told = this.f.AnswerMessageBox(DialogResult.OK);
                Assert.False(this.f.Host.Invoke(() => unsaved.Save()));
                Assert.NotNull(told.Result);
                Assert.Equal(HostFixture.Password, unsaved.FtpPassword);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WrongSavedPasswordIsReportedAndGivesNoClient()
        {
            DeployConfig config = this.f.NewConfig();
            config.FtpPassword = "wrong";
            var told = this.f.AnswerMessageBox(DialogResult.OK);
            // A rejected saved password gives a null client and a message containing "incorrect".
            // It also clears FtpPassword on the config.
            Assert.Null(this.f.Host.Invoke(() => Functions.GetFtpClient(config, true, false, false)));
            Assert.Contains("incorrect", told.Result);
            Assert.Null(config.FtpPassword);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(HostFixture.Password)]
        public void WrongCachedPasswordIsDroppedAndPromptedFor(string typed)
        {
            DeployConfig config = this.f.NewConfig();
            // With SavePassword off, the password comes from the cache keyed by the lower-cased
            // project path, so a wrong entry is planted there.
            config.SavePassword = false;
            string key = config.ProjectPath.ToLower();
            Stons.PasswordCache[key] = "wrong";
            try
            {
                var told = this.f.AnswerMessageBox(DialogResult.OK);
                var prompted = this.f.Answer(form => form is PasswordForm, form =>
                {
                    PasswordForm prompt = (PasswordForm)form;
                    prompt.txtPassword.Text = typed ?? string.Empty;
                    (typed == null ? prompt.btnCancel : prompt.btnOK).PerformClick();
                });
                FtpClient client = this.f.Host.Invoke(() => Functions.GetFtpClient(config, true, false, false));
                Functions.DisconnectFtpClient(client, false);
                Assert.Contains("incorrect", told.Result);
                Assert.NotNull(prompted.Result);
                // Cancelling gives no client and no cache entry. Confirming the right password
                // gives a client and caches that password.
                Assert.Equal(typed != null, client != null);
                Assert.Equal(typed, Stons.PasswordCache.TryGetValue(key, out string cached) ? cached : null);
            }
            finally
            {
                // The cache is shared, so the entry is removed here whatever the outcome.
                Stons.PasswordCache.Remove(key);
            }
        }

        [Fact]
        public void ServerRejectingSystStillGetsTheProjectRootEntered()
        {
            string script = Path.Combine(this.f.Root, "nosyst.py");
            // The Python script starts pyftpdlib with SYST removed from the handler's command
            // table, so the server rejects that command. Its arguments are the port, user,
            // password and home folder.
            File.WriteAllText(script, string.Join("\n",
                "import sys",
                "from pyftpdlib.authorizers import DummyAuthorizer",
                "from pyftpdlib.handlers import FTPHandler",
                "from pyftpdlib.servers import FTPServer",
                "class NoSyst(FTPHandler):",
                "    proto_cmds = {k: v for k, v in FTPHandler.proto_cmds.items() if k != 'SYST'}",
                "NoSyst.authorizer = DummyAuthorizer()",
                "NoSyst.authorizer.add_user(sys.argv[2], sys.argv[3], sys.argv[4], perm='elradfmw')",
                "FTPServer(('127.0.0.1', int(sys.argv[1])), NoSyst).serve_forever()"));
            DeployConfig config = this.f.NewConfig();
            // A separate free port keeps this server from clashing with the fixture's own server.
            config.FtpPort = HostFixture.FreePort();
            Process server = HostFixture.Start("/usr/bin/python3", string.Format("\"{0}\" {1} {2} {3} \"{4}\"", script, config.FtpPort, HostFixture.User, HostFixture.Password, this.f.FtpDir));
            FtpClient client = null;
            try
            {
                // The Python process needs time to start listening, so the client connects only
                // after the port answers.
                HostFixture.WaitForPort(config.FtpPort);
                client = Functions.GetFtpClient(config, true, false, false);
                // Even with SYST rejected, the new client must end up in the project's remote
                // root.
                Assert.Equal("/site", client.GetCurrentFolder());
            }
            finally
            {
                Functions.DisconnectFtpClient(client, false);
                server.Kill();
            }
        }

        [Fact]
        public void ClosedPortGivesTheSocketErrorAndTheSafeClientShowsIt()
        {
            // Binding to port 0 gets a port from the OS; stopping the listener then leaves that
            // port closed, so connecting to it is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            DeployConfig config = this.f.NewConfig();
            config.FtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A plain TcpClient's refusal message is the text both FTP calls below are compared
            // to.
            string refused = Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", config.FtpPort)).Message;

            // The plain call throws an FtpException carrying the socket message and shows no
            // dialog, so it needs no host thread or answer.
            Assert.Equal(refused, Assert.Throws<FtpException>(() => Functions.GetFtpClient(config, true, false, false)).Message);
            var told = this.f.AnswerMessageBox(DialogResult.OK);
            // The safe call catches that failure, shows "Unable to connect to server - " followed
            // by the socket message, and returns null.
            Assert.Null(this.f.Host.Invoke(() => Functions.GetFtpClientSafe(config, true, false, false)));
            Assert.Equal("Unable to connect to server - " + refused, told.Result);
        }

        [Fact]
        public void MissingRemoteFolderRecordsItsLocalItemsAsLocalOnly()
        {
            string remote = this.f.Remote("css"), aside = remote + ".aside";
            // The remote css folder is renamed aside so the server lacks /site/css; if it was
            // already absent, nothing is moved and the finally block moves nothing back.
            if (Directory.Exists(remote))
                Directory.Move(remote, aside);
            ProjectNode project = this.f.Project;
            string local = Path.Combine(this.f.SiteDir, "css");
            try
            {
                // FetchRemoteDirectoryData works through Stons.SolutionControl.Ftp, so a connected
                // client is placed there first, on the host thread.
                this.f.Host.Invoke(() => Stons.SolutionControl.Ftp = Functions.GetFtpClient(this.f.NewConfig(), true, false, false));
                var items = new Dictionary<string, RemoteItem>();
                Assert.Equal(ActionResult.Success, this.f.Host.Invoke(() => project.FetchRemoteDirectoryData("/site/css", items, true)));
                // The expected set is every node-cache key under the local css folder. Keys are
                // lower case, as the next line shows, and they are sorted ordinally so they
                // compare the same way as the item keys.
                string[] under = this.f.Host.Invoke(() => project.NodeCache.Keys.Where(k => Functions.IsUnderNode(local, k)).OrderBy(k => k, StringComparer.Ordinal).ToArray());
                Assert.Contains(Path.Combine(local, "site.css").ToLower(), under);
                Assert.Equal(under, items.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // A missing remote folder still counts as success, and each local item under it is
                // recorded as existing only locally.
                Assert.All(items.Values, ri => Assert.Equal(ItemStatus.ExistsLocallyNotRemotely, ri.ItemStatus));
            }
            finally
            {
                this.f.Host.Invoke(() => Stons.SolutionControl.DisconnectFtpClient());
                if (Directory.Exists(aside))
                    Directory.Move(aside, remote);
            }
        }

        [Fact]
        public void WatcherReportsARunOfWritesOnceAfterTheQuietTime()
        {
            string dir = this.Scratch();
            string a = Path.Combine(dir, "a.css"), b = Path.Combine(dir, "b.css");
            File.WriteAllText(a, "");
            File.WriteAllText(b, "");
            var raised = new List<Tuple<string, long>>();
            Stopwatch clock = Stopwatch.StartNew();
            long lastWrite = 0;
            // The project's own FileSystemWatcher is named in full to keep it apart from
            // System.IO's. It has a 400 ms quiet time and watches only last-write changes.
            using (var watcher = new TalleZa.Packages.Dispatch.FileSystemWatcher { Path = dir, CallbackThreshold = 400, NotifyFilter = NotifyFilters.LastWrite })
            {
                // Events arrive on other threads, so the list is locked while adding.
                watcher.ReallyChanged += (s, e) => { lock (raised) raised.Add(Tuple.Create(e.Name, clock.ElapsedMilliseconds)); };
                watcher.EnableRaisingEvents = true;
                // Five appends 100 ms apart keep resetting the quiet time for a.css. If the last
                // one is at about 500 ms, a.css may be reported no earlier than about 900 ms.
                for (int i = 0; i < 5; i++)
                {
                    Thread.Sleep(100);
                    lastWrite = clock.ElapsedMilliseconds;
                    File.AppendAllText(a, "x");
                }
                File.AppendAllText(b, "x");
                // The 1.5 s wait inside the using block lets both delayed events fire before the
                // watcher is disposed.
                Thread.Sleep(1500);
            }
            Directory.Delete(dir, true);
            // The sorted names must be exactly one a.css and one b.css, so a repeated report
            // fails.
            Assert.Equal(new[] { "a.css", "b.css" }, raised.Select(r => r.Item1).OrderBy(n => n));
            // The 350 ms bound leaves 50 ms of slack under the 400 ms threshold for timer jitter.
            // b.css is written after lastWrite, so its bound is looser.
            Assert.All(raised, r => Assert.True(r.Item2 >= lastWrite + 350, r.Item1 + " raised before the quiet time"));
        }

        [Fact]
        public void RemoteOnlyItemKeepsItsCheckBox()
        {
            ProjectItemNode root = this.f.Host.Invoke(() => this.f.Project.Root), css = this.f.Node("css"), file = this.f.Node("css/site.css");
            ProjectItemNode remoteOnly = new ProjectItemNode("remote.css", 0);
            SolutionTreeView tree = this.f.Host.Invoke(() => Stons.SolutionControl.SolutionTree);
            try
            {
                // All steps run in one call on the host thread and in this order: the root is
                // unchecked first, then the new node is marked remote-only, so the recursive check
                // that follows meets that status.
                int[] states = this.f.Host.Invoke(() =>
                {
                    css.Nodes.Add(remoteOnly);
                    tree.SetNodeCheckState(root, CheckState.Unchecked);
                    remoteOnly.RemoteItem.ItemStatus = ItemStatus.ExistsRemotelyNotLocally;
                    tree.SetNodeCheckState(root, CheckState.Checked);
                    remoteOnly.Checked = true;
                    return new[] { remoteOnly.StateImageIndex, Convert.ToInt32(remoteOnly.Checked), file.StateImageIndex };
                });
                // The remote-only node is expected to stay at state image 0 and unchecked, even
                // after the recursive check and a direct set, while its local sibling file reaches
                // state image 1.
                Assert.Equal(new[] { 0, 0, 1 }, states);
            }
            finally
            {
                // The added node is removed before the fixture's CheckOnly runs, so later tests
                // see the original tree.
                this.f.Host.Invoke(() => remoteOnly.Remove());
                this.f.CheckOnly();
            }
        }
    }
}
