/*
 * Contract to start and stop the application and report its version text.
 */
namespace DatevContactExporterGui.Service.Api
{
	public interface IApplicationService
	{
		void Startup();
		void Shutdown();
		string GetVersionString();
	}
}
