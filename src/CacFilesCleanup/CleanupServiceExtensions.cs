/*
 * Runs a new CleanupService under the service control manager; ServiceBase.Run blocks until the
 * service stops.
 */
using Microsoft.AspNetCore.Hosting;
using System.ServiceProcess;

namespace CacFilesCleanup
{
    public static class CleanupServiceExtensions
    {
        public static void RunAsFilesCleanupService(this IWebHost host)
        {
            var service = new CleanupService();
            CleanupService.Run(service);
        }
    }
}
