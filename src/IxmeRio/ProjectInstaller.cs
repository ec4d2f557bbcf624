/*
 * Tells installation tools how to register the service. The constructor calls InitializeComponent,
 * which builds one process installer and one service installer and adds both to Installers.
 */
namespace IxmeRio
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    /// <summary>
    /// Registers the service as IxmeRio under LocalSystem with automatic start, so it runs without a
    /// logged-on user and comes up at boot.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Username and Password stay null because the LocalSystem account needs no credentials.
        /// ServiceName is the key the service control manager uses, while DisplayName is only what
        /// management tools show.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "dalneRo文档转换工具";
            serviceInstaller1.DisplayName = "IxmeRio";
            serviceInstaller1.ServiceName = "IxmeRio";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] { 
        this.serviceProcessInstaller1, this.serviceInstaller1});
        }
    }
}
