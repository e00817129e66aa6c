namespace WelraTia
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            serviceInstaller1.DisplayName = this.GetServiceNameAppConfig("ServiceDisplayName") ;
            serviceInstaller1.Description = this.GetServiceNameAppConfig("ServiceDesc");
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            serviceInstaller1.ServiceName = this.GetServiceNameAppConfig("ServiceName");

            // 
            // ProjectInstaller
            // 
            this.Installers.Clear();
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller1, this.serviceProcessInstaller1});

        }
        public string GetServiceNameAppConfig(string settingName)
        {
            var configFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetAssembly(typeof(ProjectInstaller)).Location);
            return configFile.AppSettings.Settings[settingName].Value;
        }
        #endregion

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

    }
}
