// Stand-in for the commercial Xceed FTP component (Xceed FTP for .NET): the FTP client, handing the
// work on to FluentFTP's synchronous client and turning its errors into the component's exceptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Exceptions;

namespace Xceed.Ftp
{
    /// <summary>
    ///     An FTP client: connect, log in, then work in the server's current folder.
    ///     Connect only checks that the server answers (its greeting is the first reply); Login then
    ///     opens FluentFTP's session and authenticates on it.
    /// </summary>
    public class FtpClient
    {
        #region fields

        private static readonly Regex ResponseLine = new Regex(@"^Response:\s+(\d{3})\s?(.*)$", RegexOptions.Singleline);

        private readonly Session session = new Session();
        private FtpClientState state = FtpClientState.Disconnected;

        #endregion

        #region construction

        /// <summary>Creates a client (passive transfers, 60 second timeout).</summary>
        public FtpClient()
        {
            this.session.Config.LogDurations = false;
            this.session.Config.LogHost = true;
            this.session.Config.LogUserName = true;
            this.session.Config.TimeConversion = FtpDate.LocalTime;
            this.session.LegacyLogger = this.OnLog;
            this.PassiveTransfer = true;
            this.Timeout = 60;
        }

        #endregion

        #region settings and state

        /// <summary>Raised for every reply of the server, the greeting first.</summary>
        public event ReplyReceivedEventHandler ReplyReceived;

        /// <summary>Seconds between NOOP commands that keep the control connection alive during transfers.</summary>
        public int KeepAliveInterval
        {
            set { this.session.Config.NoopInterval = value * 1000; }
        }

        /// <summary>Seconds to wait for the server (connecting, replies and data).</summary>
        public int Timeout
        {
            set
            {
                FtpConfig config = this.session.Config;
                config.ConnectTimeout = config.ReadTimeout = config.WriteTimeout = value * 1000;
                config.DataConnectionConnectTimeout = config.DataConnectionReadTimeout = config.DataConnectionWriteTimeout = value * 1000;
            }
        }

        /// <summary>Passive data connections when true, active ones otherwise.</summary>
        public bool PassiveTransfer
        {
            set { this.session.Config.DataConnectionType = value ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive; }
        }

        /// <summary>The connection state; Disconnected too when the connection was lost.</summary>
        public FtpClientState State
        {
            get { return this.state == FtpClientState.Connected && !this.session.IsConnected ? FtpClientState.Disconnected : this.state; }
        }

        #endregion

        #region connection

        /// <summary>Connects to the server at the given address and port.</summary>
        public void Connect(IPEndPoint endPoint)
        {
            this.Connect(endPoint.Address.ToString(), endPoint.Port);
        }

        /// <summary>Connects to the named server and reads its greeting.</summary>
        public void Connect(string hostName, int port)
        {
            if (this.State != FtpClientState.Disconnected)
                throw new FtpInvalidStateException("The client is already connected.");
            this.state = FtpClientState.Connecting;
            this.session.Host = hostName;
            this.session.Port = port;
            this.session.Credentials = new NetworkCredential();
            this.session.Probing = true;
            try
            {
                this.session.Connect();
            }
            catch (ProbeDone)
            {
                this.state = FtpClientState.Connected;
            }
            catch (Exception e)
            {
                this.state = FtpClientState.Disconnected;
                throw e is TimeoutException || e.GetType() == typeof(IOException) ? this.ConnectError(hostName, port) : this.Translate(e);
            }
            finally
            {
                this.session.Probing = false;
            }
        }

        /// <summary>
        ///     Logs in. A refused login throws an <see cref="FtpReplyException"/> (reply code 530) and
        ///     may be tried again on the same client.
        /// </summary>
        public void Login(string userName, string password)
        {
            this.session.Credentials = new NetworkCredential(userName, password);
            this.session.Quiet = true; // the session's own greeting repeats the one already reported
            this.Run(delegate { this.session.Connect(); });
        }

        /// <summary>Closes the connection.</summary>
        public void Disconnect()
        {
            this.state = FtpClientState.Disconnecting;
            try
            {
                this.session.Disconnect();
            }
            catch (Exception e)
            {
                throw this.Translate(e);
            }
            finally
            {
                this.state = FtpClientState.Disconnected;
            }
        }

        #endregion

        #region commands

        /// <summary>The server's current folder.</summary>
        public string GetCurrentFolder()
        {
            string folder = null;
            this.Run(delegate { folder = this.session.GetWorkingDirectory(); });
            return folder;
        }

        /// <summary>Changes the current folder (absolute, or relative to the current one).</summary>
        public void ChangeCurrentFolder(string folderName)
        {
            this.Run(delegate { this.session.SetWorkingDirectory(folderName); });
        }

        /// <summary>Sends a command and returns the text of the server's reply.</summary>
        public string SendCustomCommand(string command)
        {
            return this.Command(command).Message;
        }

        /// <summary>Lists the current folder.</summary>
        public FtpItemInfoList GetFolderContents()
        {
            return this.GetFolderContents(null);
        }

        /// <summary>Lists the given folder (the current one when null).</summary>
        public FtpItemInfoList GetFolderContents(string folderName)
        {
            FtpListItem[] listing = null;
            this.Run(delegate { listing = folderName == null ? this.session.GetListing() : this.session.GetListing(folderName); });
            List<FtpItemInfo> items = new List<FtpItemInfo>();
            foreach (FtpListItem item in listing)
                items.Add(new FtpItemInfo(item.Name, item.Modified, Math.Max(item.Size, 0), item.Type == FtpObjectType.Directory ? FtpItemType.Directory : FtpItemType.File));
            return new FtpItemInfoList(items);
        }

