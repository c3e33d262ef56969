/*
 * Lists the error kinds passed to IErrorHandler.Show and ShowAndExit.
 */
namespace DatevClient.Service.Api.EventHandler {
  public enum Error {
    DATEV_NOT_INSTALLED,
    DATEV_INACTIVE
  }
}
