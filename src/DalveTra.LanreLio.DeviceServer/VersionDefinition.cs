/// <summary>
/// Major and minor version kept as strings, so Minor keeps its leading zero.
/// </summary>
internal static class VersionDefinition
{
    public const string Major = "3";
    public const string Minor = "04";
}
