/*
 * Holds one static, settable RunningTutorial reference shared across the assembly.
 */
namespace DalveTra.WpfCore.Guide;

#nullable disable

internal class Controller
{
    #region Fields

    internal static Tutorial RunningTutorial { get; set; }

    #endregion
}
