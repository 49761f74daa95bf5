using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoardStandIn;
using ObroLin;
using ObroLin.Emulator;
using ObroLin.Parameters;
using Xunit;

namespace Tests
{
    public class BoardTests
    {
        static readonly byte[] ReadPosition = { 0xB0, 0x01, 0xB1 };

        /// <summary>
        /// The bytes followed by their XOR, as encoder frames end.
        /// </summary>
        static byte[] Frame(params byte[] bytes)
        {
            return bytes.Concat(new[] { bytes.Aggregate((a, b) => (byte)(a ^ b)) }).ToArray();
        }

        static byte[] WriteParameter(byte id, byte value)
        {
            return Frame(0xB0, 0x0A, id, 0, 0, 0, value, 0x01);
        }

        /// <summary>
        /// The value most significant byte first, count times.
        /// </summary>
        static byte[] Samples(int value, int count)
        {
            return Enumerable.Repeat(BitConverter.GetBytes(value).Reverse(), count).SelectMany(z => z).ToArray();
        }

        /// <summary>
        /// nanoMIC and BlueBox from StubConnect; ELMO and nanoMICBossa built as Factory builds them,
        /// over the emulator instead of a serial port.
        /// </summary>
        static IMIC_Communication Connect(Factory.MIC_Type kind, NanoMICBoard board)
        {
            switch (kind)
            {
                case Factory.MIC_Type.ELMO:
                    return new ELMO(new Connection_Stub(board.HostEnd, new Connection_Stub_Config("ELMO")));
                case Factory.MIC_Type.nanoMICBossa:
                    return new NanoMICBossa(new Connection_Stub(board.HostEnd, new Connection_Stub_Config("nanoMICBossa")));
            }
            return (IMIC_Communication)Factory.StubConnect(kind, board.HostEnd);
        }

        static NanoMIC ConnectNanoMIC(NanoMICBoard board)
        {
            return (NanoMIC)Factory.StubConnect(Factory.MIC_Type.nanoMIC, board.HostEnd);
        }

        /// <summary>
        /// Job 4: every board carries the encoder's bytes and hands back its bare reply, framed on
        /// the NanoMIC and as they are on the others, directly and through the bridge.
        /// </summary>
        [Theory]
        [InlineData(Factory.MIC_Type.nanoMIC)]
        [InlineData(Factory.MIC_Type.BlueBox)]
        [InlineData(Factory.MIC_Type.ELMO)]
        [InlineData(Factory.MIC_Type.nanoMICBossa)]
        public void EncoderPassThrough_ReturnsTheEncodersBareReply(Factory.MIC_Type kind)
        {
            var board = new NanoMICBoard();
            board.Encoder.Position = 0x01020304;
            var mic = Connect(kind, board);
            var bridge = mic.generateBridge();
            byte[] reply = Frame(0xB0, 0x01, 0x01, 0x02, 0x03, 0x04);
            byte[] direct = new byte[16], bridged = new byte[16], firstThree = new byte[16];

            Assert.Equal(7, mic.EncoderSendWithResponse(ReadPosition, 3, direct, 100, 100));
            Assert.Equal(7, bridge.SendWithResponse(ReadPosition, 3, bridged, 100, 100));
            Assert.Equal(3, mic.EncoderSendWithResponse(ReadPosition, 3, firstThree, 100, 100, 3));
            Assert.Equal(9, mic.EncoderSendWithoutResponse(WriteParameter(0x20, 5), 9, 100));
            Assert.Equal(9, bridge.SendWithOutResponse(WriteParameter(0x21, 6), 9, 100));

            Assert.Equal(reply, direct.Take(7));
            Assert.Equal(reply, bridged.Take(7));
            Assert.Equal(reply.Take(3), firstThree.Take(3));
            Assert.Equal(5, board.Encoder.Parameters[0x20]);
            Assert.Equal(6, board.Encoder.Parameters[0x21]);
            Assert.True(mic.IsEncoderConnected());

            mic.DiscardInBuffer();
            mic.Write(ReadPosition, 3, 100);
            Assert.Equal(BitConverter.ToString(reply), mic.ReadExisting());
            if (kind != Factory.MIC_Type.nanoMIC)
            {
                byte[] two = new byte[2];
                Assert.Equal(2, mic.EncoderSendWithResponse(ReadPosition, 3, two, 100, 100));
                Assert.Equal(reply.Take(2), two);
            }
        }