        /// <summary>Creates a folder.</summary>
        public void CreateFolder(string folderName)
        {
            this.Command("MKD " + folderName);
        }

        /// <summary>Sends a local file to the server under the given name.</summary>
        public void SendFile(string localFileName, string remoteFileName)
        {
            this.Run(delegate { this.session.UploadFile(localFileName, remoteFileName, FtpRemoteExists.NoCheck); });
        }

        /// <summary>Receives a remote file into a local file, replacing it.</summary>
        public void ReceiveFile(string remoteFileName, string localFileName)
        {
            this.Run(delegate { this.session.DownloadFile(localFileName, remoteFileName, FtpLocalExists.Overwrite); });
        }

        /// <summary>Deletes a file.</summary>
        public void DeleteFile(string fileName)
        {
            this.Run(delegate { this.session.DeleteFile(fileName); });
        }

        /// <summary>Deletes a folder; with recursive, its contents first.</summary>
        public void DeleteFolder(string folderName, bool recursive)
        {
            // A missing folder gets the server's own RMD refusal, not the listing's.
            bool exists = false;
            if (recursive)
                this.Run(delegate { exists = this.session.DirectoryExists(folderName); });
            if (exists)
                this.Run(delegate { this.session.DeleteDirectory(folderName); });
            else
                this.Command("RMD " + folderName);
        }

        /// <summary>Renames a file or folder.</summary>
        public void RenameFile(string oldName, string newName)
        {
            this.Run(delegate { this.session.Rename(oldName, newName); });
        }

        #endregion

        #region helpers

        /// <summary>Throws unless connected.</summary>
        private void Ready()
        {
            if (this.State != FtpClientState.Connected)
                throw new FtpInvalidStateException("The client is not connected.");
        }

        /// <summary>Runs FluentFTP work on the connected session, translating its errors.</summary>
        private void Run(Action work)
        {
            this.Ready();
            try
            {
                work();
            }
            catch (Exception e)
            {
                throw this.Translate(e);
            }
        }

        /// <summary>Sends a raw command; a refusing reply throws.</summary>
        private FluentFTP.FtpReply Command(string command)
        {
            FluentFTP.FtpReply reply = default(FluentFTP.FtpReply);
            this.Run(delegate { reply = this.session.Execute(command); });
            if (!reply.Success)
                throw new FtpReplyException(int.Parse(reply.Code), reply.Message);
            return reply;
        }

        /// <summary>Turns a FluentFTP, socket or I/O error into the component's exception.</summary>
        private Exception Translate(Exception e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                FtpCommandException command = inner as FtpCommandException;
                if (command != null)
                {
                    FluentFTP.FtpReply last = this.session.LastReply;
                    return new FtpReplyException(int.Parse(command.CompletionCode), last.Code == command.CompletionCode ? last.Message : command.Message);
                }
                SocketException socket = inner as SocketException;
                if (inner is TimeoutException || (socket != null && socket.SocketErrorCode == SocketError.TimedOut))
                    return new FtpTimeoutException("The FTP server did not answer in time.");
                if (socket != null || inner.GetType() == typeof(IOException) || inner is FtpMissingSocketException || inner is ObjectDisposedException)
                    return new FtpIOException("The connection to the FTP server failed.", e);
            }
            return e is FluentFTP.Exceptions.FtpException ? new FtpException(e.Message, e) : e;
        }

        /// <summary>
        ///     FluentFTP reports a refused or unresolved connect as a timeout or a bare I/O error; a
        ///     plain socket connect finds the socket error behind it.
        /// </summary>
        private Exception ConnectError(string hostName, int port)
        {
            using (TcpClient socket = new TcpClient())
            {
                try
                {
                    IAsyncResult result = socket.BeginConnect(hostName, port, null, null);
                    if (result.AsyncWaitHandle.WaitOne(this.session.Config.ConnectTimeout))
                        socket.EndConnect(result);
                }
                catch (SocketException e)
                {
                    return new FtpIOException("Unable to connect to the FTP server: " + e.Message, e);
                }
            }
            return new FtpTimeoutException("The FTP server did not answer in time.");
        }

        /// <summary>Raises ReplyReceived for each reply FluentFTP logs ("Response: 220 text").</summary>
        private void OnLog(FtpTraceLevel level, string message)
        {
            Match match = ResponseLine.Match(message);
            if (level != FtpTraceLevel.Info || !match.Success || this.session.Quiet || this.ReplyReceived == null)
                return;
            this.ReplyReceived(this, new ReplyReceivedEventArgs(new FtpReply(match.Groups[2].Value)));
        }

        #endregion

        #region session

        /// <summary>Signals that a probing connect has read the greeting.</summary>
        private sealed class ProbeDone : Exception
        {
        }

        /// <summary>FluentFTP's client, able to stop a connect before it authenticates.</summary>
        private sealed class Session : FluentFTP.FtpClient
        {
            /// <summary>True while Connect only reads the greeting.</summary>
            internal bool Probing;

            /// <summary>True while Login reconnects, until the session authenticates: its greeting is not reported again.</summary>
            internal bool Quiet;

            protected override void Authenticate()
            {
                if (this.Probing)
                    throw new ProbeDone();
                this.Quiet = false;
                base.Authenticate();
            }
        }

        #endregion
    }
}
