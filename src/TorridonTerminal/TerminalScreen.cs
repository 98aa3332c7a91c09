/*
 * Shows a terminal window for one module, or for a demo module that answers locally. SendCommand
 * sends typed commands, and a 50 ms timer on the UI thread runs ReadReply, which moves the
 * reader's queued reply lines into the output box. mReader holds the one reply in flight and acts
 * as the busy flag, so further commands are ignored until ReadReply, or ConnectionLost, clears it.
 * When a reply shows the link is lost, ReadReply reports it to the controller. ConnectionLost and
 * Reconnected update the state and the title, and CloseDevice stops the timer before closing the
 * link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;

namespace Torridon_Terminal
{
    /// <summary>
    /// The terminal window on one opened module (or a demo module): a typed command is sent and
    /// its reply lines appear as they arrive. A lost link is reported to the controller.
    /// </summary>
    public class TerminalScreen : Form
    {
        private InternalController mController;
        private AttachedDevice mDevice;
        /// <summary>
        /// Non-null only for a demo module; then SendCommand answers from its RunCommand and
        /// ShowTitle uses its name instead of mDevice.
        /// </summary>
        private AttachedDemoDevice mDemoDevice;
        /// <summary>
        /// Passed to the demo module's RunCommand and shown in the demo title; the real-device path
        /// never reads it.
        /// </summary>
        private string mRevision;
        /// <summary>
        /// The reply currently arriving, or null when idle; while set, SendCommand ignores new
        /// commands.
        /// </summary>
        private AsyncResponseReader mReader;
        private bool mIsConnected;
        private TextBox mOutput;
        private TextBox mCommand;
        private Timer mReadTimer;

        public TerminalScreen(InternalController Controller, AttachedDevice Device, AttachedDemoDevice DemoDevice, string Revision)
        {
            mController = Controller;
            mDevice = Device;
            mDemoDevice = DemoDevice;
            mRevision = Revision;
            // Starts connected so the first ShowTitle and SendCommand treat the link as open.
            mIsConnected = true;

            this.ClientSize = new Size(640, 400);
            this.StartPosition = FormStartPosition.CenterScreen;
            mOutput = new TextBox()
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font(FontFamily.GenericMonospace, 10), BackColor = Color.White
            };
            mCommand = new TextBox() { Dock = DockStyle.Fill, Font = mOutput.Font };
            mCommand.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Keeps the Enter key from being processed further by the text box once it has
                    // triggered a send.
                    e.SuppressKeyPress = true;
                    SendCommand(mCommand.Text);
                }
            };
            Button Send = new Button() { Text = "Send", Dock = DockStyle.Right, Width = 80 };
            Send.Click += (s, e) => SendCommand(mCommand.Text);
            Button ChangeModule = new Button() { Text = "Change Module", Dock = DockStyle.Right, Width = 120 };
            ChangeModule.Click += (s, e) => mController.ChildFormChangeModule(this);
            Panel Bottom = new Panel() { Dock = DockStyle.Bottom, Height = 28 };
            Bottom.Controls.Add(mCommand);
            Bottom.Controls.Add(Send);
            Bottom.Controls.Add(ChangeModule);
            // Docking is applied to the most recently added control first, so Bottom takes the
            // bottom strip before mOutput fills the rest; in the panel, ChangeModule sits
            // rightmost, Send left of it, and mCommand fills what remains.
            this.Controls.Add(mOutput);
            this.Controls.Add(Bottom);
            this.ActiveControl = mCommand;

            // A WinForms timer ticks on the UI thread, so ReadReply can write to mOutput without
            // Invoke.
            mReadTimer = new Timer() { Interval = 50 };
            mReadTimer.Tick += (s, e) => ReadReply();
            mReadTimer.Start();
            // Needs mIsConnected and the device fields already set, since the title shows the link
            // state.
            ShowTitle();
        }

        internal AttachedDevice Device
        {
            get { return mDevice; }
        }

        internal bool IsConnected
        {
            get { return mIsConnected; }
        }

        internal string OutputText
        {
            get { return mOutput.Text; }
        }

        private void ShowTitle()
        {
            if (mDemoDevice != null)
            {
                this.Text = "Torridon Terminal - " + mDemoDevice.Name + " (demo, revision " + mRevision + ")";
            }
            else
            {
                string Serial = mDevice.IdentityInfo.PrimarySerialNumber;
                string Name = mController.GetDeviceName(Serial);
                // A name equal to the serial means the controller has no custom name, so the
                // module's own name is used; for example, serial 1234 mapped to 1234 shows
                // IdentityInfo.Name, while one mapped to "Rig A" shows "Rig A".
                this.Text = "Torridon Terminal - " + (Name == Serial ? mDevice.IdentityInfo.Name : Name) + " (" + Serial + ", "
                    + mDevice.DeviceTarget.DeviceComms.GetDescriptionFromEnum() + (mIsConnected ? ")" : ", disconnected)");
            }
        }

        private void AppendLine(string Line)
        {
            mOutput.AppendText(Line + Environment.NewLine);
        }

        /// <summary>
        /// Sends one command; its reply lines are shown by ReadReply as they arrive. A command
        /// typed while the last reply is still arriving is not sent.
        /// </summary>
        internal void SendCommand(string Command)
        {
            // Blank or whitespace-only commands, and commands typed while a reply is still
            // pending, are dropped without clearing the box, so the text stays for a later retry.
            if (Command.Trim().Length == 0 || mReader != null)
                return;
            mCommand.Clear();
            AppendLine("> " + Command);
            // The demo path answers at once and never sets mReader, so demo commands are never
            // blocked.
            if (mDemoDevice != null)
            {
                foreach (string Line in mDemoDevice.RunCommand(Command, mRevision))
                    AppendLine(Line);
                return;
            }
            // The command is echoed but not sent, so the output shows what was typed against a
            // lost link.
            if (!mIsConnected)
            {
                AppendLine("[not connected]");
                return;
            }
            try
            {
                // On an exception mReader stays null, so the next command can be sent after the
                // controller has handled the error.
                mReader = mDevice.BeginTerminalCommand(Command);
            }
            catch (Exception Ex)
            {
                mController.ExceptionThrown(this, Ex);
            }
        }

        private void ReadReply()
        {
            if (mReader == null)
                return;
            // A local copy, because mReader may be set to null further down while this reader is
            // still in use.
            AsyncResponseReader Reader = mReader;
            bool LinkLost = false;
            string Line;
            while (Reader.TerminalQueue.TryDequeue(out Line))
            {
                AppendLine(Line);
                // A disconnect line only sets a flag; draining continues so that every queued line
                // is still shown.
                if (ITerminalComms.IsArrayControllerDisconnect(Line))
                    LinkLost = true;
            }
            // An error ends the reply and counts as a lost link; a closed reader with no error is
            // a normal end. Either way, clearing mReader frees SendCommand.
            if (Reader.Error != null)
            {
                AppendLine("[" + Reader.Error + "]");
                LinkLost = true;
                mReader = null;
            }
            else if (Reader.GetAsyncReaderStatus() == ReaderStatus.Closed)
            {
                mReader = null;
            }
            // The mIsConnected guard stops a window already marked disconnected from reporting the
            // loss again.
            if (LinkLost && mIsConnected)
            {
                mController.InformWindowsOfLostConnections(mDevice, new List<EnumeratedDeviceTarget>() { mDevice.DeviceTarget });
            }
        }

        /// <summary>
        /// Dropping the pending reader stops ReadReply from polling it and keeps later commands
        /// from being blocked by it.
        /// </summary>
        internal void ConnectionLost()
        {
            mIsConnected = false;
            mReader = null;
            AppendLine("[connection lost]");
            ShowTitle();
        }

        internal void Reconnected(AttachedDevice Device)
        {
            // Takes the new device object; mReader was already cleared by ConnectionLost, so
            // commands can be sent at once.
            mDevice = Device;
            mIsConnected = true;
            AppendLine("[reconnected]");
            ShowTitle();
        }

        internal void CloseDevice()
        {
            // The timer stops first so ReadReply cannot poll a reader after its link is closed.
            mReadTimer.Stop();
            // mDevice is null for a demo module. mIsConnected is set false before closing, so a
            // failed close is swallowed once and not retried.
            if (mDevice != null && mIsConnected)
            {
                mIsConnected = false;
                try
                {
                    mDevice.CloseConnection();
                }
                catch (Exception) { }
            }
        }
    }
}
