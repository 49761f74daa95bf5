/*
 * Tests the FT4232 interface against a device list given through the FTDI_DEVICES environment
 * variable. That list is a file of tab-separated lines: description, serial number, COM port and
 * latency. WithDevices writes the file and clears the variable afterwards, and Enumeration
 * captures what Console_EnumerationTest prints. One test talks over the SPI channel and finds the
 * UART port on a three-device list. The other shows that a list without the board makes SPI_OPEN
 * throw and enumeration report both devices as not found.
 */
using System;
using System.IO;
using ObroLin;
using Xunit;

namespace Tests
{
    public class Ft4232Tests
    {
        /// <summary>
        /// Runs body with FTDI_DEVICES naming a file of the given lines, unset again afterwards.
        /// </summary>
        static void WithDevices(string lines, Action body)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, lines);
                Environment.SetEnvironmentVariable("FTDI_DEVICES", path);
                body();
            }
            finally
            {
                // Unsetting the variable in finally keeps the device list from reaching other
                // tests, even when body fails.
                Environment.SetEnvironmentVariable("FTDI_DEVICES", null);
                File.Delete(path);
            }
        }

        static string Enumeration(FT_4232_INTF__NET ft)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is redirected so the enumeration text can be checked; the finally
            // block restores it even if the enumeration throws.
            Console.SetOut(output);
            try
            {
                ft.Console_EnumerationTest();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void SpiChannelTalksAndUartPortIsFound()
        {
            // The first line has no COM port and is the SPI device at index 0; the third ends in
            // latency 5 and is the UART at index 2 on COM9.
            WithDevices("Multy Interface Controller v2 A\tFT7Q1A\t\t16\n" +
                        "Multy Interface Controller v2 B\tFT7Q1B\tCOM8\t16\n" +
                        "Multy Interface Controller v2 C\tFT7Q1C\tCOM9\t5\n", () =>
            {
                var ft = new FT_4232_INTF__NET();
                string text = Enumeration(ft);
                Assert.Contains("Library version 65536", text);
                Assert.Contains("Number of detected devices 3", text);
                Assert.Contains("Device 0:\tMulty Interface Controller v2 A", text);
                Assert.Contains("Device 2:\tMulty Interface Controller v2 C", text);
                Assert.Contains("SPI device was found at index 0.", text);
                Assert.Contains("UART device was found at index 2.", text);
                Assert.Contains("UART COM port COM9.", text);

                ft.SPI_OPEN();
                byte[] request = { 0x12, 0x34, 0x56, 0x78 };
                Assert.Equal(4, ft.SPI_SEND(4, request));
                var reply = new byte[4];
                Assert.Equal(4, ft.SPI_RESV(4, ref reply));
                // The reply equals the request, so here the SPI channel gives back what was sent.
                Assert.Equal(request, reply);

                byte[] second = { 0xA5, 0x5A, 0x0F };
                var response = new byte[3];
                int read = 0;
                ft.SPI_SendRequest_And_ReadResponse(second, 3, ref response, 3, ref read);
                Assert.Equal(3, read);
                Assert.Equal(second, response);

                Assert.Equal("FT7Q1A", ft.SerialNumber());
                Assert.Equal("COM9", ft.Get_UART_COMport_Name());
                ft.SPI_CLOSE();
                // A second close in a row is expected not to throw.
                ft.SPI_CLOSE();

                Assert.Equal(5, Connection_FTDI.getLatency("COM9"));
                // COM3 is not in the list, yet it still reads 16.
                Assert.Equal(16, Connection_FTDI.getLatency("COM3"));
            });
        }

        [Fact]
        public void MissingBoardIsReported()
        {
            WithDevices("USB Serial Converter\tFT0001\tCOM4\t2\n", () =>
            {
                var ft = new FT_4232_INTF__NET();
                // No line carries the board's "A" description, so SPI_OPEN throws with that name
                // in its message.
                Exception ex = Assert.Throws<Exception>(() => ft.SPI_OPEN());
                Assert.StartsWith("Can't open \"Multy Interface Controller v2 A\"", ex.Message);

                string text = Enumeration(ft);
                Assert.Contains("Device 0:\tUSB Serial Converter", text);
                Assert.Contains("SPI device was not found.", text);
                Assert.Contains("UART device was not found.", text);
                Assert.DoesNotContain("UART COM port", text);
            });
        }
    }
}
