using System.Collections.Generic;
using System.Windows.Forms;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Shows the "module disconnected" message, at most one at a time for each module: a second
    /// loss reported while that module's message is still open is not shown again.
    /// </summary>
    public class ModuleDiconnectedMessageBoxHandler
    {
        private List<string> mModulesShowingMessage;

        public ModuleDiconnectedMessageBoxHandler()
        {
            mModulesShowingMessage = new List<string>();
        }

        /// <summary>
        /// Blocks until the user closes the message.
        /// </summary>
        public void ShowDisconnectedMessage(IWin32Window Owner, string SerialNumber, string Message)
        {
            lock (mModulesShowingMessage)
            {
                if (mModulesShowingMessage.Contains(SerialNumber))
                    return;
                mModulesShowingMessage.Add(SerialNumber);
            }
            try
            {
                MessageBox.Show(Owner, Message, "Module Disconnected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lock (mModulesShowingMessage)
                {
                    mModulesShowingMessage.Remove(SerialNumber);
                }
            }
        }
    }
}
