namespace DalveTra.CoSoG2.ComControls.XmlExportImport
{
    /// <summary>
    /// When a control takes its value from an imported settings file: always, or only from a file of
    /// the same device (its serial number, unless the file says IgnoreOnlyIfSnIsEqual).
    /// </summary>
    public enum XmlImportMode
    {
        Always,
        OnlyIfSnIsEqual
    }
}
