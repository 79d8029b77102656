/*
 * Hosts ScannerManagementService as a Windows service.
 */
using System.ServiceProcess;

namespace ScannerManagementService
{
    static class Program
    {
        static void Main()
        {
            // Run blocks until the service stops.
            ServiceBase.Run(new ScannerManagementService());
        }
    }
}
