/*
 * Scans USB FTDI adapters through the FTDI driver and connects to the first one whose attached
 * device passes the connection criteria. Execute counts and lists the adapters, publishes their
 * serial numbers to the StatusHandler, then probes each adapter in turn at low speed. Each probe
 * queries branch ID, identification string and device serial number through basicCmd over the
 * shared querySet, which is pointed at phyCom. Probe outcomes are reported to the status bar per
 * adapter serial number. On success the adapter stays open, the criteria object is filled with
 * what was found and the link may be switched to high speed; CloseCurrentConnection closes it
 * again.
 */
using FTD2XX_NET;

using DalveTra.Core.Diagnostics;
using DalveTra.Core.StartupHelper;
using DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria;
using DalveTra.CoSoG2.InterfaceManager.StatusBarInfo;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

using System.Linq;

namespace DalveTra.CoSoG2.InterfaceManager
{
	internal class FtdiDiscovererAndConnector
	{
		/// <summary>
		/// One FTDI wrapper is reused for every adapter probed, so each rejected adapter is closed
		/// before the next OpenBySerialNumber on the same object.
		/// </summary>
		private LanreLioPhyFTDI phyCom;
		private LanreLioQuerySet querySet;
		private LanreLioBasicCmd basicCmd;
		private StatusHandler statusHandler;

		/// <summary>
		/// Set from the startup argument InterfaceManager/UseOldCS; when true, the switch to high
		/// speed also sends ChangeComSpeedSeSo.
		/// </summary>
		private bool useOldCs = false;

		public FtdiDiscovererAndConnector(LanreLioQuerySet querySet, StatusHandler statusHandler)
		{
			this.querySet = querySet;
			this.statusHandler = statusHandler;
			phyCom = new LanreLioPhyFTDI();
			basicCmd = new LanreLioBasicCmd(querySet);

			// bool.Parse accepts only "true" or "false" in any letter case and throws otherwise,
			// so a mistyped value makes the constructor throw.
			var useOldCsStr = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "InterfaceManager" && p.Param.Key == "UseOldCS").Param.Value;
			if (useOldCsStr != null && bool.Parse(useOldCsStr))
				useOldCs = true;
		}

		/// <summary>
		/// Both messages are reset by Execute and set on driver errors and when no adapter was
		/// connected; they stay null after a successful connection or a cancellation.
		/// </summary>
		public string DetailMessage { get; set; }
		public string ShortMessage { get; set; }

		internal void CloseCurrentConnection()
		{
			phyCom.Close();
		}

		/// <summary>
		/// Returns true only when an adapter was opened and its device passed every check; false on
		/// driver errors, cancellation or when no adapter qualified. Exceptions other than the
		/// handled communication errors are logged and rethrown.
		/// </summary>
		internal bool Execute(CriteriaParameters criteria, out string connectedToString)
		{
			connectedToString = "";
			ShortMessage = null;
			DetailMessage = null;

			try
			{
				// find the number of FTDIs connected
				uint ftdiDeviceCount = 0;
				FTDI.FT_STATUS ftStatus = phyCom.GetNumberOfDevices(ref ftdiDeviceCount);
				if (ftStatus != FTDI.FT_STATUS.FT_OK)
				{
					ShortMessage = "USB driver error!";
					DetailMessage = "The USB FTDI driver seems not to be installed. Please open 'Tools/Connection Criteria Manager' if you want to connect over Ethernet.\n" +
					                "If you want to use USB, then please connect the USB cable with the device and install the USB driver.";
					TraceLog.Error(DetailMessage + ": " + ftStatus.ToString());
					return false;
				}

				TraceLog.Verbose("FTDI: Number of devices: {0}", ftdiDeviceCount);
				// CancelCurrentConnection is polled between steps and before each adapter, so a
				// cancel takes effect at the next check and leaves no message.
				if (criteria.CancelCurrentConnection) return false;

				// create enough space (Need to include the space for the NULLs)
				FTDI.FT_DEVICE_INFO_NODE[] listOfFTDI = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount + 10];
				ftStatus = phyCom.GetDeviceList(listOfFTDI);
				listOfFTDI = TrimFtdiNodeArray(listOfFTDI);
				if (ftStatus != FTDI.FT_STATUS.FT_OK)
				{
					ShortMessage = "USB driver error!";
					DetailMessage = "Unexpected USB FTDI driver Error! Can not GetDeviceList!";
					TraceLog.Error(DetailMessage + ": " + ftStatus.ToString());
					return false;
				}

				// Publishing the list first queues the creation of one status entry per serial
				// number on the dispatcher, ahead of the FtdiUpdateValues calls below that need
				// that entry to exist.
				UpdateDiscoveredDevicesList(listOfFTDI);

				if (criteria.CancelCurrentConnection) return false;

				querySet.ChangePhyCom(phyCom);

				foreach (FTDI.FT_DEVICE_INFO_NODE node in listOfFTDI)
				{
					if (criteria.CancelCurrentConnection) return false;

					TraceLog.Verbose("FTDI node S/N: {0}, node Description: {1}", node.SerialNumber, node.Description);

					if (string.IsNullOrWhiteSpace(node.SerialNumber))
					{
						TraceLog.Verbose("FTDI node skipped, because SerialNumber is empty!");
						continue;
					}

					// The adapter serial filter applies only when auto connection is on; with it
					// off every adapter is probed so the status bar can show all of them.
					if (criteria.Ftdi.TryConnecting && criteria.Ftdi.SerialNumberUse && node.SerialNumber != criteria.Ftdi.SerialNumber)
					{
						statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.FtdiSerialNumberNoMatch);
						TraceLog.Info("FTDI node skipped, because SerialNumber is not the required!");
						continue;
					}

					ftStatus = phyCom.OpenBySerialNumber(node.SerialNumber);
					if (ftStatus != FTDI.FT_STATUS.FT_OK)
					{
						statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.CanNotOpen);
						TraceLog.Verbose("FTDI node skipped, because opening was not possible: {0}", ftStatus.ToString());
						continue;
					}

