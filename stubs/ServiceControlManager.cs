// Stand-in for the Windows Service Control Manager, for running ShutdownAgent.exe as a service on
// Linux under Mono: "mono ServiceControlManager.exe ShutdownAgent.exe". It starts the service as
// the SCM does, in an AppDomain of its own with no console input, and answers the requests of
// the ServiceController stand-in (ServiceController.cs) on a loopback socket. A line
// "logon N" typed on its console tells the service that a user logged on to session N.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Talmedor.Stubs
{
    public static class ServiceControlManager
    {
        /// <summary>
        /// The port that the ServiceController stand-in asks.
        /// </summary>
        const int Port = 49262;

        static string serviceFile;
        static AppDomain domain;
        static ServiceHost host;
        static ServiceControllerStatus status = ServiceControllerStatus.Stopped;
        static object lockStatus = new object();

        static void Main(string[] args)
        {
            serviceFile = Path.GetFullPath(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // As a service whose start type is Automatic.
            Console.WriteLine(Answer("start"));
            new Thread(ReadConsole) { IsBackground = true }.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string request = reader.ReadLine();
                    // Waiting for the service to stop is done on another thread, so that
                    // status requests still get their answers meanwhile.
                    if (request == "stop" && status == ServiceControllerStatus.Running)
                    {
                        status = ServiceControllerStatus.StopPending;
                        new Thread(() => Answer("stop")).Start();
                        writer.WriteLine("OK");
                    }
                    else
                    {
                        writer.WriteLine(Answer(request));
                    }
                }
            }
        }

        static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                if (words.Length == 2 && words[0] == "logon")
                {
                    Console.WriteLine(Answer("logon " + words[1]));
                }
            }
        }

        /// <summary>
        /// Carries out one request: status, start, stop, command N or logon N.
        /// </summary>
        static string Answer(string request)
        {
            lock (lockStatus)
            {
                try
                {
                    string[] words = (request ?? "").Split(' ');
                    if (words[0] == "status")
                    {
                        return status.ToString();
                    }
                    if (words[0] == "start")
                    {
                        if (status != ServiceControllerStatus.Stopped)
                        {
                            return "ERROR An instance of the service is already running.";
                        }
                        status = ServiceControllerStatus.StartPending;
                        domain = AppDomain.CreateDomain("Service", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(serviceFile) });
                        host = (ServiceHost)domain.CreateInstanceFromAndUnwrap(typeof(ServiceHost).Assembly.Location, typeof(ServiceHost).FullName);
                        host.Prepare();
                        domain.ExecuteAssembly(serviceFile);
                        status = ServiceControllerStatus.Running;
                        return "OK";
                    }
                    if (status != ServiceControllerStatus.Running && status != ServiceControllerStatus.StopPending)
                    {
                        return "ERROR The service has not been started.";
                    }
                    if (words[0] == "stop")
                    {
                        host.Invoke("OnStop");
                        AppDomain.Unload(domain);
                        status = ServiceControllerStatus.Stopped;
                        return "OK";
                    }
                    if (words[0] == "command")
                    {
                        host.Invoke("OnCustomCommand", int.Parse(words[1]));
                        return "OK";
                    }
                    if (words[0] == "logon")
                    {
                        host.SessionLogon(int.Parse(words[1]));
                        return "OK";
                    }
                    return "ERROR Unknown request " + request;
                }
                catch (Exception ex)
                {
                    return "ERROR " + ex.GetBaseException().Message;
                }
            }
        }
    }

    /// <summary>
    /// Lives in the service's AppDomain and calls the service there.
    /// </summary>
    public class ServiceHost : MarshalByRefObject
    {
        static ServiceBase service;

        /// <summary>
        /// No console input, as in a Windows service process; ServiceBase.Run hands the service
        /// to RunService, the hook that mono-service also uses.
        /// </summary>
        public void Prepare()
        {
            typeof(Console).GetField("stdin", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, StreamReader.Null);
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(ServiceHost).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static void Run(ServiceBase[] services)
        {
            service = services[0];
            new ServiceHost().Invoke("OnStart", new object[] { new string[0] });
        }

        public void Invoke(string method, params object[] arguments)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, arguments);
        }

        public void SessionLogon(int sessionId)
        {
            ConstructorInfo constructor = typeof(SessionChangeDescription).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SessionChangeReason), typeof(int) }, null);
            Invoke("OnSessionChange", constructor.Invoke(new object[] { SessionChangeReason.SessionLogon, sessionId }));
        }
    }
}
