/// <summary>
/// Version number to identify
/// </summary>
internal static class VersionDefinition
{
    /// <summary>
    /// Kept as text, so a minor of "30" is never read as 2.3.
    /// </summary>
    public const string Major = "2";
    public const string Minor = "30";
}
