// Stand-in for the commercial Xceed FTP component (Xceed FTP for .NET): the licenser, enums, listing
// items, reply event and exception types the package uses. The client itself is in FtpClient.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xceed.Ftp
{
    #region licence

    /// <summary>
    ///     The component's licence entry point. This replacement needs no licence: a key given to it
    ///     is neither kept nor checked.
    /// </summary>
    public static class Licenser
    {
        /// <summary>Takes the component licence key and discards it.</summary>
        public static string LicenseKey
        {
            set { }
        }
    }

    #endregion

    #region enums

    /// <summary>The connection state of an <see cref="FtpClient"/>.</summary>
    public enum FtpClientState
    {
        /// <summary>Not connected to a server.</summary>
        Disconnected,
        /// <summary>Connecting to a server.</summary>
        Connecting,
        /// <summary>Connected to a server.</summary>
        Connected,
        /// <summary>Closing the connection.</summary>
        Disconnecting
    }

    /// <summary>The kind of a remote folder entry.</summary>
    public enum FtpItemType
    {
        /// <summary>A file (links count as files).</summary>
        File,
        /// <summary>A folder.</summary>
        Directory
    }

    #endregion

    #region listing

    /// <summary>One entry of a remote folder listing.</summary>
    public class FtpItemInfo
    {
        internal FtpItemInfo(string name, DateTime dateTime, long size, FtpItemType type)
        {
            this.Name = name;
            this.DateTime = dateTime;
            this.Size = size;
            this.Type = type;
        }

        /// <summary>The entry's name, without its folder.</summary>
        public string Name { get; }

        /// <summary>The last modification time, in local time.</summary>
        public DateTime DateTime { get; }

        /// <summary>The size in bytes (0 when the server gives none).</summary>
        public long Size { get; }

        /// <summary>Whether the entry is a file or a folder.</summary>
        public FtpItemType Type { get; }
    }

    /// <summary>The entries of a remote folder, without "." and "..".</summary>
    public class FtpItemInfoList : ReadOnlyCollection<FtpItemInfo>
    {
        internal FtpItemInfoList(IList<FtpItemInfo> items) : base(items)
        {
        }
    }

    #endregion

    #region replies

    /// <summary>A reply of the FTP server.</summary>
    public class FtpReply
    {
        internal FtpReply(string message)
        {
            this.Message = message;
        }

        /// <summary>The reply text, without its code.</summary>
        public string Message { get; }
    }

    /// <summary>Data of the <see cref="FtpClient.ReplyReceived"/> event.</summary>
    public class ReplyReceivedEventArgs : EventArgs
    {
        internal ReplyReceivedEventArgs(FtpReply reply)
        {
            this.Reply = reply;
        }

        /// <summary>The reply that came in.</summary>
        public FtpReply Reply { get; }
    }

    /// <summary>Handles <see cref="FtpClient.ReplyReceived"/>.</summary>
    public delegate void ReplyReceivedEventHandler(object sender, ReplyReceivedEventArgs e);

    #endregion

    #region exceptions

    /// <summary>Base of every error of the FTP component.</summary>
    public class FtpException : Exception
    {
        /// <summary>Creates the exception with a message.</summary>
        public FtpException(string message) : base(message)
        {
        }

        /// <summary>Creates the exception with a message and the error behind it.</summary>
        public FtpException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    ///     The server refused a command. The message holds the server's reply and ends in
    ///     "(reply code NNN)".
    /// </summary>
    public class FtpReplyException : FtpException
    {
        /// <summary>Creates the exception for a refusing reply.</summary>
        public FtpReplyException(int code, string serverText)
            : base(string.Format("{0} {1} (reply code {0})", code, serverText))
        {
        }
    }

    /// <summary>The connection could not be made or broke; the socket error is the inner exception.</summary>
    public class FtpIOException : FtpException
    {
        /// <summary>Creates the exception with a message and the error behind it.</summary>
        public FtpIOException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The server did not answer in time.</summary>
    public class FtpTimeoutException : FtpException
    {
        /// <summary>Creates the exception with a message.</summary>
        public FtpTimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>The client is not in a state that allows the call (for example not connected).</summary>
    public class FtpInvalidStateException : FtpException
    {
        /// <summary>Creates the exception with a message.</summary>
        public FtpInvalidStateException(string message) : base(message)
        {
        }
    }

    /// <summary>An operation was aborted.</summary>
    public class FtpAbortException : FtpException
    {
        /// <summary>Creates the exception with a message.</summary>
        public FtpAbortException(string message) : base(message)
        {
        }
    }

    #endregion
}
