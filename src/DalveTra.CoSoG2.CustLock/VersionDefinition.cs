/// <summary>
/// Major and minor version numbers, kept as string constants.
/// </summary>
internal static class VersionDefinition
{
    public const string Major = "2";
    public const string Minor = "30";
}
