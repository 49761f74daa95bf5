// Stands in for FTDI's D2XX .NET wrapper (FTD2XX_NET.FTDI) and the FTDI chips behind it.
// The devices are the lines of the tab-separated file named by the environment variable
// FTDI_DEVICES: description, serial number, COM port, latency timer (ms); none when it is unset.
// An opened device in MPSSE mode answers the MPSSE commands FT_4232_INTF__NET sends, and its SPI
// side clocks back in the bytes last clocked out.
using System;
using System.Collections.Generic;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        class Device
        {
            public string Description, SerialNumber, ComPort;
            public byte Latency;
        }

        const uint Version = 0x00010000;
        const byte DefaultLatency = 16;

        Device device;
        byte latency;
        bool mpsse;
        byte[] clockedOut = new byte[0];
        readonly List<byte> rx = new List<byte>();

        static List<Device> ListDevices()
        {
            var devices = new List<Device>();
            string path = Environment.GetEnvironmentVariable("FTDI_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return devices;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                    continue;
                string[] c = line.Split('\t');
                byte ms;
                devices.Add(new Device
                {
                    Description = c[0],
                    SerialNumber = c.Length > 1 ? c[1] : "",
                    ComPort = c.Length > 2 ? c[2] : "",
                    Latency = c.Length > 3 && byte.TryParse(c[3].Trim(), out ms) ? ms : DefaultLatency
                });
            }
            return devices;
        }

        public FT_STATUS GetLibraryVersion(ref uint LibraryVersion)
        {
            // The version returned is fixed in this stub, whereas the real wrapper reports the
            // version of the installed D2XX library.
            LibraryVersion = Version;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)ListDevices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<Device> devices = ListDevices();
            for (int i = 0; i < devicelist.Length && i < devices.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = devices[i].Description, SerialNumber = devices[i].SerialNumber };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description) => Open(ListDevices().Find(d => d.Description == description));

        public FT_STATUS OpenBySerialNumber(string serialnumber) => Open(ListDevices().Find(d => d.SerialNumber == serialnumber));

        FT_STATUS Open(Device found)
        {
            if (found == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            device = found;
            latency = found.Latency;
            mpsse = false;
            clockedOut = new byte[0];
            rx.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            device = null;
            return FT_STATUS.FT_OK;
        }

        FT_STATUS Opened() => device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;

        /// <summary>
        /// ResetDevice, InTransferSize, SetCharacters and SetTimeouts do nothing in this stub
        /// except report whether a device is open, whereas the real driver passes each one to the
        /// chip.
        /// </summary>
        public FT_STATUS ResetDevice() => Opened();

        public FT_STATUS InTransferSize(uint InTransferSize) => Opened();

        public FT_STATUS SetCharacters(byte EventChar, bool EventCharEnable, byte ErrorChar, bool ErrorCharEnable) => Opened();

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) => Opened();

        public FT_STATUS SetLatency(byte Latency)
        {
            if (device != null)
                latency = Latency;
            return Opened();
        }

        public FT_STATUS GetLatency(ref byte Latency)
        {
            if (device != null)
                Latency = latency;
            return Opened();
        }

        /// <summary>
        /// Mode 0x02 turns MPSSE on; any other mode (0x00 resets) turns it off.
        /// </summary>
        public FT_STATUS SetBitMode(byte Mask, byte BitMode)
        {
            if (device != null)
                mpsse = BitMode == 0x02;
            return Opened();
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = device?.SerialNumber;
            return Opened();
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = device?.ComPort;
            return Opened();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            RxQueue = (uint)rx.Count;
            return Opened();
        }

        /// <summary>
        /// Everything written leaves at once, so nothing waits.
        /// </summary>
        public FT_STATUS GetTxBytesWaiting(ref uint TxQueue)
        {
            TxQueue = 0;
            return Opened();
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            // This returns at once with whatever is queued, possibly zero bytes, whereas the real
            // driver waits for the requested count until the read timeout.
            int n = (int)Math.Min(Math.Min(numBytesToRead, (uint)rx.Count), (uint)dataBuffer.Length);
            rx.CopyTo(0, dataBuffer, 0, n);
            rx.RemoveRange(0, n);
            numBytesRead = (uint)n;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten)
        {
            if (device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            // Bytes written outside MPSSE mode are dropped here, whereas the real chip sends them
            // out of its port.
            if (mpsse)
                RunMpsse(dataBuffer, (int)numBytesToWrite);
            numBytesWritten = numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Byte counts follow the command as count minus one, low byte first.
        /// </summary>
        void RunMpsse(byte[] data, int count)
        {
            int i = 0;
            while (i < count)
            {
                byte command = data[i++];
                switch (command)
                {
                    // Pin values and the clock divisor are skipped without effect, unlike the real
                    // chip, which applies them.
                    case 0x80: // data bits low byte: value, direction
                    case 0x86: // clock divisor: low, high
                        i += 2;
                        break;
                    case 0x85: // loopback off
                    case 0x8A: // divide-by-5 off
                    case 0x8D: // three-phase clocking off
                    case 0x97: // adaptive clocking off
                        break;
                    case 0x19: // clock bytes out
                    {
                        int length = Length(data, i, count);
                        i += 2;
                        clockedOut = new byte[Math.Max(0, Math.Min(length, count - i))];
                        Array.Copy(data, i, clockedOut, 0, clockedOut.Length);
                        i += length;
                        break;
                    }
                    case 0x2C: // clock bytes in
                    {
                        int length = Length(data, i, count);
                        i += 2;
                        for (int k = 0; k < length; k++)
                            rx.Add(k < clockedOut.Length ? clockedOut[k] : (byte)0);
                        break;
                    }
                    default: // bad command
                        rx.Add(0xFA);
                        rx.Add(command);
                        break;
                }
            }
        }

        static int Length(byte[] data, int i, int count)
        {
            int low = i < count ? data[i] : 0;
            int high = i + 1 < count ? data[i + 1] : 0;
            return low + (high << 8) + 1;
        }
    }
}
