/*
 * Holds the "TraceConfig" section: listeners by name, each with "Type" and "InitializeData"
 * values, and switch names mapped to level names.
 */
using System.Collections.Generic;

namespace DalveTra.Core.StartupHelper
{
    public class TraceConfig
    {
        public Dictionary<string, Dictionary<string, string>> Listeners { get; set; }
        public Dictionary<string, string> Switches { get; set; }
        public bool AutoFlush { get; set; } = true;
    }
}
