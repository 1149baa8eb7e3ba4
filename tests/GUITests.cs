using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Talmedor.ShutdownAgent.Tests
{
    public class GUITests
    {
        /// <summary>
        /// The tray program as started with the argument GUI; with no service running, it ends
        /// by itself three seconds later, and the test waits for that, so that its tray icon is
        /// gone before the process ends.
        /// </summary>
        [Fact]
        public void PipeEventGoesToNewEvents()
        {
            Thread gui = new Thread(GUI.Start) { IsBackground = true };
            gui.Start();
            Assert.True(Host.WaitFor(() => GUI.MessagesForm != null, 5));

            Assert.True(NamedPipeServer.Send(Application.ProductName + Process.GetCurrentProcess().SessionId, "event", new[] { "127.0.0.1", "Battery test" }));

            Assert.True(Host.WaitFor(() => GUI.ToolStripItemMessages.Enabled, 2));
            Assert.Contains("from 127.0.0.1: \"Battery test\"", GUI.MessagesForm.Controls[0].Text);
            Assert.True(gui.Join(10000));
        }
    }
}
