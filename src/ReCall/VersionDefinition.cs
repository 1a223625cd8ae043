/// <summary>
/// Holds the tool's major and minor version numbers as string constants.
/// </summary>
internal static class VersionDefinition
{
    public const string Major = "1";
    public const string Minor = "11";
}
