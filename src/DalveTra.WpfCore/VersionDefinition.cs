/// <summary>
/// Holds the major and minor version numbers as string constants.
/// </summary>
internal static class VersionDefinition
{
	public const string Major = "2";

	public const string Minor = "10";
}
