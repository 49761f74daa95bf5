/*
 * Builds an emulated NanoMIC board and sets its encoder's serial number parameter and position. It
 * then connects through the board's host end and prints the firmware version, serial number and
 * position it reads back. It exits with 1 when no encoder answers.
 */
using System;
using BoardStandIn;
using ObroLin;
using QuateTec;

namespace Example
{
    /// <summary>
    /// Connects to an encoder on an emulated NanoMIC board and prints what it read.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            var board = new NanoMICBoard();
            board.Encoder.Parameters[(int)Parameter.SerialNumber] = 1234;
            board.Encoder.Position = 5000;

            // HostEnd is the board's other emulator end, which answers nanoMIC board frames.
            var mic = (NanoMIC)Factory.StubConnect(Factory.MIC_Type.nanoMIC, board.HostEnd);
            var encoder = new BriraTor(mic.generateBridge());
            if (!encoder.Connect__RALROTRA(false))
            {
                Console.WriteLine("No encoder answered.");
                return 1;
            }

            int position;
            encoder.ReadAbsolutePosition(out position);
            Console.WriteLine("Firmware version: {0}", encoder.FirmwareVersion);
            Console.WriteLine("Serial number: {0}", encoder.SerialNumber);
            Console.WriteLine("Absolute position: {0}", position);
            return 0;
        }
    }
}
