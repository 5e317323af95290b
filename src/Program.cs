/*
 * Hands one Service1 instance to ServiceBase.Run, which runs it under the Windows service control
 * manager.
 */
using System.ServiceProcess;
namespace ShareMessageService
{
    static class Program
    {

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
