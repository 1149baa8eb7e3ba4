/*
 * Runs a named-pipe server on a background thread and turns each received message into tray
 * balloons and message-list entries. The constructor creates the pipe and starts the listener. The
 * listener serves one client at a time: it reads a header and then data strings up to an "end"
 * marker, dispatches on the header, and disconnects. The static Send writes the same framing from
 * the client side, so both ends must agree on it. UI-thread work goes through the synchronization
 * context captured when the server is constructed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talmedor.ShutdownAgent
{
    public sealed class NamedPipeServer
    {
        #region Private Fielfs

        /// <summary>
        /// Static, so Send calls from every thread in the process are serialized, not only calls on
        /// one instance.
        /// </summary>
        static object lockPipe = new object();
        System.Threading.Thread listenerThread;
        /// <summary>
        /// Stays IntPtr.Zero when creation fails; the finalizer checks for that before closing.
        /// </summary>
        IntPtr pipe = IntPtr.Zero;
        /// <summary>
        /// The tray program's UI thread, which creates the server.
        /// </summary>
        System.Threading.SynchronizationContext context = System.Threading.SynchronizationContext.Current;

        #endregion
        #region Consructor

        public NamedPipeServer(string name)
        {
            try
            {
                pipe = NamedPipes.NamedPipe.Create(name);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                // Application.Exit has no effect before the message loop runs, so it is posted to
                // the loop.
                context.Post(delegate { Application.Exit(); }, null);
                // Returning here leaves the listener thread unstarted, so a server whose pipe
                // could not be created never reads.
                return;
            }
            listenerThread = new System.Threading.Thread(PipeListener);
            listenerThread.Name = "Pipe Listener Thread";
            // A background thread does not keep the process alive, so the endless listener loop
            // stops when the application exits.
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        #endregion
        #region Destructor

        ~NamedPipeServer()
        {
            if (pipe != IntPtr.Zero)
            {
                NamedPipes.NamedPipe.Close(pipe);
            }
        }
        #endregion
        #region Private methods

        void PipeListener()
        {
            // The loop has no exit condition; an error in one connection is logged, and the loop
            // moves on to the next client.
            while (true)
            {
                try
                {
                    NamedPipes.NamedPipe.Connect(pipe);
                    try
                    {
                        string header;
                        string[] data;
                        // A failed read is dropped without dispatch, and the client is still
                        // disconnected in the finally block.
                        if (Receive(out header, out data))
                        {
                            PrepareReceivedMessage(header, data);
                        }
                    }
                    finally
                    {
                        // Disconnect is needed before the next Connect can accept another client.
                        NamedPipes.NamedPipe.Disconnect(pipe);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }
        }

        #endregion

        /// <summary>
        /// Sends the message. <b>Lock is a part of code</b>.
        /// </summary>
        /// <param name="pipeName">Name of the pipe.</param>
        /// <param name="header">The header.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool Send(string pipeName, string header, string[] data)
        {
            // Lock
            lock (lockPipe)
            {
                IntPtr pipe = IntPtr.Zero;
                try
                {
                    pipe = NamedPipes.NamedPipe.ConnectToPipe(pipeName);
                    NamedPipes.NamedPipe.Write(pipe, header);
                    if(data != null)
                        foreach (string s in data)
                        {
                            NamedPipes.NamedPipe.Write(pipe, s);
                        }
                    // The "end" marker tells Receive where the data list stops; for example,
                    // header "event" with data {"host", "text"} goes out as four writes: "event",
                    // "host", "text", "end".
                    NamedPipes.NamedPipe.Write(pipe, "end");
                    return true;
                }
                catch
                {
                    // Any exception from connecting or writing is logged with the pipe name and
                    // gives false; the finally block still closes a handle that was opened.
                    Trace.TraceError(string.Format("Error occurred during pipe communication. Pipe name: {0}", pipeName));
                    return false;
                }
                finally
                {
                    if (pipe != IntPtr.Zero) NamedPipes.NamedPipe.Close(pipe);
                }
            }
        }

        bool Receive(out string header, out string[] data)
        {
            data = null;
            header = null;
            try
            {
                // Reads in the order Send writes: the header first, then data strings until the
                // "end" marker, which is not included in data.
                header = NamedPipes.NamedPipe.Read(pipe);
                List<string> list = new List<string>();
                string s = NamedPipes.NamedPipe.Read(pipe);
                // Any data string equal to "end" ends the list at that point.
                while(s != "end")
                {
                    list.Add(s);
                    s = NamedPipes.NamedPipe.Read(pipe);
                }
                data = list.ToArray();
                return true;
            }
            catch
            {
                // On any read failure the result is false, and header may already hold a value
                // while data stays null.
                return false;
            }
        }

        /// <summary>
        /// Handle the received message.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="data">The data.</param>
        void PrepareReceivedMessage(string header, string[] data)
        {
            // Runs on the listener thread, and only the ToolStripItemMessages change is marshaled,
            // with context.Send, which blocks until the UI thread has run it. An "event" message
            // must carry at least two data items and each battery warning at least one; fewer
            // throw, and PipeListener logs the exception.
            switch(header)
            {
                case "event":
                    GUI.NotifyIcon.ShowBalloonTip(0, "New event", data[0] + '\r' + data[1], ToolTipIcon.Warning);
                    GUI.MessagesForm.AddMessage(string.Format("[{0}] from {1}: \"{2}\"", DateTime.Now, data[0], data[1]));
                    context.Send(delegate { GUI.ToolStripItemMessages.Enabled = true; }, null);
                    GUI.NotifyIcon.Tag = "Messages view";
                    break;

				case "On battery":
					// data[0] is the number of seconds left before shutdown; for example, "90" is
					// shown as 00:01:30 through TimeSpan.FromSeconds, and non-numeric text makes
					// int.Parse throw.
					int timeRemaining = int.Parse(data[0]);
                    if (timeRemaining > 0)
                    {
						GUI.NotifyIcon.ShowBalloonTip(0, "AC power fail.", string.Format("The UPS in now using battery power. Time remaining before shutdown {0}.\rClick here to cancel shutdown pending",
                            TimeSpan.FromSeconds(timeRemaining)),
                            ToolTipIcon.Warning);
                        // Tag becomes "Cancel prompt" only while a positive countdown is shown;
                        // for zero or less, the balloon says the shutdown is immediate and Tag is
                        // "Messages view".
                        GUI.NotifyIcon.Tag = "Cancel prompt";
                    }
                    else
                    {
						GUI.NotifyIcon.ShowBalloonTip(0, "AC power fail.", "The UPS in now using battery power\rShutdown now",
                            ToolTipIcon.Warning);
						GUI.NotifyIcon.Tag = "Messages view";
                    }
                    break;

				case "On battery recovered":
                    GUI.NotifyIcon.ShowBalloonTip(0, "AC power has been back to normal", "You may continue to work", ToolTipIcon.Info);
                    GUI.NotifyIcon.Tag = "Messages view";
                    break;

				case "Low battery":
					timeRemaining = int.Parse(data[0]);
					if (timeRemaining > 0)
					{
						GUI.NotifyIcon.ShowBalloonTip(0, "Low battery", string.Format("Time remaining before shutdown {0}.\rClick here to cancel shutdown pending",
							TimeSpan.FromSeconds(timeRemaining)),
							ToolTipIcon.Warning);
						GUI.NotifyIcon.Tag = "Cancel prompt";
					}
					else
					{
						GUI.NotifyIcon.ShowBalloonTip(0, "Low battery", "Shutdown now",
							ToolTipIcon.Warning);
						GUI.NotifyIcon.Tag = "Messages view";
					}
					break;

				case "Low battery recovered":
					GUI.NotifyIcon.ShowBalloonTip(0, "The battery has been back to normal", "You may continue to work", ToolTipIcon.Info);
					GUI.NotifyIcon.Tag = "Messages view";
					break;

				case "terminate":
					Application.Exit();
					break;

                case "restore":
                    GUI.NotifyIcon.ShowBalloonTip(0, "", Application.ProductName, ToolTipIcon.None);
                    break;  

                default:
                    // Any other header is shown as the balloon text and logged; an empty header is
                    // replaced with a fixed message so neither is blank.
                    if (string.IsNullOrEmpty(header)) header = "Incorrent message received";
                    GUI.NotifyIcon.ShowBalloonTip(0, Application.ProductName, header, ToolTipIcon.Info);
                    GUI.MessagesForm.AddMessage(header);
                    context.Send(delegate { GUI.ToolStripItemMessages.Enabled = true; }, null);
                    GUI.NotifyIcon.Tag = "Messages view";
                    break;
            }
        }
    }
}
