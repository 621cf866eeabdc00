using System;
using System.Windows.Forms;
using System.ServiceProcess;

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
                // Startup errors are shown in a message box, which is only seen when run
                // interactively.
                MessageBox.Show(e.Message, "SeldeRio.Run");
            }
        }
    }
}
