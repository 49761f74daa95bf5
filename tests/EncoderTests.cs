using System;
using BoardStandIn;
using ObroLin;
using QuateTec;
using Xunit;

namespace Tests
{
    public class EncoderTests
    {
        static NanoMICBoard Board(uint firmware, uint revision = 0)
        {
            var board = new NanoMICBoard();
            board.Encoder.FirmwareVersion = firmware;
            board.Encoder.Revision = revision;
            return board;
        }

        static BriraTor Encoder(NanoMICBoard board)
        {
            var mic = (NanoMIC)Factory.StubConnect(Factory.MIC_Type.nanoMIC, board.HostEnd);
            return new BriraTor(mic.generateBridge());
        }

        /// <summary>
        /// The encoder on the board stand-in, connected as a caller connects it.
        /// </summary>
        internal static BriraTor Connected(NanoMICBoard board)
        {
            var encoder = Encoder(board);
            Assert.True(encoder.Connect__RALROTRA(false));
            return encoder;
        }

        /// <summary>
        /// Job 12: each live reading gives back what the encoder holds, decoded with its sign.
        /// </summary>
        [Fact]
        public void LiveReadings_GiveBackWhatTheEncoderHolds()
        {
            var board = Board(380);
            var encoder = Connected(board);
            var e = board.Encoder;
            e.Position = -123456;
            e.ElectricAngle = -2;
            e.Sine = -300;
            e.Cosine = 450;
            e.Tacho = -77;
            e.Temperature = -5;
            e.Vref = 2500;
            e.Vcc = 50000;

            Assert.True(encoder.ReadAbsolutePosition(out int position));
            Assert.Equal(-123456, position);
            Assert.True(encoder.ReadElectricAngle(out int angle));
            Assert.Equal(-2, angle);
            Assert.True(encoder.ReadAnalogChannels(out int sine, out int cosine));
            Assert.Equal((-300, 450), (sine, cosine));
            Assert.True(encoder.ReadTacho(out int tacho));
            Assert.Equal(-77, tacho);
            double temperature = 0;
            Assert.True(encoder.ReadTemperature(ref temperature));
            Assert.Equal(-5.0, temperature);
            Assert.True(encoder.ReadVrefAndVcc(out double vref, out double vcc));
            Assert.Equal((2500.0, 50000.0), (vref, vcc));
            encoder.QR__EEE_Read(out short eeeSine, out short eeeCosine, out uint ap, out uint flags);
            Assert.Equal(((short)-300, (short)450, unchecked((uint)-123456), 0u), (eeeSine, eeeCosine, ap, flags));
        }

        /// <summary>
        /// Job 12: the CPLD version is read only on firmware before 4 with the 3.8.5 functions;
        /// elsewhere, like the analog tag channels outside 3.23 to 3.40, it is refused unasked.
        /// </summary>
        [Theory]
        [InlineData(380u, 5u, true)]
        [InlineData(380u, 0u, false)]
        [InlineData(510u, 0u, false)]
        public void CPLDVersionAndAnalogTags_OnlyOnTheFirmwareThatHasThem(uint firmware, uint revision, bool hasCPLD)
        {
            var board = Board(firmware, revision);
            var encoder = Connected(board);
            board.Encoder.CPLDVersion = 0x01020304;
            board.Encoder.Sine = 12;
            board.Encoder.Cosine = 34;

            Assert.Equal(hasCPLD ? 0x01020304 : (int?)null, encoder.Get__CPLD_version());
            Assert.False(encoder.ReadAnalogChannelsTag(out int sineTag, out int cosineTag));
            Assert.Equal((-1, -1), (sineTag, cosineTag));
        }

        /// <summary>
        /// Job 12: firmware 3.3 has the analog tag channels. Connect stops at its debug trap for
        /// firmware before 3.8 (a MessageBox, which throws here without a display), after the
        /// version was read.
        /// </summary>
        [Fact]
        public void AnalogTags_AreReadOnFirmware33()
        {
            var board = Board(330);
            board.Encoder.Sine = -12;
            board.Encoder.Cosine = 34;
            var encoder = Encoder(board);
            Assert.ThrowsAny<Exception>(() => encoder.Connect__RALROTRA(false));

            Assert.True(encoder.ReadAnalogChannelsTag(out int sineTag, out int cosineTag));
            Assert.Equal((-12, 34), (sineTag, cosineTag));
        }

