/*
 * Connects to a device on one configured serial port, running the same checks as the FTDI scan:
 * branch ID, identification string and device serial number at low speed, then an optional
 * broadcast switch to high speed. The port is registered with the shared querySet before any
 * query. Any mismatch or exception closes the port and returns false with ShortMessage and
 * DetailMessage set. On success the port stays open until CloseCurrentConnection.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;
using System.Threading;

namespace DalveTra.CoSoG2.InterfaceManager
{
	internal class SerialConnector
	{
		private readonly LanreLioQuerySet querySet;
		private readonly LanreLioBasicCmd basicCmd;
		private readonly LanreLioPhySerialPort phyCom;

		public string ShortMessage { get; private set; }
		public string DetailMessage { get; private set; }

		public SerialConnector(LanreLioQuerySet querySet)
		{
			this.querySet = querySet;
			basicCmd = new LanreLioBasicCmd(querySet);
			phyCom = new LanreLioPhySerialPort();
		}

		internal void CloseCurrentConnection()
		{
			if (phyCom.IsConnectionOpen())
				phyCom.Close();
		}

		/// <summary>
		/// Returns true only after every check passes; unlike the FTDI path, no exception leaves
		/// this method, because each one is turned into a false result by Fail.
		/// </summary>
		internal bool Connect(CriteriaParameters criteria, out string connectedToString)
		{
			connectedToString = "";

			// Shared failure exit: closes the port, puts the exception text into DetailMessage and
			// logs it as an error.
			bool Fail(string detailedException = "")
			{
				phyCom.Close();
				ShortMessage = "Connection failed";
				DetailMessage = detailedException;
				TraceLog.Error("Serial connection failed: " + detailedException);

				return false;
			}

			try
			{
				phyCom.OpenWithDefaultSettings(criteria.Serial.PortName, criteria.Serial.SpeedChangeLow);

				querySet.ChangePhyCom(phyCom);

				if (criteria.General.DeviceAddressUse)
					querySet.SetDefaultDeviceAddress(criteria.General.DeviceAddress);
				else
					querySet.SetDefaultDeviceAddress(0);

				string ifString;
				int deviceSerialNumber;

				// A failed branch ID query counts as branch 0; a null BranchId in the criteria
				// skips the comparison.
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
					phyCom.Close();
					ShortMessage = "Connection failed";
					DetailMessage = $"Serial connection closed, because the branch ID did not match. Expected: {criteria.General.BranchId}, Detected: {branchId}";
					TraceLog.Warn(DetailMessage);
					return false;
				}

				ifString = basicCmd.GetIdentString();
				TraceLog.Verbose($"Serial Device: Identification String: Expected: '{criteria.General.DeviceIdentification}'; Received '{ifString}'");

				if (ifString != criteria.General.DeviceIdentification)
				{
					//connection is not possible
					phyCom.Close();
					ShortMessage = "Connection failed";
					DetailMessage = $"Serial connection closed, because the Identification String is wrong: Expected: '{criteria.General.DeviceIdentification}'; Received '{ifString}'";
					TraceLog.Verbose(DetailMessage);
					return false;
				}

				// no we have a device, which connects at lower speed
				deviceSerialNumber = basicCmd.GetINT32Value(parameterId: (ushort) ParID.DeviceSerialNumber, Instance: 1);
				TraceLog.Verbose("Detected Serial Number: {0}", deviceSerialNumber);

				// The check applies only when DeviceSerialNumberUse is set; on success the number
				// read is stored back into the criteria.
				if (criteria.General.DeviceSerialNumberUse && criteria.General.DeviceSerialNumber != deviceSerialNumber)
				{
					//connection is not possible
					phyCom.Close();
					ShortMessage = "Connection failed";
					DetailMessage = $"Serial connection closed, because the Serial Number was wrong: Expected: '{criteria.General.DeviceSerialNumber}'; Received '{deviceSerialNumber}'";
					TraceLog.Verbose(DetailMessage);
					return false;
				}

				if (criteria.Serial.SpeedChangeUse)
				{
					// Change to high speed
					basicCmd.ChangeComSpeed(Adr: 0xFF, BaudRate: criteria.Serial.SpeedChangeHigh); // Broadcast
					// Pause after the broadcast before the port itself changes to SpeedChangeHigh.
					Thread.Sleep(10);
					phyCom.ChangeSpeed(criteria.Serial.SpeedChangeHigh);
				}

				// The result is not compared; a failure at the new speed throws and ends in Fail.
				ifString = basicCmd.GetIdentString(); // Try again with high speed

				criteria.General.DeviceSerialNumber = deviceSerialNumber;
				connectedToString = $"Serial Device: {criteria.General.DeviceIdentification}\nDevice Serial Number: {deviceSerialNumber}\n";
				return true;
			}
			catch (System.Exception ex)
			{
				return Fail(ex.Message);
			}
		}
	}
}
