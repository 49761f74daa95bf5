/*
 * Drives one FTDI MPSSE channel as an SPI master through the FTD2XX_NET wrapper, and looks up the
 * COM port of a second, UART channel. SPI_OPEN must run first. It opens the channel by its
 * description string, resets it and switches it to MPSSE mode. It then checks sync with two
 * invalid opcodes and sets the pins and the clock. SPI_SEND and SPI_RESV each build one command
 * packet in the shared _OutputBuffer, driving chip select low before the data and high after it,
 * and SPI_SendRequest_And_ReadResponse pairs them into one request and reply. SPI_CLOSE releases
 * the handle, while the UART lookup opens and closes a handle of its own.
 */
using FTD2XX_NET;
using System;
using System.Threading;
using static FTD2XX_NET.FTDI;



namespace ObroLin
{
    /// <summary>
    /// Each SPI call rebuilds its packet in the same _OutputBuffer and _dwNumBytesToSend, so calls
    /// on one instance have to run one at a time.
    /// </summary>
    public class FT_4232_INTF__NET
    {
        /* SPI Lib cs configuration constants	*/
        readonly uint DATA_SIZE;
        /// <summary>
        /// Counts the nine framing bytes SPI_SEND adds around the payload: three to set the pins
        /// before it, three for the opcode and length, and three to set the pins after it.
        /// </summary>
        readonly uint CMD_SIZE;
        /// <summary>
        /// Holds one full SPI_SEND packet: 9 + 255 = 264 bytes, so the largest payload a byte
        /// length can give fits.
        /// </summary>
        readonly uint BUF_SIZE;


        /// <summary>
        /// Devices are opened and matched by exact, case-sensitive comparison with these strings,
        /// so any other description makes the opens fail.
        /// </summary>
        const string _SPI_dev__Description = "Multy Interface Controller v2 A";
        const string _UART_dev__Description = "Multy Interface Controller v2 C";

        /// <summary>
        /// Created once in the constructor; enumeration uses it without opening it, SPI_OPEN opens
        /// it and SPI_CLOSE closes it.
        /// </summary>
        FTD2XX_NET.FTDI _SPI_device;

        /// <summary>
        /// True from a successful open in SPI_OPEN until SPI_CLOSE, which reads it so that it
        /// closes the handle at most once.
        /// </summary>
        internal bool _is_SPIdevice_Opened;

        byte[] _OutputBuffer, _InputBuffer;
        /// <summary>
        /// Write index into _OutputBuffer while a packet is built; each packet starts by setting it
        /// back to 0.
        /// </summary>
        uint _dwNumBytesToSend;
        public string SerialNumber()
        {

            // Stays null when _SPI_device is null; the status of GetSerialNumber is not checked,
            // so whatever it writes on failure is returned as is.
            string serialnumber = null;
            if (_SPI_device != null)
                _SPI_device.GetSerialNumber(out serialnumber); 
            return serialnumber;
        }


        public FT_4232_INTF__NET()
        {
            DATA_SIZE = 255;
            CMD_SIZE = 9;
            BUF_SIZE = CMD_SIZE + DATA_SIZE;

            _OutputBuffer = new byte[BUF_SIZE];
            _InputBuffer = new byte[BUF_SIZE];

            // Creating the wrapper opens no device; SPI_OPEN does that.
            _SPI_device = new FTD2XX_NET.FTDI();
        }

        #region Enumeration Test
        /// <summary>
        /// Prints the library version, each device's description, the indices of the SPI and UART
        /// channels and the UART COM port, all without opening the SPI handle.
        /// </summary>
        public void Console_EnumerationTest()
        {
            uint libraryVersion = 0;
            int Spi_index_InDevices = -1;
            int Uart_index_InDevices = -1;

            _SPI_device.GetLibraryVersion(ref libraryVersion);

            Console.WriteLine("Library version {0}\n", libraryVersion);

            uint ftdiDeviceCount = 0;
            _SPI_device.GetNumberOfDevices(ref ftdiDeviceCount);

            Console.WriteLine("Number of detected devices {0}:\n", ftdiDeviceCount);

            // With no devices there is nothing to list and no list array is built.
            if (ftdiDeviceCount == 0)
                return;
            
            
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] devInfoList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
            _SPI_device.GetDeviceList(devInfoList);
            bool found_SPI = false;
            bool  found_UART = false;
            for (int i = 0; i < ftdiDeviceCount; i++)
            {
                string description = devInfoList[i].Description;
                Console.WriteLine("Device {0}:\t{1}", i, description);
                // The match is exact, and if several devices share a description the last index
                // wins.
                if (_SPI_dev__Description == description)
                {
                    Spi_index_InDevices = i;
                    found_SPI = true;
                }
                if (_UART_dev__Description == description)
                {
                    Uart_index_InDevices = i;
                    found_UART = true;
                }
            }
            Console.WriteLine("");
            if (found_SPI)
                Console.WriteLine($" SPI device was found at index {Spi_index_InDevices}.");
            else
                Console.WriteLine(" SPI device was not found.");
            if (found_UART)
                Console.WriteLine($"UART device was found at index {Uart_index_InDevices}.");
            else
                Console.WriteLine("UART device was not found.");
            Console.WriteLine();

