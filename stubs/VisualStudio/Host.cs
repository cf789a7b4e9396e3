// Stand-in for Visual Studio: the start of the program (Program.Main) and the in-process handle the tests use
// (Host): a UI thread running the main window with the package loaded and the solution open.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace VisualStudio
{
    /// <summary>A running host: main window, package sited, solution folder open.</summary>
    public sealed class Host
    {
        private readonly Ide ide;
        private readonly Thread thread;

        private Host(Ide ide, Thread thread)
        {
            this.ide = ide;
            this.thread = thread;
        }

        /// <summary>
        /// Starts an STA UI thread running the main window's message loop, loads and sites the package,
        /// opens <paramref name="solutionFolder"/> as the solution and raises SolutionEvents.Opened; returns
        /// once all that is done.
        /// </summary>
        public static Host Start(string solutionFolder)
        {
            Host host = null;
            Exception error = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = null;
            thread = new Thread(() => Run(solutionFolder, ide => host = new Host(ide, thread), e => { error = e; ready.Set(); }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "Visual Studio UI";
            thread.Start();
            ready.WaitOne();
            if (error != null)
            {
                thread.Join();
                throw new InvalidOperationException("The host did not start: " + error.Message, error);
            }
            return host;
        }

        /// <summary>
        /// Builds the IDE on the calling thread and runs its message loop until the main window closes;
        /// <paramref name="started"/> gets null once the package is loaded and the solution open, or the error.
        /// </summary>
        internal static void Run(string solutionFolder, Action<Ide> created, Action<Exception> started)
        {
            Ide ide;
            try
            {
                ide = new Ide(solutionFolder);
            }
            catch (Exception e)
            {
                started(e);
                return;
            }
            created(ide);
            ide.Window.Shown += delegate
            {
                try
                {
                    ide.Load();
                    started(null);
                }
                catch (Exception e)
                {
                    started(e);
                    ide.Window.Close();
                }
            };
            Application.Run(ide.Window);
        }

        /// <summary>Runs <paramref name="a"/> on the UI thread and waits for it.</summary>
        public void Invoke(Action a)
        {
            this.Invoke<object>(() =>
            {
                a();
                return null;
            });
        }

        /// <summary>Runs <paramref name="f"/> on the UI thread and returns its result.</summary>
        public T Invoke<T>(Func<T> f)
        {
            try
            {
                return (T)this.ide.Window.Invoke(f);
            }
            catch (TargetInvocationException e)
            {
                // Mono wraps what the delegate threw; hand on the exception itself.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Everything written to the Output pane.</summary>
        public string OutputText
        {
            get { return this.ide.Window.OutputText; }
        }

        /// <summary>Selects <paramref name="path"/> (the solution folder, a project folder or an item) in Solution Explorer and raises the selection event.</summary>
        public void SelectInSolutionExplorer(string path)
        {
            this.Invoke(() => this.ide.Window.SelectInSolutionExplorer(path));
        }

        /// <summary>The main window.</summary>
        public Form MainWindow
        {
            get { return this.ide.Window; }
        }

        /// <summary>Asks the package whether it can close, closes it and the main window, and ends the UI thread.</summary>
        public void Close()
        {
            bool closed = this.Invoke(() =>
            {
                this.ide.Window.Close();
                return this.ide.Window.IsDisposed || !this.ide.Window.Visible;
            });
            if (!closed)
                throw new InvalidOperationException("The package refused to close.");
            this.thread.Join();
        }
    }

    /// <summary>The program: <c>VisualStudio.exe &lt;solution folder&gt;</c>.</summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VisualStudio.exe <solution folder>");
                return 2;
            }
            int result = 0;
            Host.Run(args[0], ide => { }, e =>
            {
                if (e != null)
                {
                    Console.Error.WriteLine(e);
                    result = 1;
                }
            });
            return result;
        }
    }
}
