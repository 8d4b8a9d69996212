/*
 * Runs as a hosted background service that talks to a modem over a serial port and logs network
 * state. The constructor opens the port and subscribes to its data event. ExecuteAsync then
 * repeats a cycle once a minute: it logs the output of ifconfig and ip route, then writes three AT
 * query commands. Modem replies arrive separately through DataReceived, which logs them line by
 * line. The stringBuilder field carries partial lines from one event call to the next, so a reply
 * split across reads is joined before it is logged.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CommLog
{
    public class ModemListener : BackgroundService
    {
        private readonly ILogger<ModemListener> _logger;
        /// <summary>
        /// Stays null if the constructor fails to create it, which is why the Print methods check
        /// for null before writing.
        /// </summary>
        private readonly SerialPort serialPort;
        /// <summary>
        /// Holds the characters received since the last newline and keeps them between DataReceived
        /// calls.
        /// </summary>
        StringBuilder stringBuilder = new StringBuilder();

        public ModemListener(ILogger<ModemListener> logger)
        {
            _logger = logger;
            // A failure to open the port is only logged, so the service still starts and keeps
            // logging interfaces and routes.
            try
            {
                serialPort = new SerialPort("/dev/ttyUSB0");
                serialPort.Open();
                // The handler is attached only after Open succeeds, so DataReceived never sees a
                // null port.
                serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
            }
            catch (Exception ex) { _logger.LogError("Exception: " + ex.Message); }
        }

        /// <summary>
        /// SerialPort raises this event on a secondary thread. For example, a read of "OK\r\nAT"
        /// logs "OK\r\n" and keeps "AT" buffered until a later newline.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (serialPort.BytesToRead > 0)
            {
                string incomingData = serialPort.ReadExisting();
                foreach (char ch in incomingData)
                {
                    // The newline is kept in the logged text, and a '\r' is treated as an ordinary
                    // character.
                    if (ch == '\n')
                    {
                        stringBuilder.Append(ch);
                        _logger.LogInformation("Received: " + stringBuilder.ToString());
                        stringBuilder.Clear();
                    }
                    else
                    {
                        stringBuilder.Append(ch);
                    }
                }
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Each of these two calls has its own catch, so a failing command is logged and
                // the cycle goes on.
                try { PrintIF(); } catch (Exception ex) { _logger.LogError("Exception: " + ex.Message); }
                try { PrintIPRoutes(); } catch (Exception ex) { _logger.LogError("Exception: " + ex.Message); }
                PrintDHCP();
                PrintSTATQRY();
                PrintSIM();
                // When the service stops, the delay ends early through the stopping token instead
                // of waiting the full minute.
                await Task.Delay(60000, stoppingToken);
            }
        }

        private void PrintDHCP()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                // This only sends the query, and the modem's answer is logged later by
                // DataReceived.
                serialPort.Write("AT^DHCP?\r\n");
            }
        }

        private void PrintSTATQRY()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Write("AT^NDISSTATQRY?\r\n");
            }
        }

        private void PrintSIM()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Write("AT^SIMSWITCH?\r\n");
            }
        }

        private void PrintIPRoutes()
        {
            Process proc = Utils.StartProcessWithOutput("ip", "route", false);
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full output pipe.
            string s = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            _logger.LogInformation("Routes:\n" + s);

        }

        private void PrintIF()
        {
            Process proc = Utils.StartProcessWithOutput("ifconfig", "", false);
            string s = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            _logger.LogInformation("Interfaces:\n" + s);
        }
    }
}
