/*
 * A Windows service that, on start, loads settings, launches the UI process and initializes the
 * UDP server, and that then reacts to session logons and custom control codes. A logon to the
 * active console session launches a UI process in that session. Custom code 128 reloads settings
 * and rebuilds the UDP server, and 129 cancels a pending shutdown and reports it through the UDP
 * server.
 */
using System.ServiceProcess;
using Talmedor.Win32;

namespace Talmedor.ShutdownAgent
{
    /// <summary>
    /// Represents the service
    /// </summary>
    public sealed class ShutdownAgentService : ServiceBase
    {
        #region Enums

        public enum ServiceCommands
        { 
            /// <summary>
            /// Custom service control codes must lie in the 128–255 range, so numbering starts at
            /// 128 and CancelShutdownPending becomes 129.
            /// </summary>
            ReloadOptions = 128,
            CancelShutdownPending,
        }
        #endregion
        #region Constructor

        public ShutdownAgentService()
        {
            // Allow for Session events. When Terminal Server session is changed, 
            // the service have to create new UI process for this session.
            CanHandleSessionChangeEvent = true;
            // Without this flag, the service controller does not deliver power events to
            // OnPowerEvent.
            CanHandlePowerEvent = true;
        }

        #endregion
        #region Overrides

        protected override void OnStart(string[] args)
        {
            Program.Settings = Settings.Load();
            // At start-up the UI is launched in session 0; later logons to the console session are
            // handled in OnSessionChange.
            Commands.LaunchUI(0);
            Program.InitializeUDPServer();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            switch(changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    // Only the session attached to the physical console gets a UI, so logons to
                    // any other session launch nothing.
                    if (changeDescription.SessionId == TerminalServices.WTSGetActiveConsoleSessionId())
                        Commands.LaunchUI(changeDescription.SessionId);
                    break;
                case SessionChangeReason.RemoteDisconnect:
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                case SessionChangeReason.SessionUnlock:
                    break;
                default:
                    break;
            }
        }

        protected override void OnCustomCommand(int command)
        {
			switch ((ServiceCommands)command)
			{
			    case ServiceCommands.ReloadOptions:
                    // Settings are reloaded and the UDP server is initialized again, in the same
                    // order as OnStart.
                    Program.Settings = Settings.Load();
					Program.InitializeUDPServer();
				    break;

                case ServiceCommands.CancelShutdownPending:
                    Program.UDPServer.CancelShutdownPending();
                    Program.UDPServer.SendMessages("Shutdown pending canceled by user", null);
                    break;
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();
        }

        #endregion
    }
}
