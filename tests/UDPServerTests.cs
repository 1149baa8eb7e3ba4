/*
 * Starts a UDPServer on a free port for each test, sends it text through Host.Send, and checks
 * what follows: the event forwarded over a named pipe, or the log lines around a shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Talmedor.NamedPipes;
using Xunit;

namespace Talmedor.ShutdownAgent.Tests
{
    public class UDPServerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own log and port.
        /// </summary>
        string log = Host.NewLog();
        int port = Host.FreePort();
        UDPServer server;

        public UDPServerTests()
        {
            // A program for AC failure that writes to the log when it runs.
            string program = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sh");
            // The ordering test expects this script's line in the log ahead of ExitWindowsEx.
            File.WriteAllText(program, "#!/bin/sh\necho program ran >> \"$WIN32_LOG\"\n");
            // The script must be executable before the server can start it.
            Process.Start("chmod", "+x " + program).WaitForExit();
            // Settings live on Program, so they are replaced before each server is built.
            Program.Settings = new Settings { ExecuteOnACFail = program, ExecuteOnACFailBefore = 1 };
            server = new UDPServer(port);
        }

        public void Dispose()
        {
            server.Terminate();
        }

        [Fact]
        public async Task EventReachesTheSessionPipe()
        {
            // The pipe exists before the packet is sent, and the reading task then waits for a
            // connection.
            IntPtr pipe = NamedPipe.Create(Application.ProductName + "0");
            try
            {
                Assert.Equal("OK", Host.Send(port, "Battery test"));
                Task<string> message = Task.Run(() =>
                {
                    NamedPipe.Connect(pipe);
                    return string.Join("|", NamedPipe.Read(pipe), NamedPipe.Read(pipe), NamedPipe.Read(pipe), NamedPipe.Read(pipe));
                });
                // The 5000 ms delay wins if the reader stalls, so the test fails instead of
                // hanging.
                Assert.Same(message, await Task.WhenAny(message, Task.Delay(5000)));
                Assert.Equal("event|127.0.0.1|Battery test|end", await message);
            }
            finally
            {
                NamedPipe.Close(pipe);
            }
        }

        [Fact]
        public void PowerFailRunsTheProgramThenShutsDown()
        {
            Assert.Equal("OK", Host.Send(port, "1060002" + Program.SHUTDOWN_GUID));
            Assert.True(Host.WaitFor(() => Host.Read(log).Contains("ExitWindowsEx"), 10));
            string text = Host.Read(log);
            Assert.Contains("AC power fail.", text);
            // The failure message carries the whole log.
            Assert.True(text.IndexOf("program ran") >= 0 && text.IndexOf("program ran") < text.IndexOf("ExitWindowsEx"), text);
        }

        [Fact]
        public void RecoveryCancelsThePendingShutdown()
        {
            Assert.Equal("OK", Host.Send(port, "1060002" + Program.SHUTDOWN_GUID));
            Assert.Equal("OK", Host.Send(port, "006" + Program.SHUTDOWN_GUID));
            // WaitFor returning false means no shutdown call appeared once recovery arrived.
            Assert.False(Host.WaitFor(() => Host.Read(log).Contains("ExitWindowsEx"), 4));
            Assert.Contains("AC power has been back to normal.", Host.Read(log));
        }

        [Fact]
        public void DirectShutdownIsAtOnce()
        {
            Assert.Equal("OK", Host.Send(port, "UPS " + Program.DIRECT_SHUTDOWN_GUID));
            Assert.True(Host.WaitFor(() => Host.Read(log).Contains("ExitWindowsEx"), 2));
            Assert.Contains("Shutdown now.", Host.Read(log));
        }
    }
}