        /// <summary>
        /// Job 4: PassToEncoder puts the encoder's reply, without the board frame, at the offset
        /// asked; with no encoder attached the NanoMIC says none is connected.
        /// </summary>
        [Fact]
        public void NanoMIC_PassToEncoder_AndIsEncoderConnected()
        {
            var board = new NanoMICBoard();
            board.Encoder.Position = 0x01020304;
            var mic = ConnectNanoMIC(board);
            byte[] received = new byte[16];

            Assert.Equal(7, mic.PassToEncoder(ReadPosition, 3, 100, received, 2, 100));
            Assert.Equal(Frame(0xB0, 0x01, 0x01, 0x02, 0x03, 0x04), received.Skip(2).Take(7));

            board.EncoderAttached = false;
            Assert.False(mic.IsEncoderConnected());
        }

        /// <summary>
        /// Job 4: a board status other than success raises the exception made for it.
        /// </summary>
        [Theory]
        [InlineData(2, typeof(NanoMicTimeoutException))]
        [InlineData(13, typeof(NanoMICDuringAnotherHostChannelReq))]
        [InlineData(99, typeof(NanoMicDefaultException))]
        public void NanoMIC_BoardStatus_RaisesItsException(byte status, Type expected)
        {
            var board = new NanoMICBoard { Status = status };
            var mic = ConnectNanoMIC(board);

            Assert.Throws(expected, () => mic.EncoderSendWithResponse(ReadPosition, 3, new byte[16], 100, 100));
        }

        /// <summary>
        /// Job 5: the position buffers, the single sample and the reference hold what the board
        /// holds, also when the data comes after the header.
        /// </summary>
        [Fact]
        public void PositionData_ReturnsTheBoardsSamplesAndReference()
        {
            var board = new NanoMICBoard { ReferencePosition = 123456789, DataDelay = 30 };
            board.Encoder.Position = -70000;
            var mic = ConnectNanoMIC(board);

            Assert.Equal(12, mic.ReadUUTPositionBuffer(3, out byte[] encoder));
            Assert.Equal(16, mic.ReadUUTAndRefferencePositionBuffer(2, out byte[] uut, out byte[] reference));
            Assert.Equal(4, mic.ReadSingleSample(out byte[] single));

            Assert.Equal(Samples(-70000, 3), encoder);
            Assert.Equal(Samples(-70000, 2), uut);
            Assert.Equal(Samples(123456789, 2), reference);
            Assert.Equal(Samples(-70000, 1), single);
            Assert.Equal(123456789, mic.GetReferencePosition());
        }

        /// <summary>
        /// Job 5: a single sample the board does not allow is refused with its exception.
        /// </summary>
        [Fact]
        public void ReadSingleSample_NotAllowedByTheBoard_Throws()
        {
            var mic = ConnectNanoMIC(new NanoMICBoard { Status = 14 });

            Assert.Throws<NanoMICSingleSampleIsNotAllowed>(() => mic.ReadSingleSample(out byte[] single));
        }

        /// <summary>
        /// Job 6: chunks come until the asked samples came (4 a poll, 10 asked: 3 chunks), with
        /// the reference after each encoder sample in the second form.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ContinuousBuffer_DeliversChunksUntilTheAskedSamplesCame(bool withReference)
        {
            var board = new NanoMICBoard { SamplesPerPoll = 4, ReferencePosition = 9 };
            board.Encoder.Position = 7;
            var mic = ConnectNanoMIC(board);
            var chunks = new BlockingCollection<ContinuousBufferObject>();
            mic.ContinuousBuffer_DataReceived += chunks.Add;

            if (withReference)
            {
                mic.ReadContinuousBufferWithRefAsyc(10, CancellationToken.None);
            }
            else
            {
                mic.ReadContinuousBufferAsyc(10, CancellationToken.None);
            }

            byte[] sample = withReference ? Samples(7, 1).Concat(Samples(9, 1)).ToArray() : Samples(7, 1);
            for (int i = 0; i < 3; i++)
            {
                Assert.True(chunks.TryTake(out ContinuousBufferObject chunk, 2000));
                Assert.Equal(withReference ? NanoMIC.NanoMic_ContinuousBufferMode.ReadContinuousBufferRef : NanoMIC.NanoMic_ContinuousBufferMode.ReadContinuousBuffer, chunk.Mode);
                Assert.Equal(Enumerable.Repeat(sample, 4).SelectMany(z => z), chunk.Data);
            }
            Assert.False(chunks.TryTake(out ContinuousBufferObject more, 200));
        }

