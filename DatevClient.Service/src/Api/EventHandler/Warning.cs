/*
 * Enumerates the warnings that IWarningHandler.ShowWarning takes, mostly license checks plus
 * STARFACE_UNREACHABLE and BAD_FEELING.
 */
namespace DatevClient.Service.Api.EventHandler {
    /// <summary>
    /// No member has an explicit value, so each value is its position, and inserting one renumbers
    /// those after it.
    /// </summary>
    public enum Warning {
        // License warnings
        LICENSE_EXPIRATION,
        LICENSE_EXPIRED,
        LICENSE_VERSION_NOT_LICENSED,
        LICENSE_VERSION_TOO_OLD,
        LICENSE_VERSION_TOO_NEW,
        LICENSE_MAX_USERS_EXCEEDED,
        LICENSE_PRODUCT_NOT_CLOUD_READY,
        LICENSE_SERVER_RESPONSE,
        LICENSE_SERVER_UNREACHABLE,
        LICENSE_NO_LICENSE_FILE,
        STARFACE_UNREACHABLE,
        BAD_FEELING,
    }
}