            // Errors from the COM port query are printed instead of thrown, so the test still runs
            // to its end.
            if (found_UART)
            {
                try
                {
                    string UART_COMname = Get_UART_COMport_Name();
                    Console.WriteLine($"UART COM port {UART_COMname}.");

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            




        }
        #endregion

        /// <summary>
        /// Opens and prepares the SPI channel and throws when opening, initialization or either
        /// sync check fails; it must precede SPI_SEND and SPI_RESV.
        /// </summary>
        public void SPI_OPEN()
        {
            FT_STATUS ftStatus;
            // Clock divisor for the 0x86 command below: with divide-by-5 off, SCK = 60 MHz / ((1 +
            // 0x1D) * 2) = 60 / 60 = 1 MHz.
            uint DATA_RATE = 0x1D;

            uint numBytesWritten = 0;
            uint numBytesRead = 0;
            uint numBytesToRead = 0;

            //Open by Dev Description
            ftStatus = _SPI_device.OpenByDescription(_SPI_dev__Description);
            if (ftStatus != FT_STATUS.FT_OK)
                throw new Exception($"Can't open \"{_SPI_dev__Description}\" SPI FT2232H device \n");
            // Set once the handle is open, so SPI_CLOSE releases it even when a later step fails.
            this._is_SPIdevice_Opened = true;


            /* Configure Device for initialization */
            ftStatus = _SPI_device.ResetDevice();
            // FT_OK is 0, so OR-ing the statuses leaves a nonzero value if any step fails; only
            // the comparison with FT_OK means anything, not the combined code.
            ftStatus |= _SPI_device.GetRxBytesAvailable(ref numBytesToRead);
            // Drains bytes left from an earlier session so they are not taken for sync replies.
            if ((ftStatus == FT_STATUS.FT_OK) && (numBytesToRead > 0))
            {
                ftStatus |= _SPI_device.Read(_InputBuffer, numBytesToRead, ref numBytesRead);
            }
            ftStatus |= _SPI_device.InTransferSize(65535);
            ftStatus |= _SPI_device.SetCharacters(0, false, 0, false);
            ftStatus |= _SPI_device.SetTimeouts(3000, 3000);
            ftStatus |= _SPI_device.SetLatency(1);
            // Bit mode 0x00 resets the controller before 0x02 selects MPSSE; mask 0 leaves the pin
            // directions to the later 0x80 command.
            ftStatus |= _SPI_device.SetBitMode(0x0, 0x00);
            ftStatus |= _SPI_device.SetBitMode(0x0, 0x02);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new Exception("Fail on initialize FT2232H device!");
            }
            Thread.Sleep(50); // register latency time.

            _dwNumBytesToSend = 0;

            // send SYNCH with BAD command 0xAA
            _OutputBuffer[_dwNumBytesToSend++] = 0xAA;
            // An invalid opcode makes the MPSSE answer 0xFA followed by that opcode, which shows
            // that commands and replies are in step.
            ftStatus = _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref numBytesWritten);
            Thread.Sleep(50);

            // Repeats every 50 ms until at least one byte is waiting or the status call fails.
            do // Polling
            {
                ftStatus = _SPI_device.GetRxBytesAvailable(ref numBytesToRead);
                Thread.Sleep(50);
            } while ((numBytesToRead == 0) && (ftStatus == FT_STATUS.FT_OK));

            var found_bad_command = false;

            ftStatus = _SPI_device.Read(_InputBuffer, numBytesToRead, ref numBytesRead);
            Thread.Sleep(50);
            // Scans adjacent pairs because the echo may come after leftover bytes; with
            // numBytesRead 2 only indices 0 and 1 are checked.
            for (uint dwCount = 0; dwCount + 1 < numBytesRead; dwCount++)
            {
                if ((_InputBuffer[dwCount] == 0xFA) && (_InputBuffer[dwCount + 1] == 0xAA))
                {
                    found_bad_command = true;
                    break;
                }
            }
            if (found_bad_command == false)
                throw new Exception("Fail to synchronize MPSSE with command 0xAA");

