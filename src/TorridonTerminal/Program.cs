using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Renmeza.Torridon.Tests")]

namespace Torridon_Terminal
{
    static class Program
    {
        /// <summary>
        /// Starts the controller with the command line ("-a address -p port" or a torridon:// URL
        /// opens that controller port's module straight away) and runs until it stops. The
        /// controller form itself stays hidden.
        /// </summary>
        [STAThread]
        static void Main(string[] Args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InternalController Controller = new InternalController(Args);
            Controller.Begin();
            if (!Controller.exitRequested)
                Application.Run();
        }
    }
}
