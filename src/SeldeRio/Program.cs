using System;
using System.Windows.Forms;
using System.ServiceProcess;
using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    /// <summary>
    /// Entry point for the Windows service host.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new EgaisService() };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception e)
            {
                // Startup errors are logged, and shown in a message box only when run
                // interactively, where one can be seen.
                Log.Line(1, "!!! Main Exception:\r\n{0}", e);
                Log.Close();
                if (Environment.UserInteractive)
                    MessageBox.Show(e.Message, "SeldeRio.Run");
            }
        }
    }
}
