using System;

namespace FTD2XX_NET
{
    public class ListFtdi
    {
        /// <summary>
        /// Returns an empty array, never null, when the D2XX driver fails to load or the device list
        /// query fails. When devices are present, the array length is the count reported at the
        /// time of the query.
        /// </summary>
        public static FTDI.FT_DEVICE_INFO_NODE[] EnumFtdi()
        {
            FTDI myFtdiDevice = new FTDI();
            if (myFtdiDevice.LoadLibrarySuccess)
            {
                uint deviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Determine the number of FTDI devices connected to the machine
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref deviceCount);
                // Check status
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    // The count is printed only when the query succeeds. Otherwise deviceCount
                    // stays 0 and the returned array is empty.
                    Console.WriteLine(deviceCount);
                }

                // Allocate storage for device info list
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                // A failed list query gives an empty array, as a driver that fails to load does.
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return new FTDI.FT_DEVICE_INFO_NODE[0];
                }
                return ftdiDeviceList;
            }
            return new FTDI.FT_DEVICE_INFO_NODE[0];
        }
    }
}
