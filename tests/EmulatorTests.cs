using System;
using BoardStandIn;
using ObroLin;
using ObroLin.Emulator;
using QuateTec;
using Xunit;

namespace Tests
{
    public class EmulatorTests
    {
        const string EnterNCP = "[B0 13 58 37 25 01 E8]";

        /// <summary>
        /// Job 3: a BlueBox on a lone emulator end gets the scripted reply, or none.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BlueBoxOnScriptedEnd_TellsWhetherTheEncoderAnswers(bool answers)
        {
            var end = new Emulator_Object();
            end.AddCommand(EnterNCP, answers ? CommandsDefaultActions.EnterNCP_OK : CommandsDefaultActions.EnterNCP_Timeout_after_0_bytes);
            var box = (BlueBox)Factory.StubConnect(Factory.MIC_Type.BlueBox, end);

            Assert.Equal(answers, box.IsEncoderConnected());
        }

        /// <summary>
        /// Job 11: Connect reads the encoder one parameter at a time on classic firmware and in one
        /// bulk read on QuadRaw firmware.
        /// </summary>
        [Theory]
        [InlineData(380u)]
        [InlineData(510u)]
        public void Connect_OverNanoMIC_ReadsTheEncodersProperties(uint firmware)
        {
            var board = new NanoMICBoard();
            board.Encoder.FirmwareVersion = firmware;
            board.Encoder.Parameters[(int)Parameter.SerialNumber] = 123456;
            board.Encoder.Parameters[(int)Parameter.Identifier] = 77;
            board.Encoder.Parameters[(int)Parameter.FineECR] = 64;
            var mic = (NanoMIC)Factory.StubConnect(Factory.MIC_Type.nanoMIC, board.HostEnd);
            var encoder = new BriraTor(mic.generateBridge());

            Assert.True(encoder.Connect__RALROTRA(false));

            Assert.Equal(firmware / 100.0, encoder.FirmwareVersion);
            Assert.Equal("000123456", encoder.SerialNumber);
            Assert.Equal(77u, encoder.Identifier);
            Assert.Equal(64u, encoder.FineECR);
        }

        /// <summary>
        /// Job 11: a reply to enter-NCP with a wrong checksum is never taken for the encoder.
        /// </summary>
        [Fact]
        public void Connect_FailsWhenEnterNCPReplyHasWrongChecksum()
        {
            var end = new Emulator_Object();
            end.AddCommand(EnterNCP, CommandsDefaultActions.EnterNCP_WrongChecksum);
            var box = (BlueBox)Factory.StubConnect(Factory.MIC_Type.BlueBox, end);

            Assert.False(new BriraTor(box.generateBridge()).Connect__RALROTRA(false));
        }
    }
}
