using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Talmedor.Win32;

namespace Talmedor.ShutdownAgent
{
    /// <summary>
    /// The console commands of the program, and the service control used by them and by the
    /// installer.
    /// </summary>
    public class Commands : CommandProcessor
    {
        public Commands()
        {
            Commands.Add("start", new Command("Start the service",
                "Start",
                start));
            Commands.Add("stop", new Command("Stop the service",
                "Stop",
                stop));
            Commands.Add("exit", new Command("Exit the program",
                "Exit",
                exit));
        }

        #region Command handlers

        public bool start(string[] args)
        {
            return Control(StartService);
        }

        public bool stop(string[] args)
        {
            return Control(StopService);
        }

        /// <summary>
        /// Runs the service control and tells why it failed, if it did; the command itself was
        /// complete either way.
        /// </summary>
        static bool Control(Action serviceControl)
        {
            try
            {
                serviceControl();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return true;
        }

        /// <summary>
        /// The prompt loop of Program ends on this word; the handler has nothing else to do.
        /// </summary>
        public bool exit(string[] args)
        {
            return true;
        }

        #endregion
        #region Service control

        public static void StartService()
        {
            ServiceController controller = new ServiceController(Program.ServiceName);
            Console.WriteLine("Starting {0}...", Program.ServiceName);
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running);
            Console.WriteLine("{0} started", Program.ServiceName);
        }

        public static void StopService()
        {
            ServiceController controller = new ServiceController(Program.ServiceName);
            Console.WriteLine("Stopping {0}...", Program.ServiceName);
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped);
            Console.WriteLine("{0} stopped", Program.ServiceName);
        }

        /// <summary>
        /// Tells the tray program of the session to restore, or starts one in that session when
        /// none answers on its pipe.
        /// </summary>
        public static void LaunchUI(int sessionId)
        {
            if (NamedPipeServer.Send(Application.ProductName + sessionId, "restore", null))
            {
                return;
            }
            // The assembly's location, since the process that hosts the service may be another
            // program.
            string file = Assembly.GetExecutingAssembly().Location;
            IntPtr userToken;
            if (Win32Process.LaunchProcess(file, "GUI", sessionId, out userToken, Win32Process.ProcessCreationFlags.NONE))
            {
                Trace.TraceInformation("UI launched (session ID {0})", sessionId);
            }
            else
            {
                Trace.TraceError("UI launch failed (session ID {0})", sessionId);
            }
        }

        #endregion
    }
}
