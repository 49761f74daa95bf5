using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObroLin;
using Xunit;

// Factory's board list, its USB monitor and PNP_DEVICES belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UsbTests
    {
        /// <summary>
        /// The serial boards Factory holds, by port; StubConnect's boards have no port.
        /// </summary>
        static Dictionary<string, IMIC_Communication> SerialBoards(IEnumerable<IMIC_Communication> boards)
        {
            return boards.Where(b => b.GetConfig() is Connection_SerialPort_Config)
                .ToDictionary(b => ((Connection_SerialPort_Config)b.GetConfig()).SerialPortName);
        }

        /// <summary>
        /// Waits for the USB monitor, which reads the PnP file every 2 seconds.
        /// </summary>
        static bool Eventually(Func<bool> condition)
        {
            // The 100 ms sleep keeps the spin from busy-looping. The 8 s limit covers about four
            // polls of the monitor.
            return SpinWait.SpinUntil(() => { Thread.Sleep(100); return condition(); }, 8000);
        }

        /// <summary>
        /// Points PNP_DEVICES at a file of these PnP lines (DeviceID, PNPDeviceID, Caption); each
        /// line has its own PNPDeviceID, as the monitor drops an arrival whose id it knows.
        /// </summary>
        static string ListPnP(params string[] lines)
        {
            string pnp = Path.GetTempFileName();
            // For example, "VID_03EB&PID_2404 nanoMIC (COM31)" becomes DeviceID and Caption as
            // given, with PNPDeviceID "USB\VID_03EB&PID_2404\nanoMIC\(COM31)".
            File.WriteAllLines(pnp, lines.Select(l => l + "\tUSB\\" + l.Replace(' ', '\\') + "\t" + l));
            Environment.SetEnvironmentVariable("PNP_DEVICES", pnp);
            return pnp;
        }

        static void UnlistPnP(string pnp)
        {
            Environment.SetEnvironmentVariable("PNP_DEVICES", null);
            File.Delete(pnp);
        }

        /// <summary>
        /// Empties the PnP file and waits until the hot-plug path, with no DeviceRemoved
        /// subscriber, has taken these boards off Factory's list, so that the monitor no longer
        /// lists them for the next search.
        /// </summary>
        static void Unplug(string pnp, IEnumerable<IMIC_Communication> boards)
        {
            File.WriteAllText(pnp, "");
            // ReferenceEquals is used because boards on the same port compare Equal, as the
            // look-alike test shows.
            Assert.True(Eventually(() => !Factory.AutoConnectAll(Factory.MIC_Type.All).Any(b => boards.Any(x => ReferenceEquals(x, b)))));
        }

        static string Port(IMIC_Communication board) => ((Connection_SerialPort_Config)board.GetConfig()).SerialPortName;

        [Fact]
        public void AutoConnect_FindsTheListedBoardsOfEachFamilyOnce()
        {
            // With no PnP file, serial boards left over from earlier tests must already be gone.
            Environment.SetEnvironmentVariable("PNP_DEVICES", null);
            Assert.Empty(SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All)));

            string pnp = ListPnP("VID_03EB&PID_2404 nanoMIC (COM31)", "VID_0403&PID_6001 BlueBox (COM32)",
                "VID_0403&PID_6015 ELMO (COM33)", "VID_03EB&PID_6124 Bossa (COM34)",
                "VID_0403&PID_6011 FT4232 (COM35)", "VID_1234&PID_5678 Adapter (COM36)");
            try
            {
                NanoMIC nanoMIC = null;
                // The monitor sees the new file only at its next poll, so the first search has to
                // wait.
                Assert.True(Eventually(() => (nanoMIC = (NanoMIC)Factory.AutoConnectFirst(Factory.MIC_Type.nanoMIC)) != null));
                Assert.Equal("COM31", Port(nanoMIC));
                Assert.Equal("COM33", Port((ELMO)Factory.AutoConnectFirst(Factory.MIC_Type.ELMO)));
                Assert.Equal("COM34", Port((NanoMICBossa)Factory.AutoConnectFirst(Factory.MIC_Type.nanoMICBossa)));

                var boards = SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All));
                // The FT4232 entry gives no serial board, while the unrecognised adapter at COM36
                // is listed as a BlueBox.
                Assert.Equal(new[] { "COM31", "COM32", "COM33", "COM34", "COM36" }, boards.Keys.OrderBy(k => k));
                Assert.IsType<BlueBox>(boards["COM32"]);
                Assert.IsType<BlueBox>(boards["COM36"]);
                // A second search returns the same five boards, with no duplicates.
                Assert.Equal(5, SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All)).Count);
                Unplug(pnp, boards.Values);
            }
            finally
            {
                UnlistPnP(pnp);
            }
        }

        [Fact]
        public void DisposingALookAlike_LeavesTheListedBoard()
        {
            string pnp = ListPnP("VID_0403&PID_6001 BlueBox (COM43)");
            try
            {
                IMIC_Communication listed = null;
                Assert.True(Eventually(() => SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All)).TryGetValue("COM43", out listed)));
                var lookAlike = new BlueBox(new Connection_SerialPort(new Connection_SerialPort_Config("COM43")));
                // The look-alike is Equal but is another object. Disposing it must not take the
                // listed board off the list.
                Assert.Equal(listed, lookAlike);
                lookAlike.Dispose();
                // Same instance, not just an equal one.
                Assert.Same(listed, SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All))["COM43"]);
                Unplug(pnp, new[] { listed });
            }
            finally
            {
                UnlistPnP(pnp);
            }
        }

        [Fact]
        public void NanoMICSearch_SkipsAnEntryWithNoCOMPort()
        {
            // The entry whose caption has no "(COMnn)" must be skipped. Only COM62 counts.
            string pnp = ListPnP("VID_03EB&PID_2404 USB Composite Device", "VID_03EB&PID_2404 nanoMIC (COM62)");
            try
            {
                Func<List<IMIC_Communication>> nanoMICs = () => Factory.AutoConnectAll(Factory.MIC_Type.nanoMIC)
                    .Where(b => b is NanoMIC && b.GetConfig() is Connection_SerialPort_Config).ToList();
                Assert.True(Eventually(() => nanoMICs().Count > 0));
                Assert.Equal(new[] { "COM62" }, nanoMICs().Select(Port));
                Unplug(pnp, nanoMICs());
            }
            finally
            {
                UnlistPnP(pnp);
            }
        }

        [Fact]
        public void DeviceAddedAndRemoved_FollowTheBoardsThatComeAndGo()
        {
            // No PnP file, so the only arrival the handlers see is COM51.
            Environment.SetEnvironmentVariable("PNP_DEVICES", null);
            Factory.AutoConnectAll(Factory.MIC_Type.All);
            IMIC_Communication added = null, removed = null;
            Factory.USBChangedHandler onAdded = (s, board) => added = board;
            Factory.USBChangedHandler onRemoved = (s, board) => removed = board;
            Factory.DeviceAdded += onAdded;
            Factory.DeviceRemoved += onRemoved;
            string pnp = ListPnP("VID_03EB&PID_2404 nanoMIC (COM51)");
            try
            {
                Assert.True(Eventually(() => added != null));
                Assert.IsType<NanoMIC>(added);
                Assert.Equal("COM51", Port(added));

                // Emptying the file is the unplug, seen at the monitor's next poll.
                File.WriteAllText(pnp, "");
                Assert.True(Eventually(() => removed != null));
                Assert.Same(added, removed);
                // A removed board is flagged as disconnected and is no longer returned by a
                // search.
                Assert.True(removed.USBDisconnected());
                Assert.DoesNotContain(removed, Factory.AutoConnectAll(Factory.MIC_Type.All));
            }
            finally
            {
                Factory.DeviceAdded -= onAdded;
                Factory.DeviceRemoved -= onRemoved;
                UnlistPnP(pnp);
            }
        }

        [Fact]
        public void SerialConfig_IsReadAndWrittenByName()
        {
            Connection_Config config = new Connection_SerialPort_Config("COM7");
            Assert.Equal("COM7", config.getParamValueIfExist("SerialPortName"));
            Assert.True(config.setParamValueIfExist("BaudRate", 115200));
            Assert.Equal(115200, config.getParamValueIfExist("BaudRate"));
            // A value of the wrong type is refused and the setting is left as it was.
            Assert.False(config.setParamValueIfExist("BaudRate", "fast"));
            Assert.False(config.setParamValueIfExist("Speed", 1));
            // An unknown name reads as false.
            Assert.Equal(false, config.getParamValueIfExist("Speed"));
            Assert.Contains("ReadTimeout_BetweenPackages", config.getParamNames());
        }

        [Fact]
        public void SerialPort_ThatCannotOpen_KeepsTheErrorAndReadsAsDisconnected()
        {
            // A port name no system has, so Open fails.
            var connection = new Connection_SerialPort(new Connection_SerialPort_Config("/dev/ttyNoSuchPort"));
            Assert.False(connection.OpenConnection());
            Assert.NotNull(connection.getLastError());
            Assert.False(connection.isAlive());
            // The failed open left Port null, so I/O throws USBDisconnectedException rather than
            // an I/O error.
            Assert.Throws<USBDisconnectedException>(() => connection.Read(new byte[8], 0, 100));
            Assert.Throws<USBDisconnectedException>(() => connection.Write(new byte[] { 0xB0 }, 1, 100));
        }
    }
}
