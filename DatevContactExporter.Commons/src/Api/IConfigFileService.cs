/*
 * Contract for reading and writing the persisted Configuration object.
 */
using DatevContactExporter.Commons.Api.Model;

namespace DatevContactExporter.Commons.Api
{
    public interface IConfigFileService
    {
        Configuration LoadConfiguration();
        void SaveConfiguration(Configuration configuration);
    }
}
