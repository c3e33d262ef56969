/*
 * Declares a single operation that checks the configuration and returns nothing.
 */
namespace DatevClient.Service.Api {
    public interface IConfigurationService {
        void CheckConfiguration();
    }
}
