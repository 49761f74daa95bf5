using FTD2XX_NET;

namespace ObroLin
{
    /// <summary>
    /// Queries FTDI devices through the D2XX driver.
    /// </summary>
    public class Connection_FTDI
    {
        /// <summary>
        /// FTDI's default latency timer in milliseconds.
        /// </summary>
        const int DefaultLatency = 16;

        /// <summary>
        /// Latency timer (ms) of the FTDI device on the COM port; each listed device is opened in
        /// turn to read its port. 16 when no FTDI device has that port.
        /// </summary>
        public static int getLatency(string portName)
        {
            FTDI ftdi = new FTDI();
            uint count = 0;
            if (ftdi.GetNumberOfDevices(ref count) != FTDI.FT_STATUS.FT_OK || count == 0)
                return DefaultLatency;

            FTDI.FT_DEVICE_INFO_NODE[] devices = new FTDI.FT_DEVICE_INFO_NODE[count];
            if (ftdi.GetDeviceList(devices) != FTDI.FT_STATUS.FT_OK)
                return DefaultLatency;

            foreach (FTDI.FT_DEVICE_INFO_NODE device in devices)
            {
                if (device == null || ftdi.OpenBySerialNumber(device.SerialNumber) != FTDI.FT_STATUS.FT_OK)
                    continue;
                string comPort;
                byte latency = DefaultLatency;
                FTDI.FT_STATUS ftStatus = ftdi.GetCOMPort(out comPort);
                ftStatus |= ftdi.GetLatency(ref latency);
                ftdi.Close();
                if (ftStatus == FTDI.FT_STATUS.FT_OK && comPort == portName)
                    return latency;
            }
            return DefaultLatency;
        }
    }
}
