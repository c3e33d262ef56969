namespace DatevContactExporterService.Api {

    /// <summary>Service to handle application calls.</summary>
    public interface IApplicationService {

        /// <summary>Called when Windows Service starts.</summary>
        void OnStart();

        /// <summary>Called when Windows Service stops.</summary>
        void OnStop();

    }

}
