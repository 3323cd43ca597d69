// Stand-ins for the setup runtime's AssemblyInstaller and for the service installers, which Mono
// leaves as shells: its AssemblyInstaller never creates the assembly's installers, and its
// ServiceInstaller and ServiceProcessInstaller do nothing or throw. Compiled into GalleLia when not
// building on Windows, they take the place of the framework's types. Installing a service writes
// its key under HKLM\SYSTEM\CurrentControlSet\Services, which the ServiceController stand-in reads.
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Configuration.Install
{
    internal class AssemblyInstaller : Installer
    {
        private string[] mCommandLine;
        private string mAssemblyPath;

        public bool UseNewContext { get; set; }

        /// <summary>
        /// Creates the assembly's [RunInstaller(true)] installers; commandLine holds "name=value"
        /// parameters and may be null.
        /// </summary>
        public AssemblyInstaller(Assembly assembly, string[] commandLine)
        {
            mCommandLine = commandLine ?? new string[0];
            mAssemblyPath = assembly.Location;

            foreach (Type type in assembly.GetTypes())
            {
                RunInstallerAttribute attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (attribute != null && attribute.RunInstaller && typeof(Installer).IsAssignableFrom(type))
                {
                    Installers.Add((Installer)Activator.CreateInstance(type));
                }
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            Run(Installers, installer => installer.Install(stateSaver));
        }

        public override void Commit(IDictionary savedState)
        {
            Run(Installers, installer => installer.Commit(savedState));
        }

        public override void Rollback(IDictionary savedState)
        {
            Run(Installers, installer => installer.Rollback(savedState));
        }

        public override void Uninstall(IDictionary savedState)
        {
            Run(Installers, installer => installer.Uninstall(savedState));
        }

        /// <summary>
        /// Runs the phase through each installer and the installers inside it, each with a Context
        /// made from the command line.
        /// </summary>
        private void Run(InstallerCollection installers, Action<Installer> phase)
        {
            foreach (Installer installer in installers)
            {
                installer.Context = new InstallContext(null, mCommandLine);
                // Mono's InstallContext lowers the case of every value; the path keeps its own.
                installer.Context.Parameters["assemblypath"] = mAssemblyPath;
                phase(installer);
                Run(installer.Installers, phase);
            }
        }
    }
}

namespace System.ServiceProcess
{
    internal class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }
    }

    internal class ServiceInstaller : Installer
    {
        private const string C_SERVICES_KEY = @"SYSTEM\CurrentControlSet\Services\";

        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public ServiceStartMode StartType { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(C_SERVICES_KEY + ServiceName))
            {
                key.SetValue("ImagePath", Context.Parameters["assemblypath"]);
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("Start", (int)StartType);
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            Registry.LocalMachine.DeleteSubKeyTree(C_SERVICES_KEY + ServiceName, false);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Registry.LocalMachine.DeleteSubKeyTree(C_SERVICES_KEY + ServiceName, false);
        }
    }
}
