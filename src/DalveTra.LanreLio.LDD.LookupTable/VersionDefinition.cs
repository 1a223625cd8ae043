// ReSharper disable once CheckNamespace

internal static class VersionDefinition
{
    /// <summary>
    /// Version parts are kept as strings; the minor part keeps its leading zero.
    /// </summary>
    public const string Major = "3";
    public const string Minor = "04";
}
