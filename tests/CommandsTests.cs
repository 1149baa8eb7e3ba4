using System;
using System.IO;
using Xunit;

namespace Talmedor.ShutdownAgent.Tests
{
    public class CommandsTests
    {
        static string Run(string line, out bool status)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                status = new Commands().PrepareCommand(line);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            bool status;
            string output = Run("HELP", out status);
            Assert.True(status);
            foreach (string command in new[] { "help", "start", "stop", "exit" })
            {
                Assert.Contains(Environment.NewLine + command + " ", output);
            }
        }

        [Fact]
        public void ExitIsACommand()
        {
            bool status;
            string output = Run("exit", out status);
            Assert.True(status);
            Assert.DoesNotContain("Unrecognized", output);
        }

        [Fact]
        public void UnknownWordIsNamedAndHelpFollows()
        {
            bool status;
            string output = Run("reboot now", out status);
            Assert.False(status);
            Assert.Contains("Unrecognized command: reboot" + Environment.NewLine, output);
            Assert.Contains("Use follwing commands:", output);
        }
    }
}
