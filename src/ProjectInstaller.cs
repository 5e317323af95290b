/*
 * Registers the service with Windows at install time. RunInstaller(true) lets install tools find
 * this class, and InitializeComponent adds two installers: one that runs the process as
 * LocalSystem, which needs no username or password, and one that names the service alveVex and
 * sets it to start automatically.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
namespace ShareMessageService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller alveVexProcessInstaller;
        private ServiceInstaller alveVexInstaller;
        private IContainer components = null;
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller2_AfterInstall(object sender, InstallEventArgs e)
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
        private void InitializeComponent()
        {
            this.alveVexProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.alveVexInstaller = new System.ServiceProcess.ServiceInstaller();
            this.alveVexProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.alveVexProcessInstaller.Password = null;
            this.alveVexProcessInstaller.Username = null;
            // 
            // alveVexInstaller
            // 
            this.alveVexInstaller.Description = "享脉企业版运行服务";
            this.alveVexInstaller.DisplayName = "yofoto享脉服务";
            this.alveVexInstaller.ServiceName = "alveVex";
            this.alveVexInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.alveVexProcessInstaller,
            this.alveVexInstaller});

        }
    }
}
