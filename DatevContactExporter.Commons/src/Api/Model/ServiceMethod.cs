/*
 * Numeric command codes, 128 and 129, for reloading configuration or exporting data.
 */
namespace DatevContactExporter.Commons.Api.Model
{
    public enum ServiceMethod
    {
        RELOAD_CONFIGURATION=128,
        EXPORT_DATA=129
    }
}