        /// <summary>
        /// Job 13: the error read sets the flags and the sticky occurred-flags; reset clears the
        /// encoder's flags; the last-time flags stay until their own reset.
        /// </summary>
        [Fact]
        public void Errors_AreReadResetAndRemembered()
        {
            var board = Board(380);
            var encoder = Connected(board);
            board.Encoder.ErrorFlags = 0x020080;

            Assert.True(encoder.ReadErrorAndUpdateTheErrorFlagsProperty());
            Assert.Equal(0x020080u, encoder.ErrorFlags);
            Assert.Equal(0x020080u, encoder.ErrorFlags__Occured_LastTime);

            Assert.True(encoder.ResetError());
            Assert.Equal(0u, board.Encoder.ErrorFlags);
            Assert.True(encoder.ReadErrorAndUpdateTheErrorFlagsProperty());
            Assert.Equal(0u, encoder.ErrorFlags);
            Assert.Equal(0x020080u, encoder.ErrorFlags__Occured_LastTime);

            encoder.Reset_ErrorFlags__Occured_LastTime();
            Assert.Equal(0u, encoder.ErrorFlags__Occured_LastTime);
            Assert.Equal(0x020080u, encoder.ErrorFlags__Occured_FromBegin);
        }

        /// <summary>
        /// Job 13: a reading answered by the error frame fails, keeps the flags and resets the
        /// encoder's error.
        /// </summary>
        [Fact]
        public void Errors_AnErrorReplyToAReadingIsKeptAndReset()
        {
            var board = Board(380);
            var encoder = Connected(board);
            board.Encoder.ErrorFlags = 0x000200;

            Assert.False(encoder.ReadTacho(out int tacho));
            Assert.Equal(0x000200u, encoder.ErrorFlags);
            Assert.Equal(0x000200u, encoder.ErrorFlags__Occured_LastTime);
            Assert.Equal(0u, board.Encoder.ErrorFlags);
        }

        /// <summary>
        /// Job 14: the mode commands move CurrentMode; medium needs the tri-speed mode.
        /// </summary>
        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void ChangeMode_CurrentModeFollows_MediumOnlyInTriSpeedMode(int triSpeed, bool mediumTaken)
        {
            var board = Board(380);
            board.Encoder.Parameters[(int)Parameter.TriSpeedMode] = triSpeed;
            var encoder = Connected(board);

            Assert.True(encoder.ChangeToCoarse());
            Assert.Equal("Coarse", encoder.CurrentMode);
            Assert.Equal(mediumTaken, encoder.ChangeToMedium());
            Assert.Equal(mediumTaken ? "Medium" : "Coarse", encoder.CurrentMode);
            Assert.True(encoder.ChangeToFine());
            Assert.Equal("Fine", encoder.CurrentMode);
        }

        /// <summary>
        /// Job 14: the commands are each acknowledged; a potentiometer channel outside 0 to 2 is
        /// refused before sending (with a MessageBox, which throws here without a display).
        /// </summary>
        [Fact]
        public void Commands_AreAcknowledged()
        {
            var board = Board(380);
            var encoder = Connected(board);
            board.Encoder.NMIndex = 1234;

            Assert.True(encoder.EnterNCPMode(TimeSpan.FromSeconds(1)));
            Assert.True(encoder.SetPermissionLevel(2));
            Assert.True(encoder.ServiceMode(ServiceModeOptions.BITErrorMaskDisable));
            Assert.False(encoder.BITErrorMaskEnabled);
            Assert.True(encoder.ServiceMode(ServiceModeOptions.BITErrorMaskEnable));
            Assert.True(encoder.BITErrorMaskEnabled);
            board.Encoder.Parameters[(int)Parameter.Identifier] = 77;
            Assert.True(encoder.ServiceMode(ServiceModeOptions.SaveOffsetsAndLANLEBEXToBackUpMemory));
            Assert.Equal(77u, encoder.Identifier);
            Assert.True(encoder.NMAlgorithm(out int index));
            Assert.Equal(1234, index);
            Assert.True(encoder.RestoreFactoryDefaults());
            Assert.True(encoder.EnterBurningMode());
            Assert.True(encoder.CleanEEPROM());
            Assert.True(encoder.SpecialSoftwareReset_Only_QQQQQ(out CommandStatus status, out string message, out uint flags));
            Assert.Equal(CommandStatus.Succeed, status);
            Assert.True(encoder.Potentiometer_ChangeAnalogAmplitude(2, 1));

            Assert.ThrowsAny<Exception>(() => encoder.Potentiometer_ChangeAnalogAmplitude(3, 1));
        }

        /// <summary>
        /// Job 14: the potentiometer resolution is read on QuadRaw 5.3; 5.0 needs revision 2.
        /// </summary>
        [Theory]
        [InlineData(530u, 0u, true)]
        [InlineData(500u, 1u, false)]
        public void PotentiometerResolution_OnTheQuadRawFirmwareThatHasIt(uint firmware, uint revision, bool supported)
        {
            var board = Board(firmware, revision);
            var encoder = Connected(board);
            board.Encoder.PotentiometerResolution = 64;
            board.Encoder.PotentiometerStep = 4;

            Assert.Equal(supported ? (byte?)64 : null, encoder.QuadRaw__ReadPotentiometerResolution(out byte step));
            Assert.Equal(supported ? 4 : 1, step);
        }
    }
}
