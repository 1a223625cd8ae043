/*
 * Builds one shared sibling map of the open windows' controls, hands it to the status bar,
 * parameter, status display and XML export/import components, and then sets up the static
 * DirectAccess and logging. The constructor's order matters: every component takes the same
 * SynchronizeSiblings instance, so it is created first. DirectAccess gets its query set and map
 * before Initialize runs. Any exception during construction is only logged, so the fields set
 * after the failing step stay null.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DalveTra.Core.Diagnostics;
using DalveTra.LanreLio.Core;
using DalveTra.WpfCore.ObjectHelper;

namespace DalveTra.CoSoG2.ComControls
{
	public class Registration
	{
		/// <summary>
		/// The one instance that every component created in the constructor receives and that
		/// DirectAccess.SynchronizeSiblings also points to.
		/// </summary>
		private SynchronizeSiblings synchronizeSiblings;

			private BasicPar.ComInterface comIntBasicPar;
			private BasicPar.XmlExportImportConfig xmlExportImportConfigBasicPar;

			private StatusDisplay.XmlExportStatus xmlExportStatusDisplay;

		public Registration(LanreLioQuerySet querySet)
		{
			try
			{
				this.synchronizeSiblings = new SynchronizeSiblings();
			//  StatusBarInfo register and start background tasks
				new StatusBarInfo.StatusBarItemsHandler(synchronizeSiblings, querySet);

				//  Get Control with Startup Parameters out of it
				comIntBasicPar = new BasicPar.ComInterface(querySet, this.synchronizeSiblings);
				new StatusDisplay.ComInterface(querySet, this.synchronizeSiblings);

				xmlExportImportConfigBasicPar = new BasicPar.XmlExportImportConfig(synchronizeSiblings);
				xmlExportStatusDisplay = new StatusDisplay.XmlExportStatus(synchronizeSiblings);

				// These static members are set before DirectAccess.Initialize, which is called
				// right after with them in place.
				DirectAccess.SynchronizeSiblings = synchronizeSiblings;

				DirectAccess.QuerySet = querySet;
				DirectAccess.Initialize();
				LogHandler.Initialize();
			}
			catch (Exception e)
			{

				TraceLog.Error("ComControls initialization Exception: {0}", e.Message);
			}

		}
		/// <summary>
		/// Asks the parameter thread to write every changed parameter (File › Write Config); returns
		/// at once.
		/// </summary>
		public void BeginWriteConfig()
		{
			BasicPar.BasicParBase.WriteConfigTrigger();
		}
		public void ExportConfig(XmlExportImportConfigBase.XSettings set)
		{
			// Export reads the device serial through DirectAccess, so a connected device is
			// required; import has no such check.
			if (!BasicPar.ComInterface.IsInitializedAfterConnect)
				throw new NotSupportedException("Exporting is not supported without connected device");

			XmlExportImportConfigManager.RunExport(
				set,
				xmlExportImportConfigBasicPar,
				xmlExportStatusDisplay
				);
		}
		public void ImportConfig(XmlExportImportConfigBase.XSettings set)
		{
			// Only the parameter component takes part in import, while export also writes the
			// status display.
			XmlExportImportConfigManager.RunImport(
				set,
				xmlExportImportConfigBasicPar
				);
		}
		public static void ShowMessage(string message, MessageBoxImage messageBoxImage)
		{
			if (messageBoxImage == MessageBoxImage.Error)
				TraceLog.Warn(message);
			else
				TraceLog.Info(message);

			// Logging happens at once on the calling thread, and the box is queued on the UI
			// dispatcher, so any thread can call this and it returns before the box is shown or
			// closed.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				MessageBox.Show(message, Application.Current.MainWindow.Title, MessageBoxButton.OK, messageBoxImage);
			}));
		}
	}
}
