/*
 * Tests that ModemListener logs an error, interface listing and routes when no modem port exists,
 * survives missing network tools, and logs each modem reply when a stub modem runs. RunListener
 * starts one listener with a FakeLogger, polls the captured messages until a test-specific
 * predicate holds, then stops it. Output supplies the expected ifconfig and ip text. The tests
 * share the Port file and the PATH variable, which is why parallel test runs are disabled for the
 * assembly.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommLog.Tests
{
    public class ModemListenerTests
    {
        const string Port = "/dev/ttyUSB0";

        /// <summary>
        /// Polls at most 100 times at 100 ms, roughly 10 seconds. The predicate is first checked on
        /// an empty list. If time runs out, the last snapshot is returned anyway, so the caller's
        /// assertions report the failure.
        /// </summary>
        static async Task<List<string>> RunListener(Func<List<string>, bool> done)
        {
            var logger = new FakeLogger<ModemListener>();
            var listener = new ModemListener(logger);
            await listener.StartAsync(CancellationToken.None);
            var messages = new List<string>();
            for (int i = 0; i < 100 && !done(messages); i++)
            {
                await Task.Delay(100);
                messages = logger.Collector.GetSnapshot().Select(r => r.Message).ToList();
            }
            await listener.StopAsync(CancellationToken.None);
            return messages;
        }

        /// <summary>
        /// Starts the command and returns everything it writes to standard output as one string.
        /// </summary>
        static string Output(string command, string args)
        {
            using var proc = Process.Start(new ProcessStartInfo(command, args) { RedirectStandardOutput = true })!;
            return proc.StandardOutput.ReadToEnd();
        }

        [Fact]
        public async Task HostRunsModemListener()
        {
            using var host = Program.CreateHostBuilder(new string[0]).Build();
            await host.StartAsync();
            Assert.IsType<ModemListener>(Assert.Single(host.Services.GetServices<IHostedService>()));
            await host.StopAsync();
        }

        [Fact]
        public async Task WithoutModemLogsErrorAndNetwork()
        {
            // Removing the port file ensures the listener cannot open a modem and must take its
            // error path.
            File.Delete(Port);
            var messages = await RunListener(m => m.Any(s => s.StartsWith("Routes:")));

            Assert.StartsWith("Exception: ", messages[0]);
            // Only the first line of the current ifconfig output must match as a prefix, so the
            // rest of the listing need not be identical.
            Assert.StartsWith("Interfaces:\n" + Output("ifconfig", "").Split('\n')[0], messages[1]);
            Assert.Equal("Routes:\n" + Output("ip", "route"), messages[2]);
            Assert.DoesNotContain(messages, s => s.StartsWith("Received:"));
        }

        [Fact]
        public async Task WithoutNetworkToolsKeepsRunning()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // No tool can be resolved from this PATH. The test waits for the 'ip' exception, which
            // is expected after the 'ifconfig' one. The finally block restores PATH for later
            // tests.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                var messages = await RunListener(m => m.Any(s => s.Contains("'ip'")));
                Assert.Contains(messages, s => s.StartsWith("Exception: ") && s.Contains("'ifconfig'"));
                Assert.Contains(messages, s => s.StartsWith("Exception: ") && s.Contains("'ip'"));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public async Task SendsQueriesAndLogsEachLine()
        {
            using var modem = Process.Start(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/modem.sh"))!;
            try
            {
                // Waits up to 5 seconds, 50 times 100 ms, for the stub to create the port file.
                for (int i = 0; i < 50 && !File.Exists(Port); i++) await Task.Delay(100);
                var messages = await RunListener(m => m.Count(s => s.StartsWith("Received:")) >= 6);

                Assert.Equal(new[] { "AT^DHCP?\r\n", "OK\n", "AT^NDISSTATQRY?\r\n", "OK\n", "AT^SIMSWITCH?\r\n", "OK\n" }
                    .Select(s => "Received: " + s), messages.Where(s => s.StartsWith("Received:")));
            }
            finally
            {
                // Kill(true) ends the stub's whole process tree. The port file is deleted so later
                // tests see no modem.
                modem.Kill(true);
                File.Delete(Port);
            }
        }
    }
}
