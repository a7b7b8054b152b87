using System.ServiceProcess;
using System.Windows.Forms;

namespace DongBoDuLieu
{
    static class Program
    {
        /// <summary>
        /// The service, with its tray icon and menu, is created on a thread that then runs a
        /// message loop, where Mono paints the icon and opens the menu; ServiceBase.Run keeps the
        /// main thread until the service stops.
        /// </summary>
        static void Main()
        {
            DongBoDuLieu service = null;
            System.Threading.ManualResetEvent created = new System.Threading.ManualResetEvent(false);
            System.Threading.Thread trayThread = new System.Threading.Thread(delegate()
            {
                service = new DongBoDuLieu();
                created.Set();
                Application.Run();
            });
            trayThread.IsBackground = true;
            trayThread.Start();
            created.WaitOne();
            ServiceBase[] ServicesToRun = new ServiceBase[]{service};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
