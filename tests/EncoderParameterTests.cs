using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BoardStandIn;
using ObroLin;
using QuateTec;
using Xunit;

namespace Tests
{
    public class EncoderParameterTests
    {
        /// <summary>
        /// Job 15: single reads decode the encoder's big-endian words, a write reaches its table and
        /// the cached property reads it back; the derivative angle is refused.
        /// </summary>
        [Fact]
        public void Parameters_OnClassicFirmware_ReadAndWriteThroughToTheCache()
        {
            var board = new NanoMICBoard();
            board.Encoder.Parameters[(int)Parameter.UZP] = 300;
            board.Encoder.Parameters[(int)Parameter.LANLEBEX] = -5;
            var encoder = EncoderTests.Connected(board);

            Assert.True(encoder.ReadParameter(Parameter.UZP, out byte[] answer));
            Assert.Equal(new byte[] { 0x2C, 0x01, 0x00, 0x00 }, answer);
            int value = 0;
            encoder.ReadParameterValue((byte)Parameter.LANLEBEX, ref value);
            Assert.Equal(-5, value);

            Assert.True(encoder.SetParametersToFlashAndRAM(Parameter.CoarseECR, 5));
            Assert.Equal(5, board.Encoder.Parameters[(int)Parameter.CoarseECR]);
            Assert.Equal(5u, encoder.CoarseECR);

            Assert.False(encoder.ReadParameter(Parameter.DERIVATIVE_ANGLE, out answer));
            Assert.Null(answer);

            var board37 = new NanoMICBoard();
            board37.Encoder.FirmwareVersion = 370;
            var encoder37 = EncoderTests.Connected(board37);
            Assert.True(encoder37.SetParametersToFlashAndRAM(Parameter.AmplitudeTreshold, 7));
            Assert.Equal(7, encoder37.CosineTagOffset);
        }

        /// <summary>
        /// Job 15: on QuadRaw firmware (4.2) each burn form writes the table, the cache follows on a
        /// read to RAM (or UpdateRAM), and a name the firmware lacks writes nothing.
        /// </summary>
        [Fact]
        public void QRParameters_BurnEachFormAndReadBackToRAM()
        {
            var board = new NanoMICBoard();
            board.Encoder.FirmwareVersion = 420;
            board.Encoder.Parameters[(int)Parameter.FineECR] = 64;
            var encoder = EncoderTests.Connected(board);

            encoder.QR__Burn_Parameter((byte)Parameter.FineECR, 128u);
            Assert.Equal(128, board.Encoder.Parameters[(int)Parameter.FineECR]);
            Assert.Equal(64u, encoder.FineECR);
            encoder.QR__ReadParametersToRAM(true);
            Assert.Equal(128u, encoder.FineECR);

            encoder.QR__Burn_Parameter((byte)Parameter.UZP, (ushort)0x1234, UpdateRAM: true);
            Assert.Equal(0x1234, board.Encoder.Parameters[(int)Parameter.UZP]);
            Assert.Equal(0x1234u, encoder.UZP);

            encoder.QR__Burn_Parameter("Multiturn_Flags", 3u, out string error);
            Assert.Null(error);
            Assert.Equal(3, board.Encoder.Parameters[0x26]);

            int[] before = (int[])board.Encoder.Parameters.Clone();
            encoder.QR__Burn_Parameter("No_Such_Parameter", 9u, out error);
            Assert.Null(error);
            Assert.Equal(before, board.Encoder.Parameters);

            Assert.Equal(0xFE020401u, new AUTO_CALIBRATION_FLAGS(0xFE020401).Calculate__AUTO_CALIBRATION_FLAGS__Value());
        }

        /// <summary>
        /// Job 16: the multiturn position and counter come back as the stand-in holds them, a reset
        /// clears the counter, and a counter read the multiturn unit does not answer fails.
        /// </summary>
        [Fact]
        public void Multiturn_ReadsPositionAndCounterAndResets()
        {
            var board = new NanoMICBoard();
            board.Encoder.FirmwareVersion = 510;
            board.Encoder.MultiturnPosition = 0x01020304;
            board.Encoder.MultiturnCounter = 258;
            var encoder = EncoderTests.Connected(board);

            Assert.True(encoder.ReadMultiturnNew(out uint position));
            Assert.Equal(0x01020304u, position);
            Assert.True(encoder.MtGetCounter(out int counter));
            Assert.Equal(258, counter);

            Assert.True(encoder.MtReset());
            Assert.Equal(0, board.Encoder.MultiturnCounter);

            board.Encoder.MultiturnUnitAttached = false;
            Assert.False(encoder.MtGetCounter(out counter));
            Assert.Equal(-1, counter);
        }

        /// <summary>
        /// Job 18: the customer dump is named after the encoder and, decrypted, holds its values; a
        /// dump cut short does not decrypt.
        /// </summary>
        [Fact]
        public void CustomerDump_WritesTheEncodersValuesEncrypted()
        {
            var board = new NanoMICBoard();
            board.Encoder.Parameters[(int)Parameter.SerialNumber] = 4321;
            board.Encoder.Parameters[(int)Parameter.Identifier] = 12;
            board.Encoder.Parameters[(int)Parameter.FineECR] = 64;
            var encoder = EncoderTests.Connected(board);
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                new EncoderDump(encoder).Create_Customer_Dump(folder);

                string file = Assert.Single(Directory.GetFiles(folder));
                Assert.StartsWith("000004321_12__", Path.GetFileName(file));
                Assert.EndsWith(".dmp", file);
                byte[] encrypted = File.ReadAllBytes(file);
                string[] lines = Encoding.UTF8.GetString(Decryptor.Decrypt_Data(encrypted)).Split('\n');
                Assert.Equal("SerialNumber\t000004321", lines[0]);
                Assert.Equal("Identifier\t12", lines[1]);
                Assert.Equal("FirmwareVersion\t" + 3.8, lines[2]);
                Assert.Contains("FineECR\t64", lines);

                Assert.ThrowsAny<CryptographicException>(() => Decryptor.Decrypt_Data(encrypted.Take(encrypted.Length - 1).ToArray()));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
