using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Renmeza.Torridon.Terminal
{
    public enum ReaderType
    {
        TerminalAscii
    }

    public enum ReaderParseMode
    {
        Default,
        StripTerminalAddress
    }

    public enum ReaderStatus
    {
        Waiting,
        Complete,
        Closed
    }

    /// <summary>
    /// One command and its whole reply, read in one blocking call
    /// </summary>
    public class SynchronousResponseReader
    {
        public SynchronousResponseReader(string Command, ReaderType ReadType, ReaderParseMode ParseMode)
        {
        }

        public bool CommandSent { get; set; }

        public bool ResponseRecieved { get; set; }

        public string Error { get; set; }

        public List<string> TerminalResponse { get; set; }

        public ReaderStatus Status
        {
            get { return ResponseRecieved || Error != null ? ReaderStatus.Complete : ReaderStatus.Waiting; }
        }

        /// <summary>
        /// The command was sent and answered, with no error
        /// </summary>
        public bool Success
        {
            get { return CommandSent && ResponseRecieved && Error == null; }
        }
    }

    /// <summary>
    /// One command whose reply lines are queued by the transport's reader thread as they arrive
    /// </summary>
    public class AsyncResponseReader
    {
        public AsyncResponseReader(string Command, ReaderType ReadType, ReaderParseMode ParseMode)
        {
            this.Command = Command;
            this.ParseMode = ParseMode;
            TerminalQueue = new ConcurrentQueue<string>();
        }

        public string Command { get; private set; }

        public ReaderParseMode ParseMode { get; private set; }

        public volatile bool CommandSent;

        public volatile bool ResponseStarted;

        public volatile bool ResponseComplete;

        public volatile string Error;

        public ConcurrentQueue<string> TerminalQueue { get; private set; }

        /// <summary>
        /// Complete once the transport has finished, Closed once the caller has also taken every
        /// queued line
        /// </summary>
        public ReaderStatus GetAsyncReaderStatus()
        {
            if (!ResponseComplete)
            {
                return ReaderStatus.Waiting;
            }

            return TerminalQueue.IsEmpty ? ReaderStatus.Closed : ReaderStatus.Complete;
        }
    }
}
