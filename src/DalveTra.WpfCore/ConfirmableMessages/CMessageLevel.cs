/*
 * Severity of a confirmable message; together with source and text, it forms the key for stored
 * confirmations.
 */
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.PropHelper;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    public enum CMessageLevel
    {
        Info,
        Warning,
        Error
    }
}
