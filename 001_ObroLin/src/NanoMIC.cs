/*
 * Drives a NanoMIC unit over an IConnectionType link with a framed binary protocol, and also
 * carries raw encoder traffic through it. Frames built by NanoMicCommandHaeder start with 0xB2, a
 * 4-byte big-endian length and a command byte, and each reply is read as a 7-byte header holding a
 * status byte, followed by the payload; all multi-byte fields are big-endian. Every device
 * operation takes AccessLockOgject, writes one frame, reads the header, turns a non-success status
 * into an exception through ExceptionsFactory, then reads and unpacks the rest of the payload.
 * Parameter writes go out in index groups and are followed by ApplyChanges in setEncoderPower and
 * IsEncoderConnected, and continuous reads reset the device buffers before a background task polls
 * them and raises ContinuousBuffer_DataReceived. When logging is on, each step is queued on a
 * TaskQueue that appends lines to one file.
 */
using ObroLin.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TaskQueue;

namespace ObroLin
{
    /// <summary>
    /// Holds the static frame builder, the logging state and the last continuous-read task; every
    /// exchange with the link is serialised on AccessLockOgject so request and reply frames of
    /// different calls never interleave.
    /// </summary>
    public class NanoMIC : IMIC_Communication
    {
        /// <summary>
        /// Knows the byte layout of the protocol: the SizeInByts_ fields give the width of each
        /// frame field, the generate methods build request frames from them, and parseHeader
        /// returns a new instance whose Value_ fields hold one decoded reply header.
        /// </summary>
        internal class NanoMicCommandHaeder
        {
            /// <summary>
            /// Field widths in bytes. generateCommand sizes frames from them, and parseHeader uses
            /// them for its length check and for Value_DataLength, though it reads the header at
            /// fixed indices 0 to 6. With these values a request header is 1 + 4 + 1 = 6 bytes and
            /// a reply header 7 bytes.
            /// </summary>
            public int SizeInByts_MICTypeCommand = 1;
            public int SizeInByts_Length = 4;
            public int SizeInByts_Command = 1;
            /// <summary>
            /// Width of the timeout and byte-count prefixes that generateWriteCommand puts in front
            /// of a pass-through payload, 4 bytes together.
            /// </summary>
            public int SizeInByts_TimeOut = 2;
            public int SizeInByts_RecievedStatus = 1;
            public int SizeInByts_MaxBytesToRead = 2;


            /// <summary>
            /// Decoded reply fields, filled only by parseHeader; on an instance used to build
            /// frames they stay zero.
            /// </summary>
            public int Value_MICTypeCommand;
            public int Value_Length;
            /// <summary>
            /// Payload bytes after the 7-byte header. The length field counts the command and
            /// status bytes, so both are taken off: a reply with length 14 carries 12 payload
            /// bytes.
            /// </summary>
            public int Value_DataLength;
            public int Value_Command;
            public int Value_RecievedStatus;
            /// <summary>
            /// Plain casts of the raw bytes; a byte with no matching member yields an unnamed enum
            /// value, not an error, and it then compares unequal to HOST_NCP_SUCCESS.
            /// </summary>
            public NanoMic_Commands Value_CommandType { get { return (NanoMic_Commands)Value_Command; } }
            public NanoMic_ReturnStatus Value_Status { get { return (NanoMic_ReturnStatus)Value_RecievedStatus; } }

            /// <summary>
            ///  [-- MICTypeCommand - 1byte --][------------------ Length_4_Bytes --------------]
            ///     0xB2                          [Payload Length +1(for command byte)]
            ///  [--------------------Any Command(1byte) + Payload -------------------]
            /// </summary>
            /// <param name="Command"></param>
            /// <param name="Payload"></param>
            /// <returns></returns>
            internal byte[] generateWriteCommand(NanoMic_Commands Command, byte[] Payload, int PayloadLength, int Timeout, int BytesToRead)
            {
                // The inner payload is the encoder bytes behind a 2-byte timeout and a 2-byte byte
                // count, so it is 4 bytes longer than PayloadLength, and it then goes through
                // generateCommand as an ordinary payload. With 3 encoder bytes, a timeout of 500
                // and BytesToRead 0 it is 01 F4 00 00 plus the 3 bytes, and the whole frame is 6 +
                // 7 = 13 bytes with a length field of 8.
                byte[] CommandtoSend = new byte[PayloadLength + SizeInByts_TimeOut + SizeInByts_MaxBytesToRead];

                // The cast keeps only the low 16 bits, so timeouts up to 65535 go out as the same
                // unsigned value and larger ones wrap; the reverse puts the high byte first.
                byte[] TempByte = BitConverter.GetBytes((short)Timeout); //Create an 2 bytes representation of 16bit unsigned int
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(TempByte);
                TempByte.CopyTo(CommandtoSend, 0);


                // Same 16-bit big-endian encoding for the largest reply the encoder may send, 0
                // when the shorter overload is used.
                TempByte = BitConverter.GetBytes((short)BytesToRead); //Create an 2 bytes representation of 16bit unsigned int
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(TempByte);
                TempByte.CopyTo(CommandtoSend, 2);

                // Copies only PayloadLength bytes from the front of Payload, so the caller's array
                // may be longer than the data.
                Buffer.BlockCopy(Payload, 0, CommandtoSend, SizeInByts_TimeOut + SizeInByts_MaxBytesToRead, PayloadLength);

                // The wrapped payload becomes the data of a normal frame, so its length field
                // counts the prefix, the encoder bytes and the command byte.
                return generateCommand(Command, CommandtoSend, CommandtoSend.Length);
            }
            /// <summary>
            /// Sends 0 as the byte count; EncoderSendWithoutResponse, PassToEncoder and the first
            /// EncoderSendWithResponse overload all come through here.
            /// </summary>
            internal byte[] generateWriteCommand(NanoMic_Commands Command, byte[] Payload, int PayloadLength, int Timeout)
            {
                return generateWriteCommand(Command, Payload, PayloadLength, Timeout, 0);
            }
            /// <summary>
            /// Builds a request frame: 0xB2, the big-endian length of command byte plus payload,
            /// the command byte, then PayloadLength bytes of Payload. ApplyChanges, with no
            /// payload, yields the 6 bytes B2 00 00 00 01 06; a 4-byte payload gives a 10-byte
            /// frame whose length field reads 5.
            /// </summary>
            internal byte[] generateCommand(NanoMic_Commands Command, byte[] Payload, int PayloadLength)
            {
                int arrayIndex = 0;
                // Six header bytes plus the payload in one array, so each request goes out through
                // a single Write call.
                byte[] CommandtoSend = new byte[SizeInByts_MICTypeCommand + SizeInByts_Length + SizeInByts_Command + PayloadLength];

                // Every frame this method builds starts with this constant byte; parseHeader
                // stores the first byte of a reply without checking it.
                CommandtoSend[arrayIndex++] = 0xB2; //Add MicTypeCommand byte

                // The length counts the command byte but not the leading byte or the length field
                // itself; GetBytes gives host order, so on little-endian machines the bytes are
                // reversed to send the high byte first.
                byte[] TempByte = BitConverter.GetBytes(PayloadLength + SizeInByts_Command); //Create an 4 bytes representation of 32bit signed int
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(TempByte);
                TempByte.CopyTo(CommandtoSend, arrayIndex);
                arrayIndex += TempByte.Length;

                //Add payload
                CommandtoSend[arrayIndex++] = (byte)Command;
                Buffer.BlockCopy(Payload, 0, CommandtoSend, arrayIndex, PayloadLength);

                return CommandtoSend;
            }

            /// <summary>
            /// [--MICTypeCommand--][--------Length-----][--Value_Command--][--Value_Status--] [---------------Payload----------]
            ///     0xB2                           [-----(2+n)-----]         [------1-------] [--Number of return values x 4----]
            /// </summary>
            /// <param name="Header"></param>
            public NanoMicCommandHaeder parseHeader(byte[] Header)
            {
                // Checks the array's length, not how many bytes were actually read, and returns
                // null only when the array itself is shorter than 7; callers that use this
                // overload compare the received count with 7 first.
                if (Header.Length < SizeInByts_MICTypeCommand + SizeInByts_Length + SizeInByts_Command + SizeInByts_RecievedStatus)
                    return null;

                NanoMicCommandHaeder deviceHeader = new NanoMicCommandHaeder();

                deviceHeader.Value_MICTypeCommand = Header[0];

                // Bytes 1 to 4 hold the big-endian length, reversed into host order before
                // ToInt32; 00 00 00 0E reads as 14.
                byte[] TempBytes = new byte[] { Header[1], Header[2], Header[3], Header[4] };
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(TempBytes);
                deviceHeader.Value_Length = BitConverter.ToInt32(TempBytes, 0);
                deviceHeader.Value_DataLength = deviceHeader.Value_Length - SizeInByts_Command - SizeInByts_RecievedStatus;

                // The command byte and the status sit at fixed offsets 5 and 6, right after the
                // 4-byte length.
                deviceHeader.Value_Command = Header[5];
                deviceHeader.Value_RecievedStatus = Header[6];
                return deviceHeader;
            }

