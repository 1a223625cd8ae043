namespace DalveTra.CoSoG2.ComControls.StatusBarInfo
{
    /// <summary>
    /// What the status bar indicator shows, in the order StatusBarItemsHandler checks it.
    /// </summary>
    public enum StatusBarState
    {
        NotConnected,
        VersionConflict,
        Ready,
        NotSavedElementsPresent
    }
}
