/*
 * Checks that StartProcessWithOutput lets the caller read standard output while standard error
 * lines reach the console with an "Error: " prefix.
 */
using Xunit;

namespace CommLog.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CallerReadsOutputAndErrorsReachConsole()
        {
            var console = new StringWriter();
            var previous = Console.Out;
            // Console output is captured in a StringWriter and restored in finally, even if an
            // assertion fails.
            Console.SetOut(console);
            try
            {
                var proc = Utils.StartProcessWithOutput("sh", "-c \"echo out; echo err >&2\"", false);
                Assert.Equal("out\n", proc.StandardOutput.ReadToEnd());
                proc.WaitForExit();
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("Error: err\n", console.ToString());
        }
    }
}
