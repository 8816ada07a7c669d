/*
 * Installer picked up by installation tools through RunInstaller(true). It registers the
 * executable as an automatically started service that runs under LocalSystem. Its ServiceName must
 * match the one MobileScheduler sets.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace IntMobileScheduler
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller processInstaler;
        private ServiceInstaller _instaler;

        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both AfterInstall handlers are empty; they are attached in InitializeComponent.
        /// </summary>
        private void _instaler_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void processInstaler_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service process installer and the service installer are both added to Installers so
        /// that one install registers the account and the service together.
        /// </summary>
        private void InitializeComponent()
        {
            this.processInstaler = new ServiceProcessInstaller();
            this._instaler = new ServiceInstaller();

            this.processInstaler.Account = ServiceAccount.LocalSystem;
            this.processInstaler.Username = null;
            this.processInstaler.Password = null;
            this.processInstaler.AfterInstall += new InstallEventHandler(this.processInstaler_AfterInstall);

            this._instaler.Description = "WAPRO Mobile Usługa integracyjna";
            this._instaler.DisplayName = "WAPRO Mobile Usługa integracyjna";
            this._instaler.ServiceName = "MobileScheduler";
            this._instaler.StartType = ServiceStartMode.Automatic;
            this._instaler.AfterInstall += new InstallEventHandler(this._instaler_AfterInstall);

            this.Installers.AddRange(new Installer[] {
                this.processInstaler,
                this._instaler});
        }
    }
}
