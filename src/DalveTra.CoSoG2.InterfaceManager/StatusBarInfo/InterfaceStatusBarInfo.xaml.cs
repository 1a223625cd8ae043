/*
 * Status bar control whose top grid is bound to the DataRoot supplied by StatusHandler.
 */
using System.Windows.Controls;

namespace DalveTra.CoSoG2.InterfaceManager.StatusBarInfo
{
	/// <summary>
	/// Interaktionslogik für InterfaceStatusBarInfo.xaml
	/// </summary>
	public partial class InterfaceStatusBarInfo : UserControl
	{
		public InterfaceStatusBarInfo()
		{
			InitializeComponent();
		}

		internal void SetDataContext(DataRoot dataRoot)
		{
			gridTopElement.DataContext = dataRoot;
		}
	}
}
