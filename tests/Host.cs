using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share the session pipe, the settings file and the log of the stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talmedor.ShutdownAgent.Tests
{
    /// <summary>
    /// What the tests do as the UPS and as the Windows host: datagrams, and the log of the
    /// Windows API stand-in.
    /// </summary>
    static class Host
    {
        public static int FreePort()
        {
            using (UdpClient client = new UdpClient(0))
            {
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Sends a datagram to the port on this machine and gives the answer, or null.
        /// </summary>
        public static string Send(int port, string message)
        {
            using (UdpClient client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 1000;
                byte[] data = Encoding.ASCII.GetBytes(message);
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
                try
                {
                    IPEndPoint remote = null;
                    return Encoding.ASCII.GetString(client.Receive(ref remote));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A new log for the Windows API stand-in, for this process and the ones it starts.
        /// </summary>
        public static string NewLog()
        {
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("WIN32_LOG", log);
            return log;
        }

        public static string Read(string log)
        {
            return File.ReadAllText(log);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
