// Stand-in for the GemBox.Spreadsheet component, which no registry serves: only the members that
// 002 LddTopWindow and 008 DataLoggerWindow call. The .xlsx work is handed on to ClosedXML.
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
