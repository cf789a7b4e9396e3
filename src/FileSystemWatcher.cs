using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// A file system watcher that reports a changed path once, after it has stopped changing:
    /// ReallyChanged is raised when CallbackThreshold ms pass without a further change to that path,
    /// on a timer thread, with the arguments of a Changed event of that path.
    /// </summary>
    internal class FileSystemWatcher : System.IO.FileSystemWatcher
    {
        private readonly Dictionary<string, Timer> timers = new Dictionary<string, Timer>();
        private int callbackThreshold = 500;

        /// <summary>
        /// Raised once per path when CallbackThreshold ms passed since its last change.
        /// </summary>
        public event FileSystemEventHandler ReallyChanged;

        public FileSystemWatcher()
        {
            this.Changed += this.OnChanged;
        }

        /// <summary>
        /// Quiet time in ms that ends a run of changes to one path.
        /// </summary>
        public int CallbackThreshold
        {
            get { return this.callbackThreshold; }
            set { this.callbackThreshold = value; }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            lock (this.timers)
            {
                Timer timer;
                if (this.timers.TryGetValue(e.FullPath, out timer))
                {
                    timer.Change(this.callbackThreshold, Timeout.Infinite);
                }
                else
                {
                    this.timers[e.FullPath] = new Timer(this.OnQuiet, e, this.callbackThreshold, Timeout.Infinite);
                }
            }
        }

        private void OnQuiet(object state)
        {
            FileSystemEventArgs e = (FileSystemEventArgs)state;
            lock (this.timers)
            {
                Timer timer;
                if (!this.timers.TryGetValue(e.FullPath, out timer))
                    return;
                this.timers.Remove(e.FullPath);
                timer.Dispose();
            }

            FileSystemEventHandler handler = this.ReallyChanged;
            if (handler != null)
                handler(this, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (this.timers)
                {
                    foreach (Timer timer in this.timers.Values)
                        timer.Dispose();
                    this.timers.Clear();
                }
            }
            base.Dispose(disposing);
        }
    }
}
