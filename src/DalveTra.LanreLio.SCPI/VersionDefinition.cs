/// <summary>
/// Holds the major and minor version numbers as string constants.
/// </summary>
static class VersionDefinition
{
    public const string Major = "3";
    public const string Minor = "04";
}
