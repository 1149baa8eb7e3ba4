/*
 * Installer component found through RunInstallerAttribute by install tools such as InstallUtil. It
 * registers the service under Program.ServiceName to start automatically as LocalSystem, stops any
 * running instance before install, starts it after install and stops it before uninstall.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace Talmedor.ShutdownAgent
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        System.ServiceProcess.ServiceInstaller serviceInstaller;
        System.ServiceProcess.ServiceProcessInstaller processInstaller;

        public ProjectInstaller()
        {
            serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = Program.ServiceName;
            serviceInstaller.DisplayName = Program.ServiceName;   
            serviceInstaller.Description = "Shutdown PC on network message.";

            processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            // Any failure to stop is swallowed so the install goes on, for example when the
            // service is not registered yet.
            try
            {
                Commands.StopService();
            }
            catch
            {
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            // Starting right after install means the service runs without waiting for a reboot,
            // even though it is also set to start automatically.
            Commands.StartService();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            // This stop is not guarded, so an exception here escapes OnBeforeUninstall.
            Commands.StopService();
        }
        

    }
}
