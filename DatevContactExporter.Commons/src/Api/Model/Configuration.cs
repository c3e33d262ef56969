/*
 * Settings for the exporter: Starface connection credentials and which record kinds to sync, plus
 * the fixed location of the config file.
 */
namespace DatevContactExporter.Commons.Api.Model
{
    public class Configuration
    {
        /// <summary>
        /// Built from the Windows folder and the LocalService profile, so every process resolves
        /// the same path whichever user it runs as.
        /// </summary>
        public static readonly string ConfigFolder =
            $"{System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)}\\ServiceProfiles\\LocalService\\AppData\\Roaming\\zalladex.com\\DatevContactExporter";

        public static readonly string ConfigFile = $"{ConfigFolder}\\DatevContactExporter.cfg";
        public string StarfaceHost { set; get; }
        public string StarfaceLogin { set; get; }
        public string StarfacePassword { set; get; }

        public bool SyncAddressees { set; get; }
        public bool SyncInstitutions { set; get; }
    }
}
