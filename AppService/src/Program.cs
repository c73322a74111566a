/*
 * Hands one AppService instance to the service controller, which runs it as a Windows service.
 */
using System.ServiceProcess;

namespace AppService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AppService()
            };
            // Blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
