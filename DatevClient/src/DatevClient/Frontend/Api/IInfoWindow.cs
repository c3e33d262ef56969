/*
 * Contract for an info window that has only a parameterless Show.
 */
namespace DatevClient.Frontend.Api
{
    interface IInfoWindow
    {
        void Show();
    }
}