            // send SYNCH with BAD command 0xAB
            _dwNumBytesToSend = 0;
            _OutputBuffer[_dwNumBytesToSend++] = 0xAB;
            ftStatus = _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref numBytesWritten);
            // Reset here so the clock-mode packet below starts at index 0.
            _dwNumBytesToSend = 0;
            // Same check with a second opcode, this time polling without the 50 ms delay.
            do // Polling
            {
                ftStatus = _SPI_device.GetRxBytesAvailable(ref numBytesToRead);
            } while ((numBytesToRead == 0) && (ftStatus == FT_STATUS.FT_OK));
            found_bad_command = false;

            ftStatus = _SPI_device.Read(_InputBuffer, numBytesToRead, ref numBytesRead);
            for (uint dwCount = 0; dwCount + 1 < numBytesRead; dwCount++)
            {
                if ((_InputBuffer[dwCount] == 0xFA) && (_InputBuffer[dwCount + 1] == 0xAB))
                {
                    found_bad_command = true;
                    break;
                }
            }
            if (found_bad_command == false)
                throw new Exception("Fail to synchronize MPSSE with command 0xAB");

            // send other required commands
            _OutputBuffer[_dwNumBytesToSend++] = 0x8A;

            _OutputBuffer[_dwNumBytesToSend++] = 0x8D;

            _OutputBuffer[_dwNumBytesToSend++] = 0x97;