        /// <summary>
        /// Job 6: a cancelled token ends the reading before the asked samples came.
        /// </summary>
        [Fact]
        public void ContinuousBuffer_StopsWhenTheTokenIsCancelled()
        {
            var mic = ConnectNanoMIC(new NanoMICBoard());
            var chunks = new BlockingCollection<ContinuousBufferObject>();
            var cancel = new CancellationTokenSource();
            mic.ContinuousBuffer_DataReceived += chunk => { chunks.Add(chunk); cancel.Cancel(); };

            mic.ReadContinuousBufferAsyc(1000, cancel.Token);

            Assert.True(chunks.TryTake(out ContinuousBufferObject first, 2000));
            Assert.False(chunks.TryTake(out ContinuousBufferObject more, 200));
        }

        /// <summary>
        /// Job 6: other calls while the buffer is read get their own replies, and a board error
        /// faults the task the reading returned.
        /// </summary>
        [Fact]
        public void ContinuousBuffer_SharesTheBoardAndReportsItsError()
        {
            var board = new NanoMICBoard { ReferencePosition = 9 };
            var mic = ConnectNanoMIC(board);
            var stop = new ManualResetEventSlim();
            mic.ContinuousBuffer_DataReceived += chunk => { if (stop.IsSet) board.Status = 2; };

            Task reading = mic.ReadContinuousBufferAsyc(int.MaxValue, CancellationToken.None);
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal(9, mic.GetReferencePosition());
            }
            stop.Set();

            var failure = Assert.Throws<AggregateException>(() => reading.Wait(2000));
            Assert.IsType<NanoMicTimeoutException>(failure.InnerException);
        }

