// Stand-in for the GemBox.Spreadsheet component, which no registry serves: only the members that
// the LDD-113x program's LddTopWindow and BasicWindows' DataLoggerWindow call. The .xlsx work is handed on to ClosedXML.
namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        private static string licenseKey;

        /// <summary>
        /// Keeps the key it is given. It makes no key and checks nothing.
        /// </summary>
        public static void SetLicense(string licenseKey)
        {
            SpreadsheetInfo.licenseKey = licenseKey;
        }
    }
}
