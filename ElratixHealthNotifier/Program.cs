/*
 * Entry point handing one HealthAlarmService to the service control manager.
 */
using System.ServiceProcess;

namespace Elratix.Diagnostics {
    static class Program {
        static void Main() {
            var ServicesToRun = new ServiceBase[] { new HealthAlarmService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
