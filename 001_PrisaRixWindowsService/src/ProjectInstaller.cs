/*
 * Gives the install tooling two installers, one for the process account and one for the service
 * name, both added to Installers in InitializeComponent.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace PrisaRix.WindowsService
{
	/// <summary>
	/// Found by installutil. Registers the service as "PrisaRix" under LocalSystem, so no user name
	/// or password is needed.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Disposes the designer container only on an explicit Dispose, then lets Installer release
		/// its own resources.
		/// </summary>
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
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.ServiceName = "PrisaRix";
			// 
			// ProjectInstaller
			// 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
		}
	}
}