					// Each adapter is configured at SpeedChangeLow, the speed used for all checks
					// until the optional switch below.
					phyCom.LanreLioSetDefaultSettings(criteria.Ftdi.SpeedChangeLow); // First try with low speed

					querySet.ChangePhyCom(phyCom);

					// Device address 0 is used when no specific address is configured.
					if (criteria.General.DeviceAddressUse)
						querySet.SetDefaultDeviceAddress(criteria.General.DeviceAddress);
					else
						querySet.SetDefaultDeviceAddress(0);

					try
					{
						string ifString;
						int deviceSerialNumber;

						// A device that cannot report a branch ID counts as branch 0, and a null
						// BranchId in the criteria disables the comparison. Example: criteria
						// BranchId 3 with a failed query gives 0 != 3, so the adapter is skipped.
						int branchId = 0;
						try
						{
							branchId = basicCmd.GetBranchId();
						}
						catch (ComCommandException ex)
						{
							TraceLog.Verbose("GetBranchId did not work. Assume 0. Detail: {0}", ex.Message);
						}

						if (criteria.General.BranchId != null && branchId != criteria.General.BranchId)
						{
							//connection is not possible
							statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.BranchIdNotMatch);
							TraceLog.Verbose("FTDI node skipped, because the branch ID did not match. Expected: {0}, Detected: {1}", criteria.General.BranchId, branchId);
							phyCom.Close();
							continue;
						}

						ifString = basicCmd.GetIdentString();
						TraceLog.Verbose("FTDI: Identification String: Expected: '{0}'; Received '{1}'", criteria.General.DeviceIdentification, ifString);

