/*
 * Entry point that picks one of three modes. If standard input is StreamReader.Null it runs as a
 * Windows service; the single argument GUI starts the tray front end; any other launch is a
 * console that runs its arguments once or loops over typed commands until exit. Trace output is
 * routed to the event log and the console, and Settings is loaded before the modes split so every
 * mode uses the same values. InitializeUDPServer replaces the static listener with a new one bound
 * to Settings.Port.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Diagnostics;
using Talmedor.Win32;

namespace Talmedor.ShutdownAgent
{                
    public static class Program
    {
        #region Constants

        public const string SHUTDOWN_GUID = "{B5907D96-0B70-4857-ACBC-E40A23252160}";
        public const string DIRECT_SHUTDOWN_GUID = "{F99DA55E-C21D-400C-B846-68823CE4D326}";

        #endregion

        #region Fields
        
        public static UDPServer UDPServer = null;

        #endregion

        #region Properties

        public static string ServiceName = "ShutdownAgent.NET";
        public static Settings Settings = null;
        
        #endregion
        
        /// <summary>
        /// The single-threaded apartment is needed by the WinForms tray mode that runs on this
        /// thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Trace settings
            Trace.AutoFlush = true;
            // The event log source is named after the service, so service and GUI traces land
            // under one source.
            Trace.Listeners.Add(new EventLogTraceListener(ServiceName));
            Trace.Listeners.Add(new ConsoleTraceListener());

            Settings = Settings.Load();

            // is service mode or interactive console mode
            if (Console.In == StreamReader.Null)
            {
                ServiceBase.Run(new ShutdownAgentService { ServiceName = ServiceName, AutoLog = true });
                return;
            }

            if (args.Length == 1 && args[0] == "GUI")
            {
                GUI.Start();
                return;
            }
            // command line parse

            Console.WriteLine("{0} {1} {2}", Application.CompanyName, Application.ProductName, Application.ProductVersion);
            Console.WriteLine();
            Commands commands = new Commands();

            // When PrepareCommand handles the arguments and returns true the program ends;
            // otherwise it falls through to the interactive prompt.
            if (args.Length>0 && commands.PrepareCommand(args)) return;
            
            string command;
            do
            {
                Console.Write(Application.ProductName+ ">");
                // At the end of input, ReadLine returns null, which becomes "exit" and ends the
                // loop. Because the test uses ToLower, "EXIT" ends it too, and the command is
                // still passed to PrepareCommand first.
                command = Console.ReadLine() ?? "exit";
                if (command.Trim().Length > 0)
                {
                    commands.PrepareCommand(command);
                }
            }
            while (command.ToLower() != "exit");
        }

        /// <summary>
        /// Closes and joins the old listener before binding the new one, so the new socket can take
        /// the same port.
        /// </summary>
        public static void InitializeUDPServer()
        {
            if (UDPServer != null)
            {
                UDPServer.Terminate();
                UDPServer = null;
                GC.Collect();
            }
            UDPServer = new UDPServer(Settings.Port);
        }


    }
}
