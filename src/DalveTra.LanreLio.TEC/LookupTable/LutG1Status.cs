/*
 * States of a lookup table, from not initialized through analyzing and ready to executing, plus
 * failure states; each Description holds the text shown for the state.
 */
using System.ComponentModel;

namespace DalveTra.LanreLio.TEC.LookupTable
{
    public enum LutG1Status : int
    {
        [Description("Not initialized")]
        NoInit = 0,
        [Description("Table Data not valid")]
        NotValid = 1,
        [Description("Analyzing Data Table")]
        Analyzing = 2,
        [Description("Ready (Data Table OK)")]
        Ready = 3,
        [Description("Executing...")]
        Executing = 4,
        [Description("Max Nr of Tables exceeded")]
        MaxNrExceeded = 5,
        [Description("Sub Table not found")]
        SubNotFound = 6
    }
}
