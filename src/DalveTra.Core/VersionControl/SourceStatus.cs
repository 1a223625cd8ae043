namespace DalveTra.Core.VersionControl
{
    /// <summary>
    /// Source control state of a build, given by the Build number of its version.
    /// </summary>
    public enum SourceStatus
    {
        Unknown = 0,
        LocallyModifed = 1,
        Committed = 2,
        Released = 3
    }
}
