/*
 * Registers the service with Windows when run by the .NET installer tool, which finds this class
 * through RunInstaller(true). The service runs as LocalSystem, starts automatically at boot, and
 * is named IntegrateManagerService, matching the ServiceName set in the service's own
 * InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IntegrateManagerService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.AfterInstall += new InstallEventHandler(serviceProcessInstaller_AfterInstall);
            serviceInstaller1.Description = "Mivabex Integrate Service Manager";
            serviceInstaller1.DisplayName = "Mivabex Integrate Manager";
            serviceInstaller1.ServiceName = "IntegrateManagerService";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller_AfterInstall);
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
