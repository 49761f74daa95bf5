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
            return SpinWait.SpinUntil(() => { Thread.Sleep(100); return condition(); }, 8000);
        }

        [Fact]
        public void AutoConnectAll_FindsTheListedBoards()
        {
            Environment.SetEnvironmentVariable("PNP_DEVICES", null);
            Assert.Empty(SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All)));

            string pnp = Path.GetTempFileName();
            File.WriteAllLines(pnp, new[]
            {
                "USB\\VID_03EB&PID_2404\\1\tUSB\\VID_03EB&PID_2404\\1\tnanoMIC (COM31)",
                "FTDIBUS\\VID_0403+PID_6001+A1\tFTDIBUS\\VID_0403+PID_6001+A1\\0000\tUSB Serial Port (COM32)",
            });
            Environment.SetEnvironmentVariable("PNP_DEVICES", pnp);
            try
            {
                Assert.True(Eventually(() => SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All)).Count == 2));
                var boards = SerialBoards(Factory.AutoConnectAll(Factory.MIC_Type.All));
                Assert.IsType<NanoMIC>(boards["COM31"]);
                Assert.IsType<BlueBox>(boards["COM32"]);
                foreach (var board in boards.Values)
                    Factory.RemoveCommunicationItem(board);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PNP_DEVICES", null);
                File.Delete(pnp);
            }
        }
    }
}
