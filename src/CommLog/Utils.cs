/*
 * Starts an external command with standard output and standard error redirected, then returns the
 * running process. The caller reads standard output, while standard error is read in the
 * background and echoed to the console.
 */
using System.Diagnostics;

namespace CommLog
{
    public static class Utils
    {
        public static Process StartProcessWithOutput(string command, string args, bool showWindow)
        {
            Process proc = new Process()
            {
                StartInfo = new ProcessStartInfo(command, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute=false,
                    CreateNoWindow = !showWindow
                }
            };
            proc.ErrorDataReceived += (s, a) => System.Console.WriteLine("Error: "+a.Data);
            proc.Start();
            // This must come after Start, because without it ErrorDataReceived never fires.
            proc.BeginErrorReadLine();
            return proc;
        }
    }
}
