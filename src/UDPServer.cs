/*
 * Listens for UDP datagrams on a port, replies "OK" to each one and turns it into an action. A
 * background receiver thread hands each datagram to PrepareMessage. Text containing the
 * direct-shutdown marker shuts Windows down at once. Text containing the shutdown marker is read,
 * by its first three characters, as a status code that starts or cancels a timed shutdown and pops
 * up a message in every session. Any other text is forwarded as an event to the tray GUIs over
 * named pipes. Only one countdown thread runs at a time, guarded by lockShutdownPending; it counts
 * down in one-second steps, launches the configured program and then forces a shutdown. Closing
 * the socket ends the receiver loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Diagnostics;
using Talmedor.Win32;

namespace Talmedor.ShutdownAgent
{    
    public class UDPServer
    {
        /// <summary>
        /// Shared by the receiver thread and Terminate: closing it from Terminate is what unblocks
        /// and ends the receiver.
        /// </summary>
        private Socket socket;
        private Thread receiverThread;
        private Thread shutdownPendingThread;
        /// <summary>
        /// Serializes starting and cancelling so that swapping shutdownPendingThread never leaves
        /// two countdowns running.
        /// </summary>
        private object lockShutdownPending = new object();

        public UDPServer(int port)
        {                        
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // IPAddress.Any accepts datagrams on every IPv4 interface.
                socket.Bind(new IPEndPoint(IPAddress.Any, port));
                Trace.TraceInformation(string.Format("UDP Server initialized on port {0}", port));
            }
            catch (Exception ex)
            {
                // If the bind fails the socket is closed and no receiver thread starts, so the
                // object receives nothing.
                socket.Close();
                Trace.TraceError("UDP server initialization error: {0}", ex.Message);
                return;
            }            
            receiverThread = new Thread(new ThreadStart(Receiver));
            receiverThread.IsBackground = true;
            receiverThread.Start();
        }
        
        /// <summary>
        /// The finalizer closes the socket if it is still referenced.
        /// </summary>
        ~UDPServer()
        {
            if (socket!=null) socket.Close();
            socket = null;
        }

        private void Receiver()
        {
            // Fixed 256-byte buffer. On Windows a longer datagram makes ReceiveFrom throw a
            // SocketException, which is traced, and the loop goes on.
            byte[] recieveBufferOrigin = new byte[256];
            byte[] recieveBuffer;
            int count;
            IPEndPoint ipEnd = new IPEndPoint(IPAddress.Any, 0);
            // remote is passed by ref, so each ReceiveFrom overwrites it with that datagram's
            // sender, which the reply and PrepareMessage both use.
            EndPoint remote = ipEnd;
            while (true)
            {
                try
                {
                    count = socket.ReceiveFrom(recieveBufferOrigin,ref remote);
                    // The "OK" reply is sent before processing, so the sender gets it even if
                    // handling the datagram later fails.
                    socket.SendTo(Encoding.ASCII.GetBytes("OK"),remote);
                    // Copying exactly count bytes keeps bytes left over from an earlier, longer
                    // datagram out of the decoded text.
                    recieveBuffer = new byte[count];
                    Array.Copy(recieveBufferOrigin, recieveBuffer, count);
                    PrepareMessage(recieveBuffer,remote);
                }
                catch (SocketException ex)
                {
                    Trace.WriteLine(string.Format("UDP server error: {0}", ex.Message));
                }
                catch (ObjectDisposedException)
                {
                    // A closed socket throws ObjectDisposedException, which ends the loop and lets
                    // Terminate's Join return.
                    break;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    // Any other exception is traced and Application.Exit is called; the loop
                    // itself keeps going.
                    System.Windows.Forms.Application.Exit();
                }
                
            }            
        }

        /// <summary>
        /// Order matters: Close makes the blocked ReceiveFrom throw, and Join then waits for the
        /// receiver loop to leave.
        /// </summary>
        public void Terminate()
        {
            socket.Close();            
            receiverThread.Join();
        }

        private void PrepareMessage(byte[] message, EndPoint sender)
        {
            string messageStr = Encoding.ASCII.GetString(message, 0, message.Length);
            string senderAddress = (sender as IPEndPoint).Address.ToString();

            // The direct marker is checked first, so text that holds both markers shuts down at
            // once: every session gets a warning, then a forced power-reason shutdown follows with
            // no countdown.
            if (messageStr.Contains(Program.DIRECT_SHUTDOWN_GUID))
            {
                string text = string.Format("Shutdown command has received from {0}", senderAddress);
                Trace.TraceInformation(text);
                TerminalServices.SendMessageToAllSessions(".", "Shutdown now.", text, TerminalServices.MessageStyle.MB_ICONEXCLAMATION, 0);
                Shutdown.ShutdownEx(Shutdown.ExitWindowsExFlags.EWX_SHUTDOWN | Shutdown.ExitWindowsExFlags.EWX_FORCE, Shutdown.ExitWindowsExReason.SHTDN_REASON_MAJOR_POWER);
                return;
            }
            
            if (messageStr.Contains(Program.SHUTDOWN_GUID))
            {
                try
                {
                    int shutdownDelay = 0;
                    string title = "";
                    string text = "";
                    TerminalServices.MessageStyle style;
                    // Text that contains the 38-character marker is always long enough for
                    // Substring(0, 3).
                    switch (messageStr.Substring(0, 3))
                    {
                        case "106":
                            // Characters 3 to 6 give the delay in seconds: "1060120…" yields
                            // "0120", which is 120. A non-numeric value throws FormatException,
                            // caught below, so no countdown starts and no message is sent.
                            shutdownDelay = int.Parse(messageStr.Substring(3, 4));
                            StartShutdownPending("On battery", shutdownDelay); // shutdown pending
                            title = "AC power fail.";
                            text = "The UPS in now using battery power.";
                            style = TerminalServices.MessageStyle.MB_ICONEXCLAMATION;
                            break;
                        // The recovery codes cancel any running countdown, tell the GUIs, and run
                        // the configured recovery program in the first active session.
                        case "006": // AC recover
                            CancelShutdownPending();
                            SendMessages("On battery recovered", null);
                            LaunchProcess(Program.Settings.ExecuteOnACFailRecover);
                            title = "AC power has been back to normal.";
                            text = "AC power has been back to normal. You may continue to work.";
                            style = TerminalServices.MessageStyle.MB_ICONASTERISK;
                            break;
                        case "104":
                            shutdownDelay = int.Parse(messageStr.Substring(3, 4));
                            StartShutdownPending("Low battery", shutdownDelay); // shutdown pending
                            title = "Low battery.";
                            text = "";
                            style = TerminalServices.MessageStyle.MB_ICONEXCLAMATION;
                            break;
                        case "004": // Low Batt Recover
                            CancelShutdownPending();
                            SendMessages("Low battery recovered", null);
                            LaunchProcess(Program.Settings.ExecuteOnLowBatteryRecover);
                            title = "The battery has been back to normal.";
                            text = "The battery codition has been back to normal. You may continue to work.";
                            style = TerminalServices.MessageStyle.MB_ICONASTERISK;
                            break;
                        // Unknown codes are ignored without a trace or a message.
                        default:
                            return;
                    }
                    // Only the two alert codes get timing text: a delay of 120 appends " Time
                    // remaining before shutdown 00:02:00.", 0 appends " Shutdown now.", and a
                    // negative delay appends nothing.
                    if( messageStr.Substring(0, 3)=="106" || messageStr.Substring(0, 3)=="104")
                    {
                        if (shutdownDelay > 0)
                        {
                            text += string.Format(" Time remaining before shutdown {0}.", TimeSpan.FromSeconds(shutdownDelay));
                        }
                        else if (shutdownDelay == 0)
                        {
                            text += " Shutdown now.";
                        }
                    }
                    TerminalServices.SendMessageToAllSessions(".", title, text, style, shutdownDelay);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }
            else
            {
                // Text without either marker is passed on unchanged, with the sender's address,
                // under the "event" header.
                Trace.TraceInformation(string.Format("New event from {0}: {1}",senderAddress,messageStr));
                SendMessages("event",senderAddress,messageStr);                   
            }
        }

        /// <summary>
        /// Cancelling first makes a repeated alert restart the countdown with its new delay instead
        /// of running a second one.
        /// </summary>
        private void StartShutdownPending(string message, int shutdownDelay)
        {
            lock (lockShutdownPending)
            {
                CancelShutdownPending();
                shutdownPendingThread = new Thread(new ParameterizedThreadStart(ShutdownPending));
                shutdownPendingThread.IsBackground = true;
                // Both values travel as a string array and are parsed back in ShutdownPending.
                shutdownPendingThread.Start(new string[] { message, shutdownDelay.ToString() });
            }
        }

        public void CancelShutdownPending()
        {
            lock (lockShutdownPending)
            {
                if (shutdownPendingThread != null)
                {
                    // Join waits until the aborted thread has ended, so once this returns the old
                    // countdown can no longer reach its shutdown call.
                    shutdownPendingThread.Abort();
                    shutdownPendingThread.Join();
                    shutdownPendingThread = null;
                }
            }
        }

        /// <summary>
        /// Runs on the countdown thread. For example, with "On battery", delay 25 and
        /// beforeShutdown 20, it sends 25 at once, launches the program when the count reaches 20,
        /// sends 20 and 10, and then sends 0 and shuts down.
        /// </summary>
        public void ShutdownPending(object data)
        {
            string[] list = (string[])data;
            string message = list[0];
            int shutdownDelay = int.Parse(list[1]);
            string file;
            int beforeShutdown;
            int repeatInterval;
            bool detachProcessLaunched = false;
            // An unrecognized header ends the thread without any shutdown.
            switch (message)
            {
                case "On battery":
                    file = Program.Settings.ExecuteOnACFail;
                    beforeShutdown = Program.Settings.ExecuteOnACFailBefore;
                    repeatInterval = 10;
                    break;
                case "Low battery":
                    file = Program.Settings.ExecuteOnLowBattery;
                    beforeShutdown = Program.Settings.ExecuteOnLowBatteryBefore;
                    repeatInterval = 30;
                    break;
                default:
                    return;
            }

            SendMessages(message, shutdownDelay.ToString());
            // Each pass sleeps one second, so shutdownDelay counts seconds. Messages repeat
            // whenever the count is a multiple of repeatInterval: every 10 s on AC fail and every
            // 30 s on low battery.
            while (shutdownDelay > 0)
            {
                if (shutdownDelay % repeatInterval == 0)
                {
                    SendMessages(message, shutdownDelay.ToString());
                }
                Thread.Sleep(1000);
                shutdownDelay--;
                if (!detachProcessLaunched && shutdownDelay <= beforeShutdown)
                {
                    LaunchProcess(file);
                    detachProcessLaunched = true;
                }
            }

            // Covers a delay that starts at 0 or a threshold the count never reaches, such as a
            // negative setting, so the program still runs before the shutdown.
            if (!detachProcessLaunched)
            {
                LaunchProcess(file);
                detachProcessLaunched = true;
            }

            SendMessages(message,"0");
            Shutdown.ShutdownEx(Shutdown.ExitWindowsExFlags.EWX_SHUTDOWN | Shutdown.ExitWindowsExFlags.EWX_FORCE, Shutdown.ExitWindowsExReason.SHTDN_REASON_MAJOR_POWER);
        }

        /// <summary>
        /// The pipe name is the product name plus the session ID, the same name that GUI.Start
        /// serves in each session; only Active sessions are contacted.
        /// </summary>
        public void SendMessages(string header, params string[] data)
        {
            List<TerminalServices.WTS_SESSION_INFO> sessions = TerminalServices.ListSessions(".");
            foreach (TerminalServices.WTS_SESSION_INFO session in sessions)
            {
                if (session.State == TerminalServices.WTS_CONNECTSTATE_CLASS.Active)
                {
                    NamedPipeServer.Send(System.Windows.Forms.Application.ProductName + session.SessionID, header, data);
                }
            }
        }

        /// <summary>
        /// The program is launched only in the first Active session found, and the break comes
        /// after the first attempt whether it succeeds or fails.
        /// </summary>
        private void LaunchProcess(String file)
        {
            IntPtr userToken;            
            List<TerminalServices.WTS_SESSION_INFO> sessions = TerminalServices.ListSessions(".");
            foreach (TerminalServices.WTS_SESSION_INFO session in sessions)
            {
                if (session.State == TerminalServices.WTS_CONNECTSTATE_CLASS.Active)
                {
                    if (Win32Process.LaunchProcess(file, "", session.SessionID, out userToken, Win32Process.ProcessCreationFlags.NONE))
                    {
                        Trace.TraceInformation("Launch '{0}' succeeded (session ID {1})", file, session.SessionID);                       
                    }
                    else
                    {
                        Trace.TraceError("Launch '{0}' failed (session ID {1})", file, session.SessionID); 
                    }
                    break;
                }
            }
        }
        
    }
}