						if (ifString != criteria.General.DeviceIdentification)
						{
							//connection is not possible
							statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.IfStringNotMatch, ifString);
							TraceLog.Verbose("FTDI node skipped, because of the wrong Identification string");
							phyCom.Close();
							continue;
						}

						// no we have a device, which connects at lower speed
						deviceSerialNumber = basicCmd.GetINT32Value(parameterId: (ushort) ParID.DeviceSerialNumber, Instance: 1);
						TraceLog.Verbose("Detected Serial Number: {0}", deviceSerialNumber);

						// Ready is reported before the device serial filter, so an adapter
						// rejected by that filter still shows as Ready.
						statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.Ready, ifString, deviceSerialNumber);

						// With auto connection off the probed device is only shown as Ready and
						// closed again, before the next OpenBySerialNumber reuses the same phyCom.
						if (criteria.Ftdi.TryConnecting == false)
						{
							phyCom.Close();
							continue;
						}

						if (criteria.General.DeviceSerialNumberUse && criteria.General.DeviceSerialNumber != deviceSerialNumber)
						{
							//connection is not possible
							TraceLog.Info("Device skipped because of the wrong Device Serial Number. Expected: {0}, Detected: {1}", criteria.General.DeviceSerialNumber, deviceSerialNumber);
							phyCom.Close();
							continue;
						}

						if (criteria.Ftdi.SpeedChangeUse)
						{
							// Change to high speed
							basicCmd.ChangeComSpeed(Adr: 0xFF, BaudRate: criteria.Ftdi.SpeedChangeHigh); // Broadcast
							if (useOldCs)
								basicCmd.ChangeComSpeedSeSo(Adr: 0xFF, BaudRate: criteria.Ftdi.SpeedChangeHigh); // Broadcast

							// The broadcast is sent at low speed; the 10 ms pause comes before the
							// adapter itself is switched to SpeedChangeHigh.
							System.Threading.Thread.Sleep(10);
							phyCom.LanreLioSetDefaultSettings(criteria.Ftdi.SpeedChangeHigh);
						}

						// The result is not compared again; a ComCommandException from this query
						// at the new speed is handled by the catch below like any other failed
						// query.
						ifString = basicCmd.GetIdentString(); // Try again with high speed

						// The caller's criteria object is updated in place with the adapter
						// serial, device serial number and virtual COM port that were found.
						criteria.Ftdi.SerialNumber = node.SerialNumber;
						criteria.General.DeviceSerialNumber = deviceSerialNumber;
						phyCom.GetCOMPort(out var comPort);
						criteria.Ftdi.AssignedVirtualComPort = comPort;
						connectedToString = "USB FTDI Device: " + criteria.General.DeviceIdentification + System.Environment.NewLine;
						connectedToString += "Device Serial Number: " + deviceSerialNumber + System.Environment.NewLine;
						connectedToString += "Assigned Virtual Comport: " + comPort + System.Environment.NewLine;
						// phyCom is left open and stays the querySet's connection until
						// CloseCurrentConnection.
						return true;
					}
					catch (ComCommandException ex)
					{
						// Any communication failure closes the adapter; only GeneralException and
						// ServerException inner exceptions, matched by exact type, mark the
						// adapter and continue the scan, and everything else propagates.
						phyCom.Close();

						if (ex.InnerException is not null)
						{
							if (ex.InnerException.GetType() == typeof(LanreLioQuerySet.GeneralException))
							{
								statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.DoesNotAnswer);
								TraceLog.Verbose("FTDI: Com problem during connecting: {0}", ex.Message);
								continue;
							}
							else if (ex.InnerException.GetType() == typeof(LanreLioQuerySet.ServerException))
							{
								statusHandler.FtdiUpdateValues(node.SerialNumber, DeviceStatus.ServerErrorReceived);
								TraceLog.Verbose("FTDI: Com problem during connecting: {0}", ex.Message);
								continue;
							}
						}

						throw;
					}
				}

				// Reached only when the loop ends without a connection.
				if (criteria.Ftdi.TryConnecting)
				{
					TraceLog.Verbose("Connecting failed. No valid device found!");
					ShortMessage = "Scanning USB...";
					DetailMessage = "Connecting failed.\nNo device found that meets the set connection criteria parameters.\nSearching for other devices...";
				}
				else
				{
					ShortMessage = "Scanning USB...";
					DetailMessage = "Auto connection is disabled.";
				}
			}
			catch (System.Exception ex)
			{
				TraceLog.Error("Error while searching FTDI devices: " + ex.Message);
				throw;
			}

			return false;
		}

		/// <summary>
		/// Returns the entries before the first null, or all of them when no slot is null.
		/// </summary>
		private FTDI.FT_DEVICE_INFO_NODE[] TrimFtdiNodeArray(FTDI.FT_DEVICE_INFO_NODE[] listOfFTDI)
		{
			// Starting at Length means an array with no null slot is copied whole.
			var lastValidIndex = listOfFTDI.Length;
			for (var i = 0; i < listOfFTDI.Length; i++)
			{
				if (listOfFTDI[i] is null)
				{
					lastValidIndex = i;
					break;
				}
			}

			var trimmed = new FTDI.FT_DEVICE_INFO_NODE[lastValidIndex];
			for (var i = 0; i < lastValidIndex; i++)
			{
				trimmed[i] = listOfFTDI[i];
			}

			return trimmed;
		}

		/// <summary>
		/// Passes every listed adapter serial, empty ones included, to the StatusHandler, which
		/// adds no entry for blank serials and drops entries for adapters no longer listed.
		/// </summary>
		private void UpdateDiscoveredDevicesList(FTDI.FT_DEVICE_INFO_NODE[] listOfFTDI)
		{
			var current = new System.Collections.Generic.List<string>();
			foreach (var node in listOfFTDI)
			{
				current.Add(node.SerialNumber);
			}

			statusHandler.FtdiUpdateDevices(current);
		}
	}
}
