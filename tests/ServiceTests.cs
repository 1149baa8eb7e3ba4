using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Xunit;

namespace Talmedor.ShutdownAgent.Tests
{
    /// <summary>
    /// The service as the Service Control Manager stand-in runs it, and the commands that the
    /// tray program sends to it.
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
            try
            {
                Commands.StopService();
            }
            finally
            {
                serviceControlManager.Kill();
                serviceControlManager.WaitForExit();
                if (savedSettings != null) File.WriteAllBytes(settingsFile, savedSettings);
                else File.Delete(settingsFile);
            }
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
    }
}
