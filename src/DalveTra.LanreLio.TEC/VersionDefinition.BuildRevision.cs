static partial class VersionDefinition
{
    /// <summary>
    /// Constant strings are copied into each assembly that uses them when it compiles.
    /// </summary>
    public const string Build = "0";
    public const string Revision = "0";
}
