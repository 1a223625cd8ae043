/*
 * Makes one TCP connection to the configured host and port and checks that the device behind it
 * matches the connection criteria. Connect attaches the TCP channel to the shared query set, then
 * checks the identification string, the branch ID and the serial number in that order. The first
 * mismatch closes the socket, fills ShortMessage and DetailMessage and returns false. Connector
 * shows those messages on the status bar and calls CloseCurrentConnection once a successful
 * session ends.
 */
using DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria;
using DalveTra.Core.Diagnostics;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.WpfCore.Controls;
using System.Net.Sockets;

namespace DalveTra.CoSoG2.InterfaceManager
{
    class EthernetConnector
    {
        /// <summary>
        /// One TCP channel is reused for every attempt; each failed attempt closes it again.
        /// </summary>
        private LanreLioPhyTcp phyCom;

        private LanreLioQuerySet querySet;
        private LanreLioBasicCmd basicCmd;

        public EthernetConnector(LanreLioQuerySet querySet)
        {
            this.querySet = querySet;
            basicCmd = new LanreLioBasicCmd(querySet);

            phyCom = new LanreLioPhyTcp();
        }

        /// <summary>
        /// Status texts from the last failed attempt; a successful attempt does not clear them.
        /// </summary>
        public string ShortMessage { get; set; }

        public string DetailMessage { get; set; }

        internal void CloseCurrentConnection()
        {
            phyCom.CloseClient();
        }

        /// <summary>
        /// On success the detected serial number is written back into criteria, and
        /// connectedToString lists host, device type and serial number on separate lines; on
        /// failure connectedToString stays empty.
        /// </summary>
        internal bool Connect(CriteriaParameters criteria, out string connectedToString)
        {
            connectedToString = "";
            try
            {
                phyCom.OpenClient(criteria.Ethernet.Host, criteria.Ethernet.Port);
                querySet.ChangePhyCom(phyCom);

                // Without an explicit address, queries go to address 0.
                if (criteria.General.DeviceAddressUse)
                {
                    querySet.SetDefaultDeviceAddress(criteria.General.DeviceAddress);
                }
                else
                {
                    querySet.SetDefaultDeviceAddress(0);
                }

                //Check identification string
                string identString = basicCmd.GetIdentString();
                TraceLog.Verbose("FTDI: Identification String: Expected: '{0}'; Received '{1}'", criteria.General.DeviceIdentification, identString);
                if (identString != criteria.General.DeviceIdentification)
                {
                    ShortMessage = "Wrong device type.";
                    DetailMessage = $"Ethernet host skipped, because of the wrong Identification string";
                    TraceLog.Verbose(DetailMessage);
                    phyCom.CloseClient();
                    return false;
                }

                //Device type matches, check if branch Id matches if needed
                int branchId = 0;
                // A device that cannot report a branch ID is treated as branch 0, so it still
                // passes when the expected branch is 0.
                try
                {
                    branchId = basicCmd.GetBranchId();
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Verbose("GetBranchId did not work. Assume 0. Detail: {0}", ex.Message);
                }
                // A null BranchId, as set by the IgnoreBranchId startup argument, skips this
                // check.
                if (criteria.General.BranchId != null)
                {
                    if (branchId != criteria.General.BranchId)
                    {//Doesn't match
                        ShortMessage = "Wrong branch ID.";
                        DetailMessage = $"Ethernet host skipped, because the branch ID did not match. Expected: {criteria.General.BranchId}, Detected: {branchId}";
                        TraceLog.Verbose(DetailMessage);
                        phyCom.CloseClient();
                        return false;
                    }
                }

                // The serial number is read even when it is not required, because it is stored in
                // criteria and shown in connectedToString.
                int deviceSN = basicCmd.GetINT32Value(null, (ushort) ParID.DeviceSerialNumber);
                TraceLog.Verbose("Detected Serial Number: {0}", deviceSN);
                if (criteria.General.DeviceSerialNumberUse && criteria.General.DeviceSerialNumber != deviceSN)
                {
                    ShortMessage = "Wrong serial number.";
                    DetailMessage = $"Ethernet host skipped, because of the wrong Device Serial Number. Expected: {criteria.General.DeviceSerialNumber}, Detected: {deviceSN}";
                    TraceLog.Info(DetailMessage);
                    phyCom.CloseClient();
                    return false;
                }

                // Everything is OK
                criteria.General.DeviceSerialNumber = deviceSN;
                // Example first line: "IP Host: host:50000", followed by the device identification
                // and serial number lines.
                connectedToString = @"IP Host: " + criteria.Ethernet.Host + ":" + criteria.Ethernet.Port.ToString() + "\n" +
                                                    "Device: " + criteria.General.DeviceIdentification + "\n" +
                                                    "Device Serial Number: " + deviceSN + "\n";
                return true;
            }
            catch (ComCommandException comE)
            {
                phyCom.CloseClient();

                // A com error whose inner exception is a GeneralException is logged; every com
                // error ends with the generic "No valid device found" message.
                if (comE.InnerException != null && comE.InnerException.GetType() == typeof(LanreLioQuerySet.GeneralException))
                {
                    TraceLog.Verbose("Ethernet: Com problem during connecting: {0}", comE.Message);
                }
            }

            catch (System.Exception e)
            {
                phyCom.CloseClient();

                ShortMessage = "Connection failed.";
                DetailMessage = $"Connecting failed: " + e.Message;
                TraceLog.Info(DetailMessage);
            }

            ShortMessage = "Connection failed.";
            DetailMessage = $"Connecting failed. No valid device found!";

            return false;

        }
    }
}