            /// <summary>
            /// As parseHeader, but a reply shorter than the 7-byte header raises
            /// EncoderPartialReadException instead of being read as zeros.
            /// </summary>
            internal NanoMicCommandHaeder parseHeader(byte[] Header, int ReceivedBytes)
            {
                if (ReceivedBytes < 7)
                {
                    // The message lists only the bytes that did arrive, so a 3-byte reply shows
                    // three hex pairs rather than the whole buffer.
                    throw new EncoderPartialReadException(string.Format("EncoderPartialReadException(Bytes Received: {0}, {1})", ReceivedBytes, BitConverter.ToString(Header, 0, ReceivedBytes)));
                }
                return parseHeader(Header);
            }

            /// <summary>
            /// One-line summary used by the "Parsed Header" log entries, giving each field in
            /// decimal or by enum name and again in hex.
            /// </summary>
            public override string ToString()
            {
                return $"Device Command: (0x{Value_MICTypeCommand.ToString("X")})" +
                    $" \t Response Length: {Value_Length} (0x{Value_Length.ToString("X")})" +
                    $" \t CommandType: {Value_CommandType} (0x{((int)Value_CommandType).ToString("X")})" +
                    $" \t Status:{Value_Status} (0x{((int)Value_Status).ToString("X")})";
            }
        }


        /// <summary>
        /// Values run from 0 upward in declaration order and are matched against the status byte at
        /// offset 6; only HOST_NCP_SUCCESS (0) lets a caller go on, any other value is passed to
        /// ExceptionsFactory.GenerateFromStatus and the result thrown.
        /// </summary>
        internal enum NanoMic_ReturnStatus : int
        {
            HOST_NCP_SUCCESS,
            HOST_NCP_ERROR_STATUS_COMMAND_TOO_LONG,
            HOST_NCP_ERROR_STATUS_TIMEOUT,
            HOST_NCP_ERROR_STATUS_RX_TX_BUSY,
            HOST_NCP_ERROR_STATUS_ILLEGAL_ADDRESS,
            HOST_NCP_ERROR_STATUS_WRONG_LENGTH,
            HOST_NCP_ERROR_STATUS_UNKNOWN_REQUEST,
            HOST_NCP_ERROR_STATUS_TOO_MUCH_SAMPLES,
            HOST_NCP_ERROR_STATUS_ILLEGAL_PARAMETER_VALUE,
            HOST_NCP_ERROR_STATUS_NCP_IS_DISABLED,
            HOST_NCP_ERROR_STATUS_TOO_MANY_PARAMETERS_TO_READ,
            HOST_NCP_ERROR_STATUS_CONTINUOUS_BUFFER_OVERFLOW,
            HOST_NCP_ERROR_STATUS_JUMP_TO_BOOTLOADER_ERROR,
            HOST_NCP_ERROR_STATUS_DURING_ANOTHER_HOST_CHANNEL_REQ,
            HOST_NCP_ERROR_STATUS_SINGLE_SAMPLE_IS_NOT_ALLOWED
        }
        /// <summary>
        /// Each value is the command byte generateCommand writes at offset 5 of a request;
        /// parseHeader reads the reply byte at the same offset into Value_Command.
        /// </summary>
        internal enum NanoMic_Commands : int
        {
            PassToEncoder = 0x01,
            ReadUUTPositionBuffer = 0x02,
            ReadUUTAndReferencePositionBuffer = 0x03,
            WriteParameters = 0x04,
            ReadParameters = 0x05,
            ApplyChanges = 0x06,
            ReadContinuousBuffer = 0x07,
            GetReferencePosition = 0x08,
            JumpToBootloader = 0x09,
            WriteNVMParameters = 0x0A,
            ReadNVMParameters = 0x0B,
            ReadSingleSample = 0x0C
        }
        /// <summary>
        /// One-byte payload sent with the ReadContinuousBuffer command: 0x00 in
        /// ContinuousBuffer_ResetBuffers, 0x01 and 0x02 in the two polling loops. The mode also
        /// travels in each ContinuousBufferObject, so a handler can tell a 4-byte-per-sample chunk
        /// from an 8-byte one.
        /// </summary>
        public enum NanoMic_ContinuousBufferMode : int
        {
            ResetBuffers = 0x00,
            ReadContinuousBuffer = 0x01,
            ReadContinuousBufferRef = 0x02
        }


        /// <summary>
        /// Static, so all instances share one builder and each constructor replaces it with a new
        /// one; the pass-through methods use only its size fields, while the other methods create
        /// their own header objects.
        /// </summary>
        private static NanoMicCommandHaeder CommandBuilder;
        /// <summary>
        /// The task from the most recent ReadContinuousBufferAsyc or
        /// ReadContinuousBufferWithRefAsyc call, the same object that call returns.
        /// </summary>
        private Task ReadContinuousBufferTask;

        /// <summary>
        /// Used as bit flags: Log_Command writes a line only when its type shares a bit with the
        /// type given to Log_SetFile, so a value of 3 cast to this enum would log both kinds.
        /// </summary>
        public enum LoggingOperationTypes
        {
            NanoMic=1,
            Encoder=2
        }
        /// <summary>
        /// File that WriteToFile appends to; set by Log_SetFile and required to be non-blank by
        /// Log_Start.
        /// </summary>
        private string logPath;
        /// <summary>
        /// Master switch behind IsLogging; set only by Log_Start and cleared by Log_Stop.
        /// </summary>
        private bool toLog = false;
        /// <summary>
        /// Set together with logPath in Log_SetFile; its default there is NanoMic, which drops
        /// Encoder lines.
        /// </summary>
        private LoggingOperationTypes logType;



