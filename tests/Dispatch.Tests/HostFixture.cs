using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VisualStudio;
using Xunit;

namespace TalleZa.Packages.Dispatch.Tests
{
    /// <summary>
    /// One host for the whole run: a temporary solution folder holding a configured site, Debian's
    /// pyftpdlib on 127.0.0.1, the stand-in web service, and the package sited by the Visual Studio
    /// stand-in. The licence refuses, so the fixture starts behind it with Load(true).
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public const string User = "dispatch";
        public const string Password = "secret";

        public readonly string Root;
        public readonly string SolutionDir;
        public readonly string SiteDir;
        public readonly string FtpDir;
        public readonly string ReportsFile;
        public readonly string OpenedFile;
        public readonly int FtpPort;
        public readonly int ServicePort;
        public readonly Host Host;
        private readonly Process ftp;
        private readonly Process service;

        public HostFixture()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "dispatch-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.Root, "config"));
            this.FtpDir = Directory.CreateDirectory(Path.Combine(this.Root, "ftp")).FullName;
            Directory.CreateDirectory(Path.Combine(this.FtpDir, "site"));
            this.SolutionDir = Path.Combine(this.Root, "solution");
            this.SiteDir = Path.Combine(this.SolutionDir, "Site");
            this.Write("Default.aspx", "<%@ Page %>");
            this.Write("Default.aspx.cs", "class Default {}");
            this.Write("css/site.css", "body { color: red; }");
            this.Write("Web.config", "<configuration><connection>DEV</connection></configuration>");
            this.ReportsFile = Path.Combine(this.Root, "reports.txt");

            // A logging stand-in for the desktop's opener, first on the PATH: each address or file
            // handed to xdg-open is a line of OpenedFile.
            this.OpenedFile = Path.Combine(this.Root, "opened.txt");
            string opener = Path.Combine(Directory.CreateDirectory(Path.Combine(this.Root, "bin")).FullName, "xdg-open");
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> \"" + this.OpenedFile + "\"\n");
            Process.Start("chmod", "+x \"" + opener + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            this.FtpPort = FreePort();
            this.ftp = Start("/usr/bin/python3", string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -u {1} -P {2} -d {3} -w", this.FtpPort, User, Password, this.FtpDir));
            WaitForPort(this.FtpPort);
            this.ServicePort = FreePort();
            this.service = Start("mono", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DispatchService.exe"), this.ServicePort, this.ReportsFile));
            WaitForPort(this.ServicePort);

            DeployConfig config = this.NewConfig();
            config.SetDefaults();
            config.Save();

            new Settings { AutoCheckForUpdate = false, WebServiceUrl = string.Format("http://127.0.0.1:{0}/DispatchService.asmx", this.ServicePort) }.Save();
            this.Host = Host.Start(this.SolutionDir);
            this.Host.Invoke(() => Stons.Package.Load(true));
        }

        /// <summary>A deploy config of the site pointing at the test FTP server.</summary>
        public DeployConfig NewConfig()
        {
            return new DeployConfig
            {
                ProjectPath = this.SiteDir, FtpServer = "127.0.0.1", FtpPort = this.FtpPort, FtpUserID = User,
                FtpPassword = Password, SavePassword = true, FtpRemotePath = "/site"
            };
        }

        public string Write(string relPath, string text)
        {
            string path = Path.Combine(this.SiteDir, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Waits a while for the desktop's opener to be handed <paramref name="addressOrFile"/>.</summary>
        public bool WasOpened(string addressOrFile)
        {
            for (int i = 0; i < 50; i++)
            {
                if (File.Exists(this.OpenedFile) && File.ReadAllLines(this.OpenedFile).Contains(addressOrFile))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public string Remote(string relPath)
        {
            return Path.Combine(this.FtpDir, "site", relPath);
        }

        public ProjectNode Project
        {
            get { return this.Host.Invoke(() => Stons.SolutionControl.ProjectNodes.Single()); }
        }

        /// <summary>The tree node of a path relative to the site.</summary>
        public ProjectItemNode Node(string relPath)
        {
            string key = Path.Combine(this.SiteDir, relPath).TrimEnd('/').ToLower();
            return this.Host.Invoke(() => this.Project.NodeCache.TryGetValue(key, out ProjectItemNode node) ? node : null);
        }

        public bool IsChecked(string relPath)
        {
            ProjectItemNode node = this.Node(relPath);
            return this.Host.Invoke(() => node.Checked);
        }

        /// <summary>Selects the node as a user's click would.</summary>
        public void Select(ProjectItemNode node)
        {
            this.Host.Invoke(() =>
            {
                Stons.SolutionControl.SolutionTree.SetNodeSelected(node);
                Stons.SolutionControl.SolutionTree.SelectedNode = node;
            });
        }

        /// <summary>Sets the check boxes as a user's clicks would: every item in checkedPaths on, the rest off.</summary>
        public void CheckOnly(params string[] relPaths)
        {
            this.Host.Invoke(() =>
            {
                ProjectItemNode root = this.Project.Root;
                Stons.SolutionControl.SolutionTree.SetNodeCheckState(root, CheckState.Unchecked);
                foreach (string relPath in relPaths)
                    Stons.SolutionControl.SolutionTree.SetNodeCheckState(this.Node(relPath), CheckState.Checked);
            });
        }

        /// <summary>Invokes a menu command on the UI thread and waits for the worker it starts.</summary>
        public void Run(int commandId)
        {
            this.Host.Invoke(() => Stons.MenuCommands[commandId].Invoke());
            this.WaitForWorker();
        }

        public void WaitForWorker()
        {
            Thread worker = this.Host.Invoke(() => Stons.SolutionControl.WorkerThread);
            if (worker != null)
                Assert.True(worker.Join(60000), "the operation did not end: " + this.Host.OutputText + this.Host.Invoke(() => string.Join(", ", Application.OpenForms.Cast<Form>().Select(DialogText))));
        }

        /// <summary>
        /// Answers the next dialog that <paramref name="match"/> accepts, on the UI thread, the way a
        /// user would; the task ends with the answered form's text.
        /// </summary>
        public Task<string> Answer(Func<Form, bool> match, Action<Form> answer)
        {
            return Task.Run(() =>
            {
                DateTime end = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < end)
                {
                    Form form = this.Host.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != this.Host.MainWindow && f.Visible && match(f)));
                    if (form != null)
                    {
                        string text = this.Host.Invoke(() => DialogText(form));
                        this.Host.Invoke(() => answer(form));
                        return text;
                    }
                    Thread.Sleep(100);
                }
                return null;
            });
        }

        /// <summary>
        /// Closes the next message box with the given result and returns its text. The box is closed
        /// from within its own modal loop, which for a box shown by a worker runs on that worker.
        /// </summary>
        public Task<string> AnswerMessageBox(DialogResult result)
        {
            return this.Answer(f => f.GetType().FullName.Contains("MessageBox"), f => f.BeginInvoke(new MethodInvoker(() => { f.DialogResult = result; f.Close(); })));
        }

        private static string DialogText(Form form)
        {
            System.Reflection.FieldInfo text = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return text != null ? (string)text.GetValue(form) : form.Text;
        }

        public void Dispose()
        {
            try
            {
                this.Host.Close();
            }
            catch (Exception)
            {
            }
            foreach (Process p in new[] { this.ftp, this.service })
            {
                try
                {
                    p.Kill();
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Directory.Delete(this.Root, true);
            }
            catch (Exception)
            {
            }
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static Process Start(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Process p = Process.Start(info);
            p.OutputDataReceived += delegate { };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        internal static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("nothing listens on port " + port);
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
