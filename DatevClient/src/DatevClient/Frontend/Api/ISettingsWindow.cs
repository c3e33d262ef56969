/*
 * Contract for the settings window: show, refresh status, hide.
 */
namespace DatevClient.Frontend.Api
{
    public interface ISettingsWindow
    {
        void ShowSettings();

        void ApplyStatus();

        void Hide();
    }
}
