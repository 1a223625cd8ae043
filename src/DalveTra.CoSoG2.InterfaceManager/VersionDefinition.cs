/// <summary>
/// Major and minor version parts, held as compile-time string constants.
/// </summary>
internal static class VersionDefinition
{
    public const string Major = "2";
    public const string Minor = "30";
}
