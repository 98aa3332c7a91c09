using System.Collections.Generic;

namespace Renmeza.Torridon.Terminal
{
    /// <summary>
    /// Base of the terminal transports (serial and Telnet): the state they share and the link
    /// members every transport provides.
    /// </summary>
    public abstract class ITerminalComms
    {
        protected uint mTimeout;
        protected List<string> mLastErrors;
        protected bool mSupportsStream;
        protected AsyncResponseReader mAsyncReader;
        protected SynchronousResponseReader mSyncReader;

        internal readonly object mLinkLock = new object();

        public abstract bool OpenPort();

        public abstract void Close();

        public abstract bool CheckComms();

        public abstract SynchronousResponseReader RunCommand(string Command);

        public abstract AsyncResponseReader BeginTerminalCommand(string Command, ReaderType ReadType, ReaderParseMode ParseMode);

        public abstract bool SetToBootloaderMode();

        public abstract bool IsPortOpen { get; }

        public abstract uint Timeout { get; set; }

        /// <summary>
        /// The errors of the last operation on the link
        /// </summary>
        public List<string> LastErrors
        {
            get { return mLastErrors; }
        }

        /// <summary>
        /// True for the notice an array controller sends when a port session ends,
        /// "&lt;port&gt;.&lt;slot&gt; DISCONNECTED"
        /// </summary>
        public static bool IsArrayControllerDisconnect(string Line)
        {
            string[] Parts = (Line ?? "").Trim().Split(' ');

            return Parts.Length == 2 && Parts[1] == "DISCONNECTED" && IsPortAddress(Parts[0]);
        }

        /// <summary>
        /// Removes the leading "&lt;port&gt;.&lt;slot&gt; " of a line from an array controller port
        /// </summary>
        public static string StripPortAddress(string Line)
        {
            string Trimmed = (Line ?? "").Trim();
            int Space = Trimmed.IndexOf(' ');

            if (Space > 0 && IsPortAddress(Trimmed.Substring(0, Space)))
            {
                return Trimmed.Substring(Space + 1).Trim();
            }

            return Trimmed;
        }

        private static bool IsPortAddress(string Text)
        {
            string[] Parts = Text.Split('.');
            int Number;

            return Parts.Length == 2 && int.TryParse(Parts[0], out Number) && int.TryParse(Parts[1], out Number);
        }
    }
}
