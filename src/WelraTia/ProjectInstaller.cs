/*
 * Installer tools run this class; its constructor builds service installers named from config.
 */
using System.Configuration.Install;
namespace WelraTia
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        
    }


}
