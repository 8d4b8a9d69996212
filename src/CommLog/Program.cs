/*
 * Loads NLog settings from NLog.config, then builds and runs a generic host whose hosted service
 * is ModemListener. The host can run under systemd or as a Windows service, and its logging is
 * sent through NLog.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;
using System;

namespace CommLog
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var logger = NLogBuilder.ConfigureNLog("NLog.config").GetCurrentClassLogger();
            try
            {
                logger.Info("Starting up the service");
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception exception)
            {
                // A failure while building or running the host is logged as fatal rather than
                // rethrown.
                logger.Fatal(exception, "There was a problem starting the service");
            }
            finally
            {
                // Flushes and closes the NLog targets before the process exits.
                NLog.LogManager.Shutdown();
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
                Host.CreateDefaultBuilder(args)
                    .ConfigureServices((hostContext, services) =>
                    {
                        services.AddHostedService<ModemListener>();
                    })
                    .ConfigureLogging(logging =>
                    {
                        // Removing the default providers means logs go only through NLog, and the
                        // Trace minimum passes every level on to NLog.
                        logging.ClearProviders();
                        logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                    })
                    .UseSystemd()
                    .UseWindowsService()
                    .UseNLog();
    }
}
