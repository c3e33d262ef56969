/*
 * Contract for a splash screen that can be shown and hidden.
 */
namespace DatevClient.Frontend.Api
{
    public interface ISplashScreen
    {
        void Show();

        void Hide();
    }
}
