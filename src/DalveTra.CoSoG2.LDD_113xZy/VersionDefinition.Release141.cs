/// <summary>
/// Holds this release's version as string parts, major 1 and minor 41.
/// </summary>
internal static class VersionDefinition
{
    public const string Major = "1";
    public const string Minor = "41";
}
