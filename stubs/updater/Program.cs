// Stand-in for the separate "Torridon Updater" program (not part of this repository). Torridon
// Terminal's "Torridon Updater" button starts "Torridon Updater.exe" from its own folder; this
// stand-in only shows a window saying it was started, with the arguments it was given.
using System;
using System.Windows.Forms;

namespace TorridonUpdaterStandIn
{
    static class Program
    {
        [STAThread]
        static void Main(string[] Args)
        {
            Form Window = new Form() { Text = "Torridon Updater (stand-in)", Width = 360, Height = 140 };
            Window.Controls.Add(new Label()
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "Torridon Updater stand-in started.\nArguments: " + string.Join(" ", Args)
            });
            Application.Run(Window);
        }
    }
}
