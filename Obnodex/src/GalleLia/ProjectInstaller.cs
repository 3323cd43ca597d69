/*
 * Declares the installers for the GalleLia service: one runs the process under the LocalSystem
 * account, the other registers it as starting automatically, under the same name that the GalleLia
 * service class gives itself.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace GalleLia
{
    /// <summary>
    /// Installs the process as the "OBNODEX VideoXpert Service" service, started automatically.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        ServiceProcessInstaller m_processInstaller;
        ServiceInstaller m_serviceInstaller;

        public ProjectInstaller()
        {
            m_processInstaller = new ServiceProcessInstaller();
            m_processInstaller.Account = ServiceAccount.LocalSystem;

            m_serviceInstaller = new ServiceInstaller();
            m_serviceInstaller.ServiceName = "OBNODEX VideoXpert Service";
            m_serviceInstaller.DisplayName = "OBNODEX VideoXpert Service";
            m_serviceInstaller.StartType = ServiceStartMode.Automatic;

            // Both installers go into this installer's collection, so a setup run over the
            // assembly's RunInstaller(true) types reaches them as children.
            Installers.Add(m_processInstaller);
            Installers.Add(m_serviceInstaller);
        }
    }
}
