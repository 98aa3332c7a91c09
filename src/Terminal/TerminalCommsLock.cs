using System;
using System.Threading;

namespace Renmeza.Torridon.Terminal
{
    /// <summary>
    /// Holds the lock of one link for the length of a using block
    /// </summary>
    internal class TerminalCommsLock : IDisposable
    {
        private readonly object mLock;

        public TerminalCommsLock(ITerminalComms Comms)
        {
            mLock = Comms.mLinkLock;
            Monitor.Enter(mLock);
        }

        public void Dispose()
        {
            Monitor.Exit(mLock);
        }
    }
}
