/*
 * Declares showing an Error, plus a variant that also takes an exit code.
 */
namespace DatevClient.Service.Api.EventHandler {
    public interface IErrorHandler {
        void Show(Error error);
        void ShowAndExit(Error error, int exitCode);
    }
}
