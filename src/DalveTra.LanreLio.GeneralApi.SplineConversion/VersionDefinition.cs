/// <summary>
/// Common class in order to handle the assembly version number
/// </summary>
internal static class VersionDefinition
{
    /// <summary>
    /// major version number
    /// </summary>
    public const string Major = "3";

    /// <summary>
    /// minor version number
    /// </summary>
    public const string Minor = "04";
}