            // In MPSSE, 0x8A, 0x8D and 0x97 turn off the divide-by-5 prescaler, three-phase
            // clocking and adaptive clocking, which the divisor formula above relies on.
            ftStatus = _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref numBytesWritten);

            // configure MPSSE settings
            _dwNumBytesToSend = 0;
            // 0x80 sets the low pin byte. Value 0x08 keeps pin 3, chip select, high. Direction
            // 0x0B makes pins 0, 1 and 3 (clock, data out and chip select) outputs and pin 2, data
            // in, an input.
            _OutputBuffer[_dwNumBytesToSend++] = 0x80;
            _OutputBuffer[_dwNumBytesToSend++] = 0x08;
            _OutputBuffer[_dwNumBytesToSend++] = 0x0B;
            // 0x86 takes the divisor as its low byte and then its high byte, here 0x1D and 0x00.
            _OutputBuffer[_dwNumBytesToSend++] = 0x86;
            _OutputBuffer[_dwNumBytesToSend++] = (byte)(DATA_RATE & (0xFF));
            _OutputBuffer[_dwNumBytesToSend++] = (byte)(DATA_RATE >> 8);


            ftStatus = _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref numBytesWritten);
            Thread.Sleep(20); // wait for layered in to take effect


            // Disable internal loopback
            _dwNumBytesToSend = 0;
            _OutputBuffer[_dwNumBytesToSend++] = 0x85;

            ftStatus = _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref numBytesWritten);

            this._is_SPIdevice_Opened = true;
        }
        /// <summary>
        /// Writes byLen bytes from Tx_buffer as one packet and returns bytesWritten minus the nine
        /// framing bytes. Because the subtraction is in uint, a write of fewer than nine bytes
        /// gives a negative int, for example 0 gives -9.
        /// </summary>
        public int SPI_SEND(byte byLen, byte[] Tx_buffer)
        {
            uint bytesWritten = 0;

            if (byLen > BUF_SIZE)
            {
                return -1;
            }
            _dwNumBytesToSend = 0;

            // Chip select goes low (value 0) with the same directions before any data is clocked.
            _OutputBuffer[_dwNumBytesToSend++] = 0x80;
            _OutputBuffer[_dwNumBytesToSend++] = 0;
            _OutputBuffer[_dwNumBytesToSend++] = 0x0B;

            // 0x19 clocks bytes out on the falling edge, LSB first, without reading. The length
            // goes as count minus one, low byte then high byte, so byLen 4 sends 3 and 0.
            _OutputBuffer[_dwNumBytesToSend++] = 0x19;
            _OutputBuffer[_dwNumBytesToSend++] = (byte)(byLen - 1);
            _OutputBuffer[_dwNumBytesToSend++] = 0;

            for (uint i = 0; i < byLen; i++)
            {
                _OutputBuffer[_dwNumBytesToSend++] = Tx_buffer[i];
            }
            // Chip select goes back high, ending the transfer.
            _OutputBuffer[_dwNumBytesToSend++] = 0x80;
            _OutputBuffer[_dwNumBytesToSend++] = 0x08;
            _OutputBuffer[_dwNumBytesToSend++] = 0x0B;

            _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref bytesWritten);
            // When all 9 + byLen bytes are written this equals byLen, the count
            // SPI_SendRequest_And_ReadResponse checks.
            return (int)(bytesWritten - CMD_SIZE);

        }

        /// <summary>
        /// Clocks byLen bytes in with chip select low and reads them into Rx_buffer, which must
        /// hold at least byLen bytes. It returns the count read, which can be below byLen when the
        /// 3000 ms read timeout set in SPI_OPEN ends the read, or -1 when Read fails.
        /// </summary>
        public int SPI_RESV(byte byLen, ref byte[] Rx_buffer)
        {
            FT_STATUS ftStatus;

            uint bytesRead = 0;
            uint bytesWritten = 0;
            uint txBytesWaiting = 0;


            _dwNumBytesToSend = 0;
            _OutputBuffer[_dwNumBytesToSend++] = 0x80;
            _OutputBuffer[_dwNumBytesToSend++] = 0;
            _OutputBuffer[_dwNumBytesToSend++] = 0x0B;

            // 0x2C clocks bytes in on the falling edge, LSB first; the MPSSE puts them in the
            // receive queue that Read drains below.
            _OutputBuffer[_dwNumBytesToSend++] = 0x2C;
            _OutputBuffer[_dwNumBytesToSend++] = (byte)(byLen - 1);
            _OutputBuffer[_dwNumBytesToSend++] = 0x00;

            _OutputBuffer[_dwNumBytesToSend++] = 0x80;
            _OutputBuffer[_dwNumBytesToSend++] = 0x08;
            _OutputBuffer[_dwNumBytesToSend++] = 0x0B;


            ftStatus = _SPI_device.Write(_OutputBuffer, _dwNumBytesToSend, ref bytesWritten);

            ftStatus = _SPI_device.GetTxBytesWaiting(ref txBytesWaiting);


            ftStatus = _SPI_device.Read(Rx_buffer, byLen, ref bytesRead);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                return -1;
            }
            return (int)bytesRead;

        }


        #region SPI Close
        public void SPI_CLOSE()
        {

            // Only closes a device opened by SPI_OPEN, and only once.
            if (_is_SPIdevice_Opened == false)
            {
                return;
            }
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = _SPI_device.Close();
            // The flag is cleared before the status is checked, so a later call does not retry a
            // close that failed.
            _is_SPIdevice_Opened = false;
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new Exception($"Closing SPI device failed with code {ftStatus}.");
            }
        }

        /// <summary>
        /// Sends the request, waits 5 ms and reads Rx_bytesToRead bytes. It throws on a short write
        /// or a failed read, but a short read count is only reported in Rx_bytesRead for the caller
        /// to check.
        /// </summary>
        public void SPI_SendRequest_And_ReadResponse(byte[] Tx_buffer, byte Tx_bytes, ref byte[] Rx_buffer, byte Rx_bytesToRead, ref int Rx_bytesRead)
        {

            int write_cnt = SPI_SEND(Tx_bytes,Tx_buffer);
            if (write_cnt < Tx_bytes)
                throw new Exception("SPI_Communication.SendRequest_And_ReadResponse: Write() failed");
            Thread.Sleep(5);
            Rx_bytesRead = SPI_RESV(Rx_bytesToRead, ref Rx_buffer);
            if (-1 == Rx_bytesRead)
                throw new Exception("SPI_Communication.SendRequest_And_ReadResponse: Read() failed");
        }

        /// <summary>
        /// Returns the COM port name the driver reports for the UART channel, and throws with the
        /// status code when the open or the query fails.
        /// </summary>
        public string Get_UART_COMport_Name()
        {
            string comPortName = null;
            // Uses a separate handle so the UART channel is opened only for the query, and closes
            // it before any failure is thrown.
            FTDI ftdi = new FTDI();
            FTDI.FT_STATUS ftStatus = ftdi.OpenByDescription(_UART_dev__Description);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw new Exception($"Opening UART device \"{_UART_dev__Description}\" by description failed with code {ftStatus}.");
            }
            ftStatus = ftdi.GetCOMPort(out comPortName);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                ftdi.Close();
                throw new Exception($"Obtaining UART COM port name failed with code {ftStatus}.");
            }
            ftdi.Close();
            return comPortName;
        }
        #endregion

    }
}