        /// <summary>
        /// The connection is kept for the object's lifetime and disposed in Dispose.
        /// </summary>
        internal NanoMIC(IConnectionType ConnectionObject)
        {
            this.ConnectionObject = ConnectionObject;
            CommandBuilder = new NanoMicCommandHaeder();
        }
        /// <summary>
        /// The finalizer runs Dispose under the access lock; Dispose then suppresses any further
        /// finalization.
        /// </summary>
        ~NanoMIC()
        {
            lock (AccessLockOgject)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Stops the log queue first (Log_Finalize is async void, so Dispose does not wait for it),
        /// then closes the connection and unregisters from Factory under the lock, which makes
        /// Dispose wait for any exchange already holding it. It ends by forcing a garbage
        /// collection.
        /// </summary>
        public override void Dispose()
        {
            Log_Finalize();
            lock (AccessLockOgject)
            {
                ConnectionObject.Dispose();
                Factory.RemoveCommunicationItem(this);
            }
            GC.SuppressFinalize(this);
            GC.Collect();
        }

        /// <summary>
        /// Sends encoder bytes inside a PassToEncoder frame and returns the encoder's reply,
        /// stripped of the 7-byte header, in ReadArray. ReadTimeout goes into the frame as the
        /// device-side timeout and the host waits 10% longer for the header. The receive buffer is
        /// ReadArray.Length + 7 bytes, so ReadArray needs room for the whole reply payload.
        /// </summary>
        public override int EncoderSendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout)
        {
            try
            {
                // Held for the whole exchange so another thread cannot write a frame between this
                // request and its reply.
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tEncoderSendWithResponse {new string('-', 50)}", LoggingOperationTypes.Encoder);
                    }

                    //prepare command to be passed to encoder
                    byte[] Data2Send = CommandBuilder.generateWriteCommand(NanoMic_Commands.PassToEncoder, WriteArray, WriteLength, ReadTimeout);
                    // The frame wraps WriteArray with ReadTimeout as device timeout and 0 as byte
                    // count; ReadTimeout is also the host write timeout here.
                    Write(Data2Send, Data2Send.Length, ReadTimeout);

                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(WriteArray, 0, WriteLength)), LoggingOperationTypes.Encoder);
                    }

                    //try to read header
                    byte[] ReceivedData = new byte[ReadArray.Length + 7];
                    // The extra 10% lets the device's own timeout run out and its reply arrive
                    // before the host gives up; 500 ms becomes 550 ms.
                    int ExtendedReadTimeout = Convert.ToInt32(Convert.ToDouble(ReadTimeout) * 1.1);
                    // Asks for the 7 header bytes on their own first, since their length field
                    // tells how much payload follows.
                    int ReceivedBytes = Read(ReceivedData, 0, 7, ExtendedReadTimeout);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.Encoder);
                    }


                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        // Zero bytes with a recorded connection error means the link itself
                        // failed, so that error is rethrown; zero bytes without one fall through
                        // to the partial-read check below.
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    // Fewer than 7 bytes cannot be parsed, including 0 bytes with no connection
                    // error; this message shows the count and the whole buffer.
                    if (ReceivedBytes < 7)
                    {
                        throw new EncoderPartialReadException(string.Format("EncoderPartialReadException(Bytes Received: {0}, {1})", ReceivedBytes, BitConverter.ToString(ReceivedData)));
                    }

                    // The count check above ensures 7 received header bytes, so the one-argument
                    // parseHeader is enough here.
                    NanoMicCommandHaeder deviceHeader = CommandBuilder.parseHeader(ReceivedData);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    // A non-success status ends the call before any payload is read.
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    // Bytes past the header that came with the first read count toward the
                    // payload; this stays 0 when exactly the 7 requested bytes came.
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    // Reads into the buffer after the bytes already received until
                    // Value_DataLength is reached; each read gets 50 ms, and a read that returns
                    // nothing throws, so a stalled reply fails instead of looping. A 12-byte
                    // payload arriving as 8 and then 4 bytes takes two passes.
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        // Asks only for the bytes still missing, so the read never runs past the
                        // announced payload.
                        int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, deviceHeader.Value_DataLength - BytesReceived, 50);

                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }

                    // Copies only the payload, without the header, and its length is the return
                    // value.
                    Buffer.BlockCopy(ReceivedData, 7, ReadArray, 0, BytesReceived);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Stripped Data", BitConverter.ToString(ReadArray, 0, BytesReceived)), LoggingOperationTypes.NanoMic);
                    }
                    return BytesReceived;
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged; the finally block still writes the separator line.
                throw;
            }
            finally
            {
                // An empty line separates this exchange from the next in the log, whether it
                // succeeded or failed.
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }
        /// <summary>
        /// Same exchange as the overload above, except that MaxBytestoRead is sent to the device as
        /// the byte count and also sizes the receive buffer, so ReadArray needs room for up to
        /// MaxBytestoRead bytes rather than for its own length.
        /// </summary>
        public override int EncoderSendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout, int MaxBytestoRead)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tEncoderSendWithResponse {new string('-', 50)}", LoggingOperationTypes.Encoder);
                    }

                    //prepare command to be passed to encoder
                    byte[] Data2Send = CommandBuilder.generateWriteCommand(NanoMic_Commands.PassToEncoder, WriteArray, WriteLength, ReadTimeout, MaxBytestoRead);
                    // The frame carries MaxBytestoRead in its 2-byte count, so only its low 16
                    // bits reach the device.
                    Write(Data2Send, Data2Send.Length, ReadTimeout);

                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(WriteArray, 0, WriteLength)), LoggingOperationTypes.Encoder);
                    }

                    //try to read header
                    byte[] ReceivedData = new byte[MaxBytestoRead + 7];
                    int ExtendedReadTimeout = Convert.ToInt32(Convert.ToDouble(ReadTimeout) * 1.1);
                    int ReceivedBytes = Read(ReceivedData, 0, 7, ExtendedReadTimeout);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.Encoder);
                    }


                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    if (ReceivedBytes < 7)
                    {
                        throw new EncoderPartialReadException(string.Format("EncoderPartialReadException(Bytes Received: {0}, {1})", ReceivedBytes, BitConverter.ToString(ReceivedData)));
                    }

                    NanoMicCommandHaeder deviceHeader = CommandBuilder.parseHeader(ReceivedData);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        // As above, each remainder read asks for the missing bytes and gets 50 ms.
                        int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, deviceHeader.Value_DataLength - BytesReceived, 50);

                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }

                    Buffer.BlockCopy(ReceivedData, 7, ReadArray, 0, BytesReceived);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Stripped Data", BitConverter.ToString(ReadArray, 0, BytesReceived)), LoggingOperationTypes.NanoMic);
                    }
                    return BytesReceived;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }
        /// <summary>
        /// Sends encoder bytes whose reply is not wanted: the frame carries a device timeout of 1
        /// ms and a byte count of 0. The reply header is still read and checked, so its bytes are
        /// consumed before the next exchange. Returns the number of encoder bytes written, and a
        /// TimeoutException counts as the expected outcome rather than an error.
        /// </summary>
        public override int EncoderSendWithoutResponse(byte[] WriteArray, int WriteLength, int WriteTimeout)
        {
            lock (AccessLockOgject)
            {
                // Declared before the try so the TimeoutException handler can still return the
                // write count.
                int Return = 0;

                try
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tEncoderSendWithoutResponse {new string('-', 50)}", LoggingOperationTypes.Encoder);
                    }

                    byte[] ReceivedData = new byte[1000];

                    //prepare command to be passed to encoder
                    byte[] Data2Send = CommandBuilder.generateWriteCommand(NanoMic_Commands.PassToEncoder, WriteArray, WriteLength, 1);
                    // The host write timeout is fixed at 50 ms here; WriteTimeout is used for the
                    // read instead.
                    int BytesSend = Write(Data2Send, Data2Send.Length, 50);
                    // The frame adds 10 bytes around the encoder data (1 + 4 + 1 header, 2
                    // timeout, 2 count), which are taken off a successful write: 16 bytes written
                    // for 6 encoder bytes return 6. A write of 0 bytes returns 0.
                    Return = BytesSend > 0 ? BytesSend - (Data2Send.Length - WriteLength) : 0;


                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(WriteArray, 0, WriteLength)), LoggingOperationTypes.Encoder);
                    }


                    //try to read header
                    byte[] ReceivedDataTemp = new byte[ReceivedData.Length + 7];
                    // This read has no byte count, so header and payload may come in one piece;
                    // WriteTimeout bounds the wait.
                    int ReceivedBytes = Read(ReceivedDataTemp, 0, WriteTimeout);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedDataTemp, 0, ReceivedBytes)), LoggingOperationTypes.Encoder);
                    }


                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }
                    if (ReceivedBytes < 7)
                    {
                        throw new EncoderPartialReadException(string.Format("EncoderPartialReadException(Bytes Received: {0}, {1})", ReceivedBytes, BitConverter.ToString(ReceivedDataTemp)));
                    }

                    NanoMicCommandHaeder deviceHeader = CommandBuilder.parseHeader(ReceivedDataTemp);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        // Each remainder read gets 50 ms and continues after the bytes already
                        // received.
                        int NumberOfBytesReceived = Read(ReceivedDataTemp, BytesReceived + 7, 50);

                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }

                    Buffer.BlockCopy(ReceivedDataTemp, 7, ReceivedData, 0, BytesReceived);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Stripped Data", BitConverter.ToString(ReceivedData, 0, BytesReceived)), LoggingOperationTypes.NanoMic);
                    }
                    return Return;
                }
                catch (TimeoutException)
                {
                    // A timeout anywhere in the exchange is logged as expected and the write count
                    // returned, which is still 0 if the timeout came before the write finished.
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}", "Expected TimeoutException."), LoggingOperationTypes.Encoder);
                    }
                    return Return;
                }
                catch (Exception E)
                {
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.Encoder);
                    }
                    // Every other failure, including a non-success status, is logged and rethrown.
                    throw;
                }
                finally
                {
                    if (IsLogging)
                    {
                        Log_Command("", LoggingOperationTypes.NanoMic);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the EncoderBridge for this instance once and returns the same object on later
        /// calls.
        /// </summary>
        public override IEncoderBridge generateBridge()
        {
            if (EncoderBridge == null)
            {
                EncoderBridge = new EncoderBridge(this);
            }
            return EncoderBridge;
        }
        public override void DisconnectBridge()
        {
            //DISCONNECT DEVICE IS FORBIDDEN HERE!!! THIS BRIDGE RESSOURCE IS USED BY EACH NanoMIC instance, and other services of this instance like Upload parameters, or operate LASER.
        }
        /// <summary>
        /// Makes sure the bridge exists and reopens the connection only when isAliveBridge reports
        /// it down; returns true whenever OpenConnection does not throw.
        /// </summary>
        public override bool ReconnectBridge()
        {
            generateBridge();
            if (!isAliveBridge())
            {
                ConnectionObject.OpenConnection();
            }

            return true;
        }
        /// <summary>
        /// False when there is no connection object; otherwise the result of isAlive, which the
        /// &amp;&amp; only calls when ConnectionObject is set.
        /// </summary>
        public override bool isAliveBridge()
        {
            return (ConnectionObject != null && isAlive());
        }

        /// <summary>
        /// Passes data to the encoder and reads its response.
        /// </summary>
        /// <param name="SnedData"></param>
        /// <param name="SnedLength"></param>
        /// <param name="SendTimeout"></param>
        /// <param name="ReceiveData"></param>
        /// <param name="ReceiveOffset"></param>
        /// <param name="ReceiveTimeout"></param>
        /// <returns></returns>
        public int PassToEncoder(byte[] SnedData, int SnedLength, int SendTimeout, byte[] ReceiveData, int ReceiveOffset, int ReceiveTimeout)
        {
            // Differs from EncoderSendWithResponse in its timeouts and target: SendTimeout is both
            // the device timeout in the frame and the host write timeout, the reply reads use
            // ReceiveTimeout, and the payload lands at ReceiveOffset in ReceiveData. Returns the
            // payload length.
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tPassToEncoder {new string('-', 50)}", LoggingOperationTypes.Encoder);
                    }

                    byte[] Data2Send = CommandBuilder.generateWriteCommand(NanoMic_Commands.PassToEncoder, SnedData, SnedLength, SendTimeout);
                    int Result = Write(Data2Send, Data2Send.Length, SendTimeout);

                    int BytesSend = Result > 0 ? Result - (Data2Send.Length - SnedLength) : 0;   // abducting (WriteCommandHeader.Length - WriteLength) because it effects the NanoMIC behevior.

                    // BytesSend limits the Tx log to the encoder bytes that went out.
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(SnedData, 0, BytesSend)), LoggingOperationTypes.Encoder);
                    }
                    //try to read header
                    byte[] ReceivedData = new byte[ReceiveData.Length + 7];
                    // The whole reply is read in one call without a byte count, so header and
                    // payload may come together; the count check below needs only the first 7.
                    int ReceivedBytes = Read(ReceivedData, 0, ReceiveTimeout);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.Encoder);
                    }


                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    if (ReceivedBytes < 7)
                    {
                        throw new EncoderPartialReadException(string.Format("EncoderPartialReadException(Bytes Received: {0}, {1})", ReceivedBytes, BitConverter.ToString(ReceivedData)));
                    }

                    NanoMicCommandHaeder deviceHeader = CommandBuilder.parseHeader(ReceivedData);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        // Remainder reads here use the caller's ReceiveTimeout rather than a fixed
                        // 50 ms.
                        int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, ReceiveTimeout);

                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }

                    // The payload is copied at ReceiveOffset, so ReceiveData needs ReceiveOffset +
                    // BytesReceived bytes, while the temporary buffer is sized from
                    // ReceiveData.Length alone.
                    Buffer.BlockCopy(ReceivedData, 7, ReceiveData, ReceiveOffset, BytesReceived);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Stripped Data", BitConverter.ToString(ReceiveData, 0, BytesReceived)), LoggingOperationTypes.NanoMic);
                    }
                    return BytesReceived;
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.Encoder);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }

        }
        /// <summary>
        /// Asks for NumberOfSamples UUT positions and returns the raw payload, counted at 4 bytes
        /// per sample, in a new EncoderData array sized to what arrived; the return value is that
        /// byte count.
        /// </summary>
        public int ReadUUTPositionBuffer(int NumberOfSamples, out byte[] EncoderData)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tReadUUTPositionBuffer({NumberOfSamples}) {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    // Four bytes per sample: 1000 samples expect 4000 payload bytes and a
                    // 4007-byte reply.
                    int ExpctedNumberOfBytes = NumberOfSamples * 4;
                    if (IsLogging)
                    {
                        Log_Command($"Number of data Bytes expected on receive = {ExpctedNumberOfBytes + 7}", LoggingOperationTypes.NanoMic);
                    }

                    // The sample count is the whole payload, a 4-byte big-endian int; 100 goes out
                    // as 00 00 00 64.
                    byte[] NumberOfSamplesData = BitConverter.GetBytes(NumberOfSamples); //Create an 4 bytes representation of 32bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(NumberOfSamplesData);

                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    // A fresh header object is used instead of the shared CommandBuilder; both
                    // build the same frame.
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadUUTPositionBuffer, NumberOfSamplesData, NumberOfSamplesData.Length);

                    // Fixed 500 ms write timeout; the frame is 10 bytes whatever the sample count.
                    Write(CommandtoSend, CommandtoSend.Length, 500);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }

                    byte[] ReceivedData = new byte[ExpctedNumberOfBytes + 7];
                    // Adds 0.005 ms per expected byte on top of 500 ms, rounded up: 4000 bytes add
                    // 20 ms for a 520 ms wait.
                    int DataReceivedTimeouts = (int)Math.Ceiling(ExpctedNumberOfBytes * 0.005);
                    // Reads only the header first; the same timeout is reused for every remainder
                    // read below.
                    int ReceivedBytes = Read(ReceivedData, 0, 7, 500 + DataReceivedTimeouts);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }

                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    // The two-argument parseHeader throws EncoderPartialReadException when fewer
                    // than 7 bytes came, which also covers 0 bytes with no connection error.
                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    // Remainder reads have no byte count and continue after the bytes already
                    // received, each with the same timeout as the header.
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, 500 + DataReceivedTimeouts);

                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }

                    // Sized by what was read, so a reply announcing fewer samples than asked
                    // yields a shorter array.
                    EncoderData = new byte[BytesReceived];
                    Buffer.BlockCopy(ReceivedData, 7, EncoderData, 0, BytesReceived);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Stripped Data", BitConverter.ToString(EncoderData, 0, BytesReceived)), LoggingOperationTypes.NanoMic);
                    }
                    return BytesReceived;
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }
        /// <summary>
        /// Like ReadUUTPositionBuffer, but each sample has a UUT and a reference value, 8 bytes in
        /// all; the payload is split in two halves, the first into EncoderData and the second into
        /// ReferenceData.
        /// </summary>
        public int ReadUUTAndRefferencePositionBuffer(int NumberOfSamples, out byte[] EncoderData, out byte[] ReferenceData)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tReadUUTAndRefferencePositionBuffer({NumberOfSamples}) {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    // Eight bytes per sample: 1000 samples expect 8000 payload bytes.
                    int ExpctedNumberOfBytes = NumberOfSamples * 8;
                    if (IsLogging)
                    {
                        Log_Command($"Number of data Bytes expected on receive = {ExpctedNumberOfBytes + 7}", LoggingOperationTypes.NanoMic);
                    }

                    byte[] NumberOfSamplesData = BitConverter.GetBytes(NumberOfSamples); //Create an 4 bytes representation of 32bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(NumberOfSamplesData);

                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadUUTAndReferencePositionBuffer, NumberOfSamplesData, NumberOfSamplesData.Length);

                    Write(CommandtoSend, CommandtoSend.Length, 500);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }

                    byte[] ReceivedData = new byte[ExpctedNumberOfBytes + 7];
                    // A wider margin than ReadUUTPositionBuffer, 0.02 ms per byte: 8000 bytes add
                    // 160 ms for a 660 ms wait.
                    int DataReceivedTimeouts = (int)Math.Ceiling(ExpctedNumberOfBytes * 0.02);
                    int ReceivedBytes = Read(ReceivedData, 0, 7, 500 + DataReceivedTimeouts);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }

                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, 500 + DataReceivedTimeouts);
                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }
                    // The halves come from the length the header announced, so the code treats the
                    // payload as all UUT values followed by all reference values, not as pairs. A
                    // 16-byte payload gives 8 bytes each, taken from buffer bytes 7 to 14 and 15
                    // to 22.
                    int bytesPerChannel = deviceHeader.Value_DataLength / 2;
                    EncoderData = new byte[bytesPerChannel];
                    ReferenceData = new byte[bytesPerChannel];

                    Buffer.BlockCopy(ReceivedData, 7, EncoderData, 0, bytesPerChannel);
                    Buffer.BlockCopy(ReceivedData, 7 + bytesPerChannel, ReferenceData, 0, bytesPerChannel);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "EncoderData", BitConverter.ToString(EncoderData, 0, bytesPerChannel)), LoggingOperationTypes.NanoMic);
                        Log_Command(String.Format("{0}: {1}", "ReferenceData", BitConverter.ToString(ReferenceData, 0, bytesPerChannel)), LoggingOperationTypes.NanoMic);
                    }
                    return BytesReceived;
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }

        /// <summary>
        /// Writes volatile parameters in groups, one frame and one checked reply per group; it does
        /// not send ApplyChanges, which setEncoderPower sends after it.
        /// </summary>
        public void WriteParameters(NanoMicParameters Parameters)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    // Both buffers are cleared first so bytes left over from an earlier exchange
                    // are not read as the reply to the first group.
                    DiscardOutBuffer();
                    DiscardInBuffer();

                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tWriteParameters {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    // Each group is sent with only its first index, so values in a group are
                    // placed by position after that index.
                    List<NanoMicParameters> paramsGrp = Parameters.SplitIntoWritebleGroupsByIndex();

                    // A null or empty group list is rejected before anything is sent.
                    if (paramsGrp == null || paramsGrp.Count == 0)
                        throw new ArgumentException("Parameters list is enpty");
                    if (IsLogging)
                    {
                        Log_Command(String.Format("Splitting parameters to {0} groups", paramsGrp.Count), LoggingOperationTypes.NanoMic);
                    }

                    foreach (var grp in paramsGrp)
                    {
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t Group #({0}) \t Size({1}) : ", paramsGrp.IndexOf(grp), grp.Count), LoggingOperationTypes.NanoMic);
                        }
                        // Payload is a 2-byte count, a 2-byte first index, then one 4-byte
                        // big-endian value per parameter. Three parameters from index 0x10 give 00
                        // 03 00 10 plus 12 value bytes, 16 bytes in all, in a 22-byte frame.
                        byte[] PayloadData = new byte[4 + grp.Count * 4];

                        //Add data size
                        byte[] TempByte = BitConverter.GetBytes((short)grp.Count); //Create an 2 bytes representation of 16bit signed int
                        // Only the low 16 bits of the count and of the first index are sent.
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(TempByte);
                        TempByte.CopyTo(PayloadData, 0);

                        //Add first parameter index
                        byte[] FirstParamIndex = BitConverter.GetBytes((short)grp[0].Index); //Create an 2 bytes representation of 16bit signed int
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(FirstParamIndex);
                        FirstParamIndex.CopyTo(PayloadData, 2);

                        //Add params
                        for (int i = 0; i < grp.Count; i++)
                        {
                            // ValueAsInt goes out as a signed 32-bit value, high byte first.
                            byte[] paramValue = BitConverter.GetBytes(grp[i].ValueAsInt);

                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(paramValue);
                            // Value i starts after the 4 bytes of count and index, at byte 4 + 4i.
                            paramValue.CopyTo(PayloadData, 4 + 4 * i);

                            if (IsLogging)
                            {
                                Log_Command(String.Format("\t\tParam #{0}: {1} (0x{2})  value: {3}", i, grp[i].Description, ((short)grp[i].Index).ToString("X"), grp[i].ValueAsInt), LoggingOperationTypes.NanoMic);
                            }
                        }


                        //actual write to device
                        NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                        byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.WriteParameters, PayloadData, PayloadData.Length);
                        // 1000 ms write timeout per group.
                        int bytesSend = Write(CommandtoSend, CommandtoSend.Length, 1000);
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t\t{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                        }
                        // A short write is retried once with the whole frame; a second short write
                        // throws and the remaining groups are not sent.
                        if (bytesSend != CommandtoSend.Length)
                        {
                            bytesSend = Write(CommandtoSend, CommandtoSend.Length, 1000);
                            if (bytesSend != CommandtoSend.Length)
                            {
                                throw new Exception("Failed writting message Exception: [sent: " + bytesSend + "/" + CommandtoSend.Length + "]");
                            }
                        }

                        //try read the response
                        byte[] ReceivedData = new byte[(grp.Count * 4) + 7];
                        // The buffer leaves 4 bytes per parameter after the header, but only the
                        // 7-byte header is parsed and checked.
                        int recievedBytes = Read(ReceivedData, 0, 1000);
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t\t{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, recievedBytes)), LoggingOperationTypes.NanoMic);
                        }

                        // if Bytes received =0... either timeout occoured(InvalidOperationException), or the socket/stream were closed.
                        if (recievedBytes == 0)
                        {
                            // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                            Exception E = this.ConnectionObject.getLastError();
                            if (E != null)
                            {
                                throw E;
                            }
                        }
                        //parse the response and check if valid.
                        NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, recievedBytes);
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t\t{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                        }
                        // A failing group throws at once, so groups sent before it stay written
                        // while later ones are skipped.
                        if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                        {
                            throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                        }

                    }
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }

        /// <summary>
        /// Same group protocol as WriteParameters for the non-volatile set, with the
        /// WriteNVMParameters command, 500 ms timeouts and no retry: any short write throws at
        /// once.
        /// </summary>
        public void WriteNVMParameters(nonVolotileNanoMicParameters Parameters)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    DiscardOutBuffer();
                    DiscardInBuffer();

                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tWriteParameters {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    List<nonVolotileNanoMicParameters> paramsGrp = Parameters.SplitIntoWritebleGroupsByIndex();

                    if (paramsGrp == null || paramsGrp.Count == 0)
                        throw new ArgumentException("Parameters list is enpty");
                    if (IsLogging)
                    {
                        Log_Command(String.Format("Splitting parameters to {0} groups", paramsGrp.Count), LoggingOperationTypes.NanoMic);
                    }

                    foreach (var grp in paramsGrp)
                    {
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t Group #({0}) \t Size({1}) : ", paramsGrp.IndexOf(grp), grp.Count), LoggingOperationTypes.NanoMic);
                        }
                        byte[] PayloadData = new byte[4 + grp.Count * 4];

                        //Add data size
                        byte[] TempByte = BitConverter.GetBytes((short)grp.Count); //Create an 2 bytes representation of 16bit signed int
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(TempByte);
                        TempByte.CopyTo(PayloadData, 0);

                        //Add first parameter index
                        byte[] FirstParamIndex = BitConverter.GetBytes((short)grp[0].Index); //Create an 2 bytes representation of 16bit signed int
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(FirstParamIndex);
                        FirstParamIndex.CopyTo(PayloadData, 2);

                        //Add params
                        for (int i = 0; i < grp.Count; i++)
                        {
                            byte[] paramValue = BitConverter.GetBytes(grp[i].ValueAsInt);

                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(paramValue);
                            paramValue.CopyTo(PayloadData, 4 + 4 * i);

                            if (IsLogging)
                            {
                                Log_Command(String.Format("\t\tParam #{0}: {1} (0x{2})  value: {3}", i, grp[i].Description, ((short)grp[i].Index).ToString("X"), grp[i].ValueAsInt), LoggingOperationTypes.NanoMic);
                            }
                        }


                        //actual write to device
                        NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                        byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.WriteNVMParameters, PayloadData, PayloadData.Length);
                        int bytesSend = Write(CommandtoSend, CommandtoSend.Length, 500);
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t\t{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                        }
                        if (bytesSend != CommandtoSend.Length)
                        {
                            throw new Exception("Failed writting message Exception: [sent: " + bytesSend + "/" + CommandtoSend.Length + "]");
                        }


                        //try read the response
                        byte[] ReceivedData = new byte[(grp.Count * 4) + 7];
                        int recievedBytes = Read(ReceivedData, 0, 500);
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t\t{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, recievedBytes)), LoggingOperationTypes.NanoMic);
                        }

                        // if Bytes received =0... either timeout occoured(InvalidOperationException), or the socket/stream were closed.
                        if (recievedBytes == 0)
                        {
                            // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                            Exception E = this.ConnectionObject.getLastError();
                            if (E != null)
                            {
                                throw E;
                            }
                        }
                        //parse the response and check if valid.
                        NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, recievedBytes);
                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t\t{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                        }
                        if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                        {
                            throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                        }

                    }
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }


        public int ReadParameters(out NanoMicParameters Parameters)
        {
            // Enum.GetValues counts declared members, not their values, so this reads as many
            // parameters as NanoMic_Parameters has members, starting at index 1.
            int numberOfParams = Enum.GetValues(typeof(ObroLin.Parameters.NanoMic_Parameters)).Length;
            return ReadParameters(numberOfParams, 1, out Parameters);
        }
        /// <summary>
        /// Reads NumberOfParametersToRead consecutive parameters from IndexOfFirstParameter and
        /// builds a NanoMicParameters from the reply, giving value i the index
        /// IndexOfFirstParameter + i; returns how many were added.
        /// </summary>
        public int ReadParameters(int NumberOfParametersToRead, int IndexOfFirstParameter, out NanoMicParameters Parameters)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tReadParameters({NumberOfParametersToRead},{((short)IndexOfFirstParameter).ToString("X")}) {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    Parameters = null;
                    // Four bytes per parameter: reading 10 expects a 47-byte reply.
                    int ExpctedNumberOfBytes = NumberOfParametersToRead * 4;
                    if (IsLogging)
                    {
                        Log_Command($"Number of data Bytes expected on receive = {ExpctedNumberOfBytes + 7}", LoggingOperationTypes.NanoMic);
                    }

                    // The request payload is only a 2-byte count and a 2-byte first index,
                    // big-endian: 10 parameters from index 1 send 00 0A 00 01.
                    byte[] ParamsData = new byte[4];

                    //Add data size
                    byte[] TempByte = BitConverter.GetBytes((short)NumberOfParametersToRead); //Create an 2 bytes representation of 16bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(TempByte);
                    TempByte.CopyTo(ParamsData, 0);

                    //Add first parameter index
                    byte[] FirstParamIndex = BitConverter.GetBytes((short)IndexOfFirstParameter); //Create an 2 bytes representation of 16bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(FirstParamIndex);
                    FirstParamIndex.CopyTo(ParamsData, 2);


                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadParameters, ParamsData, ParamsData.Length);
                    Write(CommandtoSend, CommandtoSend.Length, 500);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }

                    byte[] ReceivedData = new byte[ExpctedNumberOfBytes + 7];
                    // Reads until the whole reply came, or no byte came for 100 ms.
                    int ReceivedBytes = Read(ReceivedData, 0, ReceivedData.Length, 100);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("\t\t{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }


                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }
                    // Throws EncoderPartialReadException when fewer than 7 bytes came.
                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("\t\t{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    Parameters = new NanoMicParameters();

                    // The number of values comes from the header's length, not from the count
                    // requested, so a reply with fewer values yields fewer parameters.
                    for (int i = 0; i < (deviceHeader.Value_DataLength / 4); i++)
                    {
                        byte[] TempBytes = new byte[4];
                        // Value i sits at byte 7 + 4i and is reversed into host order before
                        // ToInt32; 00 00 01 2C reads as 300.
                        Array.Copy(ReceivedData, 7 + (i * 4), TempBytes, 0, 4);

                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(TempBytes);

                        int intValue = BitConverter.ToInt32(TempBytes, 0);

                        // The index comes from position, since the reply carries only values.
                        NanoMicParameter param = new NanoMicParameter(IndexOfFirstParameter + i, intValue);
                        Parameters.Add(param);

                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t Param #{0}: {1} (0x{2}) = {3} (0x{4})", i, param.Description, ((short)param.Index).ToString("X"), param.ValueAsInt, param.ValueAsInt.ToString("X")), LoggingOperationTypes.NanoMic);
                        }
                    }

                    // Parameters was created just above, so this returns the number of values
                    // parsed.
                    return (Parameters == null) ? 0 : Parameters.Count;
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }
        /// <summary>
        /// Reads every parameter that non_Volotile_NanoMic_Parameters defines, starting at index 1.
        /// </summary>
        public int ReadNVMParameters(out nonVolotileNanoMicParameters Parameters)
        {
            int numberOfParams = Enum.GetValues(typeof(ObroLin.Parameters.non_Volotile_NanoMic_Parameters)).Length;
            return ReadNVMParameters(numberOfParams, 1, out Parameters);
        }
        /// <summary>
        /// Same exchange as ReadParameters(int, int, out) with the ReadNVMParameters command,
        /// filling a nonVolotileNanoMicParameters instead.
        /// </summary>
        public int ReadNVMParameters(int NumberOfParametersToRead, int IndexOfFirstParameter, out nonVolotileNanoMicParameters Parameters)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tReadParameters({NumberOfParametersToRead},{((short)IndexOfFirstParameter).ToString("X")}) {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    Parameters = null;
                    int ExpctedNumberOfBytes = NumberOfParametersToRead * 4;
                    if (IsLogging)
                    {
                        Log_Command($"Number of data Bytes expected on receive = {ExpctedNumberOfBytes + 7}", LoggingOperationTypes.NanoMic);
                    }

                    byte[] ParamsData = new byte[4];

                    //Add data size
                    byte[] TempByte = BitConverter.GetBytes((short)NumberOfParametersToRead); //Create an 2 bytes representation of 16bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(TempByte);
                    TempByte.CopyTo(ParamsData, 0);

                    //Add first parameter index
                    byte[] FirstParamIndex = BitConverter.GetBytes((short)IndexOfFirstParameter); //Create an 2 bytes representation of 16bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(FirstParamIndex);
                    FirstParamIndex.CopyTo(ParamsData, 2);


                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadNVMParameters, ParamsData, ParamsData.Length);
                    Write(CommandtoSend, CommandtoSend.Length, 500);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }

                    byte[] ReceivedData = new byte[ExpctedNumberOfBytes + 7];
                    // One read sized for the header plus 4 bytes per parameter, with a 100 ms
                    // timeout.
                    int ReceivedBytes = Read(ReceivedData, 0, ReceivedData.Length, 100);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("\t\t{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }


                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }
                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("\t\t{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    Parameters = new nonVolotileNanoMicParameters();

                    for (int i = 0; i < (deviceHeader.Value_DataLength / 4); i++)
                    {
                        byte[] TempBytes = new byte[4];
                        Array.Copy(ReceivedData, 7 + (i * 4), TempBytes, 0, 4);

                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(TempBytes);

                        int intValue = BitConverter.ToInt32(TempBytes, 0);

                        nonVolotileNanoMicParameter param = new nonVolotileNanoMicParameter(IndexOfFirstParameter + i, intValue);
                        Parameters.Add(param);

                        if (IsLogging)
                        {
                            Log_Command(String.Format("\t Param #{0}: {1} (0x{2}) = {3} (0x{4})", i, param.Description, ((short)param.Index).ToString("X"), param.ValueAsInt, param.ValueAsInt.ToString("X")), LoggingOperationTypes.NanoMic);
                        }
                    }

                    return (Parameters == null) ? 0 : Parameters.Count;
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }

        /// <summary>
        /// Sends the command with no payload, the 6-byte frame B2 00 00 00 01 06, and waits up to 2
        /// s for the status reply; WriteParameters and MIC_SetMode_NCP never send it themselves.
        /// </summary>
        public void ApplyChanges()
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}\t{1} {2}", DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff"), "ApplyChanges", new string('-', 50)), LoggingOperationTypes.NanoMic);
                    }

                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ApplyChanges, new byte[] { }, 0);


                    Write(CommandtoSend, CommandtoSend.Length, 1000);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }
                    // Only a header is expected, so the buffer is exactly 7 bytes.
                    byte[] ReceivedData = new byte[7];
                    int ReceivedBytes = Read(ReceivedData, 0, 2000);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }


                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }

        /// <summary>
        /// Handlers get one ContinuousBufferObject per non-empty chunk, holding the mode and a copy
        /// of the payload bytes.
        /// </summary>
        public delegate void ContinuousBuffe_DataReceivedHandler(ContinuousBufferObject DataObject);
        /// <summary>
        /// Needs a subscriber before either continuous read is started; both start methods throw
        /// otherwise.
        /// </summary>
        public event ContinuousBuffe_DataReceivedHandler ContinuousBuffer_DataReceived;
        /// <summary>
        /// Starts a background loop that polls the device's continuous buffer and raises
        /// ContinuousBuffer_DataReceived for each non-empty chunk. It stops once at least
        /// NumberOfSamples samples have been delivered or the token is cancelled. The method
        /// returns the task as soon as it is started; a failure while polling faults that task.
        /// </summary>
        public Task ReadContinuousBufferAsyc(int NumberOfSamples, CancellationToken CancellationToken)
        {
            try
            {
                // Checked before anything is sent, so a missing handler fails without any exchange
                // on the link.
                if (ContinuousBuffer_DataReceived == null)
                {
                    throw new ArgumentNullException("You must provide a \"ContinuousBuffe_DataReceived\" EventHandler. Or use the \"ReadContinuousBuffer(ContinuousBuffe_DataReceivedHandler)\" function.");
                }

                // The reset runs under this lock on the caller's thread, so its failure reaches
                // the caller through the catch below before any task exists.
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}\t{1} {2}", DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff"), "ReadContinuousBuffer", new string('-', 50)), LoggingOperationTypes.NanoMic);
                    }

                    // Sends the ResetBuffers mode (0x00) and checks its reply before polling
                    // starts.
                    ContinuousBuffer_ResetBuffers();
                    // Each poll holds AccessLockOgject, so other calls on this instance cannot
                    // interleave with its frames. Exceptions inside the task fault the returned
                    // task and do not reach the catch block below.
                    return ReadContinuousBufferTask = Task.Factory.StartNew(() =>
                    {
                        // The poll frame, B2 00 00 00 02 07 01, is built once and resent on every
                        // pass.
                        NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                        byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadContinuousBuffer, new byte[] { 0x01 }, 1);

                        // Cancellation is checked before each poll and again after it; a poll
                        // already under way runs to its end.
                        while (!CancellationToken.IsCancellationRequested)
                        {
                            lock (AccessLockOgject)
                            {
                                Write(CommandtoSend, CommandtoSend.Length, 500);


                                // Leaves room for up to 16777216 payload bytes after the header in
                                // one poll; a new buffer is allocated every pass.
                                byte[] ReceivedData = new byte[16777216 + 7];
                                // The header is asked for alone first, with 100 ms to arrive.
                                int ReceivedBytes = Read(ReceivedData, 0, 7, 100);
                                if (IsLogging)
                                {
                                    Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                                }

                                if (ReceivedBytes == 0)
                                {
                                    // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                                    Exception E = this.ConnectionObject.getLastError();
                                    if (E != null)
                                    {
                                        throw E;
                                    }
                                }

                                // Fewer than 7 bytes, a connection error or a bad status throws
                                // here, which faults the returned task and ends the polling.
                                NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                                if (IsLogging)
                                {
                                    Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                                }
                                if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                                {
                                    throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                                }

                                //read remainder
                                int BytesReceived = 0;
                                if (ReceivedBytes > 7)
                                {
                                    BytesReceived = ReceivedBytes - 7;
                                }
                                // Remainder reads get 100 ms each; a read that returns nothing
                                // before Value_DataLength is reached throws and faults the task.
                                while (BytesReceived < deviceHeader.Value_DataLength)
                                {
                                    int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, 100);
                                    if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                                    {
                                        throw new EncoderPartialReadException();
                                    }
                                    BytesReceived += NumberOfBytesReceived;
                                }


                                // Four bytes per sample in this mode: a 400-byte chunk counts as
                                // 100 samples, and a chunk of 0 to 3 bytes raises no event.
                                int dataCount = BytesReceived / 4;
                                if (dataCount > 0)
                                {
                                    // The handler runs on the background task, under the access lock, and
                                    // gets its own copy of the payload, so the receive buffer is not
                                    // shared with it.
                                    ContinuousBuffer_DataReceived.Invoke(new ContinuousBufferObject(NanoMic_ContinuousBufferMode.ReadContinuousBuffer, ReceivedData.Skip(7).Take(BytesReceived).ToArray()));
                                    // The count can go below zero: asking for 250 samples in
                                    // chunks of 100 stops after the third chunk, having delivered
                                    // 300.
                                    NumberOfSamples -= dataCount;

                                    if (NumberOfSamples <= 0)
                                        break;
                                }
                                if (CancellationToken.IsCancellationRequested)
                                    break;
                            }
                        }
                    }, TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }
        /// <summary>
        /// Same polling loop as ReadContinuousBufferAsyc with mode 0x02 and 8 bytes per sample; the
        /// header wait is 200 ms, each remainder read 1000 ms, and the task starts without
        /// LongRunning.
        /// </summary>
        public Task ReadContinuousBufferWithRefAsyc(int NumberOfSamples, CancellationToken CancellationToken)
        {
            try
            {
                if (ContinuousBuffer_DataReceived == null)
                {
                    throw new ArgumentNullException("You must provide a \"ContinuousBuffe_DataReceived\" EventHandler. Or use the \"ReadContinuousBuffer(ContinuousBuffe_DataReceivedHandler)\" function.");
                }

                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}\t{1} {2}", DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff"), "ReadContinuousBufferWithRefAsyc", new string('-', 50)), LoggingOperationTypes.NanoMic);
                    }
                    ContinuousBuffer_ResetBuffers();

                    return ReadContinuousBufferTask = Task.Factory.StartNew(() =>
                    {
                        NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                        byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadContinuousBuffer, new byte[] { 0x02 }, 1);

                        while (!CancellationToken.IsCancellationRequested)
                        {
                            lock (AccessLockOgject)
                            {
                                Write(CommandtoSend, CommandtoSend.Length, 500);


                                byte[] ReceivedData = new byte[16777216 + 7];
                                int ReceivedBytes = Read(ReceivedData, 0, 7, 200);
                                if (IsLogging)
                                {
                                    Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                                }


                                if (ReceivedBytes == 0)
                                {
                                    // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                                    Exception E = this.ConnectionObject.getLastError();
                                    if (E != null)
                                    {
                                        throw E;
                                    }
                                }

                                NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                                if (IsLogging)
                                {
                                    Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                                }
                                if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                                {
                                    throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                                }

                                //read remainder
                                int BytesReceived = 0;
                                if (ReceivedBytes > 7)
                                {
                                    BytesReceived = ReceivedBytes - 7;
                                }
                                while (BytesReceived < deviceHeader.Value_DataLength)
                                {
                                    int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, 1000);

                                    if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                                    {
                                        throw new EncoderPartialReadException();
                                    }

                                    BytesReceived += NumberOfBytesReceived;
                                }


                                // Eight bytes per sample: an 800-byte chunk counts as 100 samples.
                                int dataCount = BytesReceived / 8;
                                if (dataCount > 0)
                                {
                                    // The mode passed here is ReadContinuousBufferRef, so the
                                    // handler can tell this layout from the 4-byte one.
                                    ContinuousBuffer_DataReceived.Invoke(new ContinuousBufferObject(NanoMic_ContinuousBufferMode.ReadContinuousBufferRef, ReceivedData.Skip(7).Take(BytesReceived).ToArray()));
                                    NumberOfSamples -= dataCount;
                                    if (NumberOfSamples <= 0)
                                        break;
                                }
                                if (CancellationToken.IsCancellationRequested)
                                    break;
                            }
                        }
                    });
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }
        /// <summary>
        /// Sends ReadContinuousBuffer with mode 0x00, the frame B2 00 00 00 02 07 00, and expects
        /// only a 7-byte header back; it takes no lock itself, and both callers call it while
        /// holding AccessLockOgject.
        /// </summary>
        private void ContinuousBuffer_ResetBuffers()
        {
            NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
            byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadContinuousBuffer, new byte[] { 0x00 }, 1);
            Write(CommandtoSend, CommandtoSend.Length, 500);


            byte[] ReceivedData = new byte[7];
            // Read without a byte count into a 7-byte buffer, with 500 ms to arrive.
            int ReceivedBytes = Read(ReceivedData, 0, 500);
            if (IsLogging)
            {
                Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
            }
            if (ReceivedBytes == 0)
            {
                // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                Exception E = this.ConnectionObject.getLastError();
                if (E != null)
                {
                    throw E;
                }
            }

            NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
            if (IsLogging)
            {
                Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
            }
            if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
            {
                throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
            }
        }

        /// <summary>
        /// Requests one sample with the ReadSingleSample command, sending the count 1 as the 4-byte
        /// payload 00 00 00 01, and returns the raw payload in a new array sized to what arrived.
        /// </summary>
        public int ReadSingleSample(out byte[] EncoderData)
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command($"{DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff")}\tReadUUTPositionBuffer(1) {new string('-', 50)}", LoggingOperationTypes.NanoMic);
                    }

                    int ExpctedNumberOfBytes = 4;
                    if (IsLogging)
                    {
                        Log_Command($"Number of data Bytes expected on receive = {ExpctedNumberOfBytes + 7}", LoggingOperationTypes.NanoMic);
                    }

                    byte[] NumberOfSamplesData = BitConverter.GetBytes(1); //Create an 4 bytes representation of 32bit signed int
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(NumberOfSamplesData);

                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.ReadSingleSample, NumberOfSamplesData, NumberOfSamplesData.Length);

                    Write(CommandtoSend, CommandtoSend.Length, 500);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }

                    byte[] ReceivedData = new byte[ExpctedNumberOfBytes + 7];
                    // 0.02 ms per byte over 4 bytes is 0.08, which rounds up to 1, so each wait is
                    // 501 ms.
                    int DataReceivedTimeouts = (int)Math.Ceiling(ExpctedNumberOfBytes * 0.02);
                    int ReceivedBytes = Read(ReceivedData, 0, 7, 500 + DataReceivedTimeouts);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }

                    //parse result and verify if response is ok
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    //read remainder
                    int BytesReceived = 0;
                    if (ReceivedBytes > 7)
                    {
                        BytesReceived = ReceivedBytes - 7;
                    }
                    while (BytesReceived < deviceHeader.Value_DataLength)
                    {
                        int NumberOfBytesReceived = Read(ReceivedData, BytesReceived + 7, 500 + DataReceivedTimeouts);

                        if (NumberOfBytesReceived == 0 && BytesReceived < deviceHeader.Value_DataLength)
                        {
                            throw new EncoderPartialReadException();
                        }

                        BytesReceived += NumberOfBytesReceived;
                    }

                    EncoderData = new byte[BytesReceived];
                    Buffer.BlockCopy(ReceivedData, 7, EncoderData, 0, BytesReceived);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Stripped Data", BitConverter.ToString(EncoderData, 0, BytesReceived)), LoggingOperationTypes.NanoMic);
                    }
                    return BytesReceived;
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }

        /// <summary>
        /// Returns the reference position as a signed 32-bit value decoded from the first 4 payload
        /// bytes; the request itself carries no payload.
        /// </summary>
        public int GetReferencePosition()
        {
            try
            {
                lock (AccessLockOgject)
                {
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}\t{1} {2}", DateTime.Now.ToString("yyyy.MM.dd__hh:mm:ss.fff"), "ReadContinuousBuffer", new string('-', 50)), LoggingOperationTypes.NanoMic);
                    }

                    int expectedNumberBytes = 4; //Reference is 32bit signed int

                    NanoMicCommandHaeder CommandHeader = new NanoMicCommandHaeder();
                    byte[] CommandtoSend = CommandHeader.generateCommand(NanoMic_Commands.GetReferencePosition, new byte[] { }, 0);

                    Write(CommandtoSend, CommandtoSend.Length, 500);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Tx Buffer", BitConverter.ToString(CommandtoSend, 0, CommandtoSend.Length)), LoggingOperationTypes.NanoMic);
                    }

                    // Header plus exactly 4 bytes; the header's length field is not used to size
                    // this read.
                    byte[] ReceivedData = new byte[expectedNumberBytes + 7];

                    // Reads until the header and the 4 data bytes came, or no byte came for 100 ms.
                    int ReceivedBytes = Read(ReceivedData, 0, ReceivedData.Length, 100);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1}", "Rx Buffer", BitConverter.ToString(ReceivedData, 0, ReceivedBytes)), LoggingOperationTypes.NanoMic);
                    }

                    // if Bytes received =0... either timeout occoured(InvalidOperationException), or the socket/stream were closed.
                    if (ReceivedBytes == 0)
                    {
                        // if ReceivedBytes==0 then it's possible that NanoMIC was disconnected during reading operation.
                        Exception E = this.ConnectionObject.getLastError();
                        if (E != null)
                        {
                            throw E;
                        }
                    }

                    // Throws EncoderPartialReadException when fewer than 7 bytes came; a status
                    // error stops before any payload is copied.
                    NanoMicCommandHaeder deviceHeader = CommandHeader.parseHeader(ReceivedData, ReceivedBytes);
                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0} [{1}]", "Parsed Header", deviceHeader.ToString()), LoggingOperationTypes.NanoMic);
                    }
                    if (deviceHeader.Value_Status != NanoMic_ReturnStatus.HOST_NCP_SUCCESS)
                    {
                        throw ExceptionsFactory.GenerateFromStatus(deviceHeader.Value_Status);
                    }

                    byte[] ReferenceData = new byte[expectedNumberBytes];

                    // Copies buffer bytes 7 to 10; after the reverse below, 00 00 01 00 reads as
                    // 256.
                    Buffer.BlockCopy(ReceivedData, 7, ReferenceData, 0, expectedNumberBytes);
                    // Most significant byte first, as the other fields in this class.
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(ReferenceData);

                    if (IsLogging)
                    {
                        Log_Command(String.Format("{0}: {1} ({2})", "ReferencePosition", BitConverter.ToInt32(ReferenceData, 0), BitConverter.ToInt32(ReferenceData, 0).ToString("X")), LoggingOperationTypes.NanoMic);
                    }
                    // ToInt32 runs on bytes already in host order, so the result is the same on
                    // any machine.
                    return BitConverter.ToInt32(ReferenceData, 0);
                }
            }
            catch (Exception E)
            {
                if (IsLogging)
                {
                    Log_Command(String.Format("{0} : {1}\n{2}", "Exception Thrown", E.Message, E.StackTrace), LoggingOperationTypes.NanoMic);
                }
                throw;
            }
            finally
            {
                if (IsLogging)
                {
                    Log_Command("", LoggingOperationTypes.NanoMic);
                }
            }
        }

        /// <summary>
        /// Writes Encoder1_Power with the given value and then applies it. Both calls take the same
        /// lock again, which Monitor allows on the owning thread, so no other thread's frames come
        /// between them.
        /// </summary>
        public void setEncoderPower(int value)
        {
            lock (AccessLockOgject)
            {
                NanoMicParameters paramsWrapper = new NanoMicParameters()
                {
                    new NanoMicParameter((int)Parameters.NanoMic_Parameters.Encoder1_Power,value)
                }; 

                this.WriteParameters(paramsWrapper);
                this.ApplyChanges();
            }
        }
        /// <summary>
        /// Writes Global_Mode 0 and Encoder1_Power 1 in one WriteParameters call without applying
        /// them; IsEncoderConnected sends ApplyChanges right after.
        /// </summary>
        public void MIC_SetMode_NCP()
        {
            lock (AccessLockOgject)
            {
                NanoMicParameters paramsWrapper = new NanoMicParameters()
                {
                    new NanoMicParameter((int)Parameters.NanoMic_Parameters.Global_Mode, 0),
                    new NanoMicParameter((int)Parameters.NanoMic_Parameters.Encoder1_Power, 1)
                };
                this.WriteParameters(paramsWrapper);
            }
        }

        /// <summary>
        /// Probes the encoder through the bridge: makes sure bridge and connection are up, sets and
        /// applies the parameters from MIC_SetMode_NCP, then sends a fixed 7-byte frame and reports
        /// whether any reply came. Failures in the setup steps propagate; only the probe exchange
        /// is turned into false.
        /// </summary>
        public override bool IsEncoderConnected()
        {
            lock (AccessLockOgject)
            {
                generateBridge();
                if (!isAliveBridge())
                {
                    // Reconnects through the bridge object itself, with the access lock already
                    // held.
                    EncoderBridge.Reconnect();
                }

                //transmit command to check if encoder is connected
                MIC_SetMode_NCP();
                // Applies the two parameters written by MIC_SetMode_NCP before the probe is sent.
                ApplyChanges();

                // This frame is not built by generateCommand; its seventh byte is replaced on the
                // next line by the XOR of the other six.
                byte[] CommandtoSend = new byte[]{0xB0, 0x13, 0x58, 0x37, 0x25, 0x01, 0x00 };
                CommandtoSend[6] = (byte)(CommandtoSend[0] ^ CommandtoSend[1] ^ CommandtoSend[2] ^ CommandtoSend[3] ^ CommandtoSend[4] ^ CommandtoSend[5]); //XOR checksum
                // Old bytes are dropped from the bridge's buffers so they cannot be taken as the
                // probe's reply.
                EncoderBridge.DiscardInBuffer();
                EncoderBridge.DiscardOutBuffer();

                byte[] Responce = new byte[100];
                int num = 0;
                try
                {
                    // Any exception from the probe, a timeout included, is read as no encoder;
                    // both timeouts are 500 ms.
                    num = this.EncoderBridge.SendWithResponse(CommandtoSend, CommandtoSend.Length, Responce, 500, 500);
                }
                catch (Exception) { return false; }

                // A reply of zero bytes also means not connected; any other count means connected,
                // whatever the bytes say.
                if (num == 0)
                    return false;

                return true;
            }
        }


        /// <summary>
        /// Every logging branch in this class tests this first, so no message text is built while
        /// logging is off.
        /// </summary>
        public bool IsLogging { get { return toLog; } }
        /// <summary>
        /// Rejects a blank path, stops any running log queue, creates the file if missing, and
        /// records path and type; lines are written only after Log_Start.
        /// </summary>
        public void Log_SetFile(string logPath,LoggingOperationTypes logType=LoggingOperationTypes.NanoMic)
        {
            
            if (String.IsNullOrEmpty(logPath) || String.IsNullOrWhiteSpace(logPath))
            {
                throw new ArgumentException("logPath is null or Empty.", "logPath");
            }
            Log_Finalize();

            // A missing file is created by appending an empty line; an existing file is kept and
            // new lines are appended to it.
            if (!File.Exists(logPath))
            {
                // Create a file to write to.
                using (TextWriter tw = File.AppendText(logPath))
                    tw.WriteLine("");
            }

            this.logPath = logPath;
            this.logType = logType;
        }
        /// <summary>
        /// Only switches logging on, and fails if Log_SetFile has not set a path.
        /// </summary>
        public void Log_Start()
        {
            if (String.IsNullOrEmpty(logPath) || String.IsNullOrWhiteSpace(logPath))
            {
                throw new ArgumentException("logPath is null or Empty.", "logPath");
            }
            toLog = true;
        }
        public void Log_Stop()
        {
            // Switched off first so no new lines are queued while the queue is being stopped.
            toLog = false;
            Log_Finalize();
        }
        /// <summary>
        /// Queues the line for a background writer instead of writing inline, so the device
        /// exchange does not wait on file I/O; the queue is created on first use.
        /// </summary>
        internal void Log_Command(String command,LoggingOperationTypes logType)
        {
            // Filters by type with a bitwise and: with logType NanoMic (1), an Encoder (2) line
            // gives 1 & 2 = 0 and is dropped.
            if (toLog && (logType & this.logType) > 0)
            {
                if(myTaskQueue==null)
                    myTaskQueue= new TaskQueue.TaskQueue();

                // WriteToFile reads logPath when the item runs, not when it was queued, so a line
                // queued before Log_SetFile changes the path can land in the new file.
                myTaskQueue.EnqueueWorkItem( ()=> {
                    WriteToFile(command);
                });
            }
        }

        /// <summary>
        /// Created lazily by Log_Command and stopped by Log_Finalize; it is never set back to null.
        /// </summary>
        private TaskQueue.TaskQueue myTaskQueue;

        /// <summary>
        /// Opens, appends one line and closes the file for each message, so every line is on disk
        /// once its work item finishes.
        /// </summary>
        private void WriteToFile(String command)
        {
            // Locks on the path string object itself, so writes made through the same string
            // instance never overlap.
            lock (logPath)
            {
                using (TextWriter tw = new StreamWriter(logPath, true))
                    tw.WriteLine(command);
            }
        }

        /// <summary>
        /// async void, so Log_Stop, Log_SetFile and Dispose return before the queue has stopped and
        /// cannot catch an exception thrown while stopping it.
        /// </summary>
        private async void Log_Finalize()
        {
            if (myTaskQueue != null)
            {
                await myTaskQueue.StopBackgroundWorkAsync(true);
            }
        }
    }
}
