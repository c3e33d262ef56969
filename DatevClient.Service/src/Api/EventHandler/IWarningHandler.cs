/*
 * Declares showing a Warning, with overloads that add one or two strings, a string and a long, or
 * two longs as details.
 */
namespace DatevClient.Service.Api.EventHandler {
    public interface IWarningHandler {
        void ShowWarning(Warning warning);
        void ShowWarning(Warning warning, string value);
        void ShowWarning(Warning warning, string value, long number);
        void ShowWarning(Warning warning, string value1, string value2);
        void ShowWarning(Warning warning, long number1, long number2);
    }
}
