using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Talmedor.ShutdownAgent.Tests
{
    /// <summary>
    /// The service as the Service Control Manager stand-in runs it, the commands that the tray
    /// program sends to it, and the tray program while it runs.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        string log = Host.NewLog();
        string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ShutdownAgent.config");
        byte[] savedSettings;
        int port = Host.FreePort();
        Process serviceControlManager;

        public ServiceTests()
        {
            if (File.Exists(settingsFile)) savedSettings = File.ReadAllBytes(settingsFile);
            new Settings { Port = port }.Save();
            string folder = Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location);
            serviceControlManager = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(folder, "ServiceControlManager.exe"), Path.Combine(folder, "ShutdownAgent.exe")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
            });
            Assert.True(Host.WaitFor(() => Host.Send(port, "started?") == "OK", 20));
        }

        public void Dispose()
        {
            // The console's stop, which only says so when a test has stopped the service already.
            new Commands().PrepareCommand("stop");
            serviceControlManager.Kill();
            serviceControlManager.WaitForExit();
            if (savedSettings != null) File.WriteAllBytes(settingsFile, savedSettings);
            else File.Delete(settingsFile);
        }

        [Fact]
        public void ReloadOptionsMovesTheUDPServer()
        {
            int newPort = Host.FreePort();
            new Settings { Port = newPort }.Save();

            new ServiceController(Program.ServiceName).ExecuteCommand((int)ShutdownAgentService.ServiceCommands.ReloadOptions);

            Assert.Equal("OK", Host.Send(newPort, "moved?"));
            Assert.Null(Host.Send(port, "still here?"));
        }

        [Fact]
        public void CancelShutdownPendingStopsTheCountdown()
        {
            Assert.Equal("OK", Host.Send(port, "1060005" + Program.SHUTDOWN_GUID));
            // The answer comes before the datagram is handled; the notice comes after the countdown starts.
            Assert.True(Host.WaitFor(() => Host.Read(log).Contains("AC power fail."), 4));

            new ServiceController(Program.ServiceName).ExecuteCommand((int)ShutdownAgentService.ServiceCommands.CancelShutdownPending);

            Assert.False(Host.WaitFor(() => Host.Read(log).Contains("ExitWindowsEx"), 7));
        }

        /// <summary>
        /// The tray program as started with the argument GUI. It is started while the service
        /// runs, because under Mono a balloon shown from two threads at once can hang both, as the
        /// "Service stoped" one would with the event's; the test waits for it to end, so that its
        /// tray icon is gone before the process ends.
        /// </summary>
        [Fact]
        public void TrayProgramShowsEventsUntilTheServiceStops()
        {
            Thread gui = new Thread(GUI.Start) { IsBackground = true };
            gui.Start();
            Assert.True(Host.WaitFor(() => GUI.MessagesForm != null, 5));

            string pipeName = Application.ProductName + Process.GetCurrentProcess().SessionId;
            // A message that its handler fails on must not keep the next one out.
            Assert.True(NamedPipeServer.Send(pipeName, "On battery", null));
            Assert.True(NamedPipeServer.Send(pipeName, "event", new[] { "127.0.0.1", "Battery test" }));

            Assert.True(Host.WaitFor(() => GUI.ToolStripItemMessages.Enabled, 5));
            Assert.Contains("from 127.0.0.1: \"Battery test\"", GUI.MessagesForm.Controls[0].Text);
            new Commands().PrepareCommand("stop");
            Assert.True(gui.Join(10000));
        }
    }
}
