namespace DatevClient.Service.License.Enum
{
    /// <summary>
    /// FULL is licensed by the feature of that name; anything else runs as LIGHT.
    /// </summary>
    public enum LicenseVersion
    {
        FULL,
        LIGHT
    }
}
