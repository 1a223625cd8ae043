/// <summary>
/// Holds the major and minor version numbers as separate string constants.
/// </summary>
internal static class VersionDefinition
{
    public const string Major = "1";
    public const string Minor = "50";
}