        /// <summary>
        /// Job 6: with no handler attached neither form starts.
        /// </summary>
        [Fact]
        public async Task ContinuousBuffer_WithoutHandler_Throws()
        {
            var mic = ConnectNanoMIC(new NanoMICBoard());

            await Assert.ThrowsAsync<ArgumentNullException>(() => mic.ReadContinuousBufferAsyc(10, CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentNullException>(() => mic.ReadContinuousBufferWithRefAsyc(10, CancellationToken.None));
        }

        /// <summary>
        /// Job 7: parameters written in two runs of indices read back, by range and as the whole
        /// table; indices between the runs stay unwritten.
        /// </summary>
        [Fact]
        public void Parameters_ReadBackWhatWasWritten()
        {
            var board = new NanoMICBoard { DataDelay = 30 };
            var mic = ConnectNanoMIC(board);

            mic.WriteParameters(new NanoMicParameters { new NanoMicParameter(5, 50), new NanoMicParameter(1, 10), new NanoMicParameter(2, 20) });
            mic.ApplyChanges();

            Assert.Equal(new[] { 1, 2, 5 }, board.Parameters.Keys.OrderBy(z => z));
            Assert.Equal(5, mic.ReadParameters(5, 1, out NanoMicParameters range));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, range.Select(z => z.Index));
            Assert.Equal(new[] { 10, 20, 0, 0, 50 }, range.Select(z => z.ValueAsInt));
            Assert.Equal(2, mic.ReadParameters(out NanoMicParameters table));
            Assert.Equal(new[] { 10, 20 }, table.Select(z => z.ValueAsInt));
        }

        /// <summary>
        /// Job 7: the same for the non-volatile parameters.
        /// </summary>
        [Fact]
        public void NVMParameters_ReadBackWhatWasWritten()
        {
            var board = new NanoMICBoard { DataDelay = 30 };
            var mic = ConnectNanoMIC(board);

            mic.WriteNVMParameters(new nonVolotileNanoMicParameters { new nonVolotileNanoMicParameter(4, 40), new nonVolotileNanoMicParameter(1, 11), new nonVolotileNanoMicParameter(2, 22) });

            Assert.Equal(new[] { 1, 2, 4 }, board.NVMParameters.Keys.OrderBy(z => z));
            Assert.Empty(board.Parameters);
            Assert.Equal(4, mic.ReadNVMParameters(4, 1, out nonVolotileNanoMicParameters range));
            Assert.Equal(new[] { 1, 2, 3, 4 }, range.Select(z => z.Index));
            Assert.Equal(new[] { 11, 22, 0, 40 }, range.Select(z => z.ValueAsInt));
            Assert.Equal(2, mic.ReadNVMParameters(out nonVolotileNanoMicParameters table));
            Assert.Equal(new[] { 11, 22 }, table.Select(z => z.ValueAsInt));
        }

        /// <summary>
        /// Job 7: encoder power and NCP mode land in the board's mode and power parameters.
        /// </summary>
        [Fact]
        public void EncoderPowerAndNCPMode_SetTheBoardsParameters()
        {
            var board = new NanoMICBoard();
            board.Parameters[(int)NanoMic_Parameters.Global_Mode] = 3;
            var mic = ConnectNanoMIC(board);

            mic.setEncoderPower(0);
            Assert.Equal(0, board.Parameters[(int)NanoMic_Parameters.Encoder1_Power]);
            Assert.Equal(3, board.Parameters[(int)NanoMic_Parameters.Global_Mode]);

            mic.MIC_SetMode_NCP();
            Assert.Equal(1, board.Parameters[(int)NanoMic_Parameters.Encoder1_Power]);
            Assert.Equal(0, board.Parameters[(int)NanoMic_Parameters.Global_Mode]);
        }

        /// <summary>
        /// Job 7: an empty list is refused before anything is sent.
        /// </summary>
        [Fact]
        public void WriteParameters_EmptyList_Throws()
        {
            var mic = ConnectNanoMIC(new NanoMICBoard());

            Assert.Throws<ArgumentException>(() => mic.WriteParameters(new NanoMicParameters()));
            Assert.Throws<ArgumentException>(() => mic.WriteNVMParameters(new nonVolotileNanoMicParameters()));
        }

        /// <summary>
        /// Job 8: after an encoder exchange and a board read, the log holds the Tx and Rx lines of
        /// the kind chosen and none of the other.
        /// </summary>
        [Theory]
        [InlineData(NanoMIC.LoggingOperationTypes.Encoder)]
        [InlineData(NanoMIC.LoggingOperationTypes.NanoMic)]
        public void TrafficLog_HoldsTheLinesOfTheChosenKind(NanoMIC.LoggingOperationTypes kind)
        {
            var mic = ConnectNanoMIC(new NanoMICBoard());
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            string[] encoderLines = { "Tx Buffer: B0-01-B1", "Rx Buffer: B2-00-00-00-09-01-00" };
            string[] boardLines = { "Tx Buffer: B2-00-00-00-05-0C-00-00-00-01", "Rx Buffer: B2-00-00-00-06-0C-00" };
            string[] wanted = kind == NanoMIC.LoggingOperationTypes.Encoder ? encoderLines : boardLines;
            string[] unwanted = kind == NanoMIC.LoggingOperationTypes.Encoder ? boardLines : encoderLines;

            mic.Log_SetFile(path, kind);
            mic.Log_Start();
            mic.EncoderSendWithResponse(ReadPosition, 3, new byte[16], 100, 100);
            mic.ReadSingleSample(out byte[] single);
            mic.Log_Stop();

            // Log_Stop lets the queue finish in the background.
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < 100 && !wanted.All(lines.Contains); i++)
            {
                Thread.Sleep(20);
                lines = File.ReadAllLines(path);
            }
            File.Delete(path);
            Assert.All(wanted, z => Assert.Contains(z, lines));
            Assert.All(unwanted, z => Assert.DoesNotContain(z, lines));
        }

        /// <summary>
        /// Job 8: logging cannot start before a file is set.
        /// </summary>
        [Fact]
        public void Log_StartWithoutFile_Throws()
        {
            var mic = ConnectNanoMIC(new NanoMICBoard());

            Assert.Throws<ArgumentException>(() => mic.Log_Start());
        }
    }
}
