/*
 * Installs the program as a Windows service that runs under the LocalSystem account and starts
 * automatically. Before installing, any service with the same name is stopped and removed, so a
 * reinstall does not collide with it. Once installation completes, the service is started.
 */
using System.Collections;

using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Salamander.Util;

namespace LicenceServer
{
    /// <summary>
    /// RunInstaller(true) lets the .NET installer tooling find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            // Uses the service name set in InitializeComponent, so the constructor must have run
            // before this.
            ServiceInstallerHelper.TryStopAndUninstall(serviceInstaller1.ServiceName);
            base.OnBeforeInstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            ServiceInstallerHelper.TryStart(serviceInstaller1.ServiceName);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "A MooD Licence Server, enabling concurrent and mobile licensing throughout your enterprise. ";
            this.serviceInstaller1.DisplayName = "MooD 16 Licence Server";
            this.serviceInstaller1.ServiceName = "MooDLS_16";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
    }
}
