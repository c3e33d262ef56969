using DatevContactExporter.Commons.Api.Model;

namespace DatevContactExporterService.Api {

    /// <summary>Service to handle incoming remote command calls.</summary>
    public interface ICommandService {

        /// <summary>
        /// Executes the given method.
        /// </summary>
        void Execute(ServiceMethod method);

    }

}
