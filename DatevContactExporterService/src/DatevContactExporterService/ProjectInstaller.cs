using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DatevContactExporterService {
    /// <summary>
    /// Found by ManagedInstallerClass on --install and --uninstall. The service runs as
    /// LocalService, whose profile holds the configuration file.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {

        public ProjectInstaller() {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalService });
            Installers.Add(new ServiceInstaller {
                ServiceName = DatevContactExporterService.SERVICE_NAME,
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
