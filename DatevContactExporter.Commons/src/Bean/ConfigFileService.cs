/*
 * Stores the Configuration as indented JSON in the fixed config file, falling back to defaults
 * with both sync flags enabled when the file is absent.
 */
using System.IO;
using DatevContactExporter.Commons.Api;
using DatevContactExporter.Commons.Api.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DatevContactExporter.Commons.Bean
{
    internal class ConfigFileService : IConfigFileService
    {
        public Configuration LoadConfiguration()
        {
            Configuration configuration;

            // Only a missing file yields defaults; a missing folder, read errors and malformed
            // JSON propagate to the caller.
            try
            {
                var jsonContent = File.ReadAllText(Configuration.ConfigFile);
                configuration = JsonConvert.DeserializeObject<Configuration>(jsonContent);
            }
            catch (FileNotFoundException)
            {
                configuration = new Configuration
                {
                    SyncAddressees = true,
                    SyncInstitutions = true
                };
            }

            return configuration;
        }

        public void SaveConfiguration(Configuration configuration)
        {
            // Parses into a JObject only so the JSON can be written out again with indentation.
            var jsonString = JObject.Parse(JsonConvert.SerializeObject(configuration)).ToString(Formatting.Indented);
            // Overwrites any existing file, and throws if the config folder does not exist yet.
            File.WriteAllText(Configuration.ConfigFile, jsonString);
        }
    }
}
