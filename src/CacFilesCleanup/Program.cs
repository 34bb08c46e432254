/*
 * Starts the process either as a Windows service or as a console web host. With a debugger
 * attached or --console given, only the web host runs and no cleanup timer is started. Otherwise
 * the content root becomes the executable's folder, so configuration beside it is found whatever
 * the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace CacFilesCleanup
{
    public static class Program
    {
        /// <summary>
        /// Entry point into service
        /// </summary>
        /// <param name="args">Passing arguments</param>
        public static void Main(string[] args)
        {
            var isService = true;
            if (Debugger.IsAttached || args.Contains("--console"))
            {
                isService = false;
            }

            var pathToContentRoot = Directory.GetCurrentDirectory();
            if (isService)
            {
                var pathToExe = Process.GetCurrentProcess().MainModule.FileName;
                pathToContentRoot = Path.GetDirectoryName(pathToExe);
            }

            // Build runs Startup.ConfigureServices, which binds CustomConfig before the
            // CleanupService constructor reads it.
            var host = WebHost.CreateDefaultBuilder(args)
            .UseContentRoot(pathToContentRoot)
            .UseStartup<Startup>()
            .UseApplicationInsights()
            .Build();

            if (isService)
            {
                host.RunAsFilesCleanupService();
            }
            else
            {
                host.Run();
            }
        }
    }
}
