// Stand-in for System.ServiceProcess.ServiceController, compiled into ShutdownAgent.exe off
// Windows only (see src/ShutdownAgent.csproj). It asks the Service Control Manager stand-in
// (ServiceControlManager.cs) over a loopback socket; with none running, the service is Stopped.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : ComponentModel.Component
    {
        /// <summary>
        /// The port that the Service Control Manager stand-in listens on.
        /// </summary>
        public const int Port = 49262;

        string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Request("status"));
                }
                catch (SocketException)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start()
        {
            Control("start");
        }

        public void Stop()
        {
            Control("stop");
        }

        public void ExecuteCommand(int command)
        {
            Control("command " + command);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        void Control(string request)
        {
            try
            {
                Request(request);
            }
            catch (SocketException ex)
            {
                throw new InvalidOperationException(string.Format("Cannot open {0} service on computer '.'.", serviceName), ex);
            }
        }

        /// <summary>
        /// One line out, one line back; an answer that starts with "ERROR " is thrown.
        /// </summary>
        static string Request(string request)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, Port);
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                writer.WriteLine(request);
                string answer = reader.ReadLine();
                if (answer.StartsWith("ERROR "))
                {
                    throw new InvalidOperationException(answer.Substring(6));
                }
                return answer;
            }
        }
    }
}
