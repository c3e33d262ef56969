/*
 * Lists seven call states; each value is its position in the list.
 */
namespace DatevClient.Service.Api.Model
{
  public enum CallState
  {
    RINGING,
    RINGBACK,
    REDIRECTED,
    CONNECTED,
    TRANSFERED,
    HANGUP,
    UNANSWERED
  }
}
