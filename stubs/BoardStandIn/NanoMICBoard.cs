// Stands in for a NanoMIC board with an encoder attached, as the far end of an ObroLin emulator
// pair: hand HostEnd to Factory.StubConnect (nanoMIC for 0xB2 board frames, BlueBox for raw 0xB0
// encoder frames) and set the state through the public members.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObroLin.Emulator;

namespace BoardStandIn
{
    public class NanoMICBoard : Emulator_Object
    {
        private const byte HOST_NCP_ERROR_STATUS_TIMEOUT = 2;
        private const byte HOST_NCP_ERROR_STATUS_WRONG_LENGTH = 5;
        private const byte HOST_NCP_ERROR_STATUS_UNKNOWN_REQUEST = 6;
        private const byte HOST_NCP_ERROR_STATUS_ILLEGAL_PARAMETER_VALUE = 8;

        /// <summary>
        /// The end the host talks through.
        /// </summary>
        public readonly Emulator_Object HostEnd;
        public readonly NCPEncoder Encoder = new NCPEncoder();
        /// <summary>
        /// Board parameters and NVM parameters by index; an index never written reads 0.
        /// </summary>
        public readonly Dictionary<int, int> Parameters = new Dictionary<int, int>();
        public readonly Dictionary<int, int> NVMParameters = new Dictionary<int, int>();
        public int ReferencePosition;
        /// <summary>
        /// Samples the continuous buffer holds at each poll.
        /// </summary>
        public int SamplesPerPoll = 10;
        /// <summary>
        /// When not 0, every board frame is answered with this status and no data.
        /// </summary>
        public byte Status;
        /// <summary>
        /// While false no encoder is attached: its requests go unanswered (a timeout status in a
        /// board frame).
        /// </summary>
        public bool EncoderAttached = true;
        /// <summary>
        /// When not 0, the data of a board frame's reply follows its 7-byte header this many ms
        /// later, as a second chunk.
        /// </summary>
        public int DataDelay;

        private readonly List<byte> Received = new List<byte>();

        public NanoMICBoard()
        {
            HostEnd = new Emulator_Object(this);
        }

        /// <summary>
        /// Answers within the host's Write: a board frame once all of it came, otherwise all the
        /// bytes waiting as one encoder request.
        /// </summary>
        protected override void DataReceived()
        {
            lock (Received)
            {
                byte[] Arrived = new byte[4096];
                int Count;
                while ((Count = Read(Arrived, 0, Arrived.Length)) > 0)
                {
                    Received.AddRange(Arrived.Take(Count));
                }
                while (Received.Count > 0)
                {
                    if (Received[0] != 0xB2)
                    {
                        Send(EncoderAttached ? Encoder.Answer(Received.ToArray()) : null);
                        Received.Clear();
                    }
                    else if (Received.Count >= 6 && Received.Count >= 5 + Integer(Received, 1))
                    {
                        byte[] Frame = Received.Take(5 + Integer(Received, 1)).ToArray();
                        Received.RemoveRange(0, Frame.Length);
                        byte[] Answered = Answer(Frame[5], Frame.Skip(6).ToArray());
                        if (DataDelay > 0 && Answered.Length > 7)
                        {
                            Send(Answered.Take(7).ToArray());
                            Task.Delay(DataDelay).ContinueWith(z => Send(Answered.Skip(7).ToArray()));
                        }
                        else
                        {
                            Send(Answered);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        private byte[] Answer(byte Command, byte[] Payload)
        {
            if (Status != 0)
            {
                return Reply(Command, Status);
            }
            switch (Command)
            {
                case 0x01:
                    // Timeout and most bytes to read (0 = no limit), then the encoder's bytes.
                    byte[] Encoded = EncoderAttached ? Encoder.Answer(Payload.Skip(4).ToArray()) : null;
                    if (Encoded == null)
                    {
                        return Reply(Command, HOST_NCP_ERROR_STATUS_TIMEOUT);
                    }
                    int Most = Payload[2] << 8 | Payload[3];
                    return Reply(Command, 0, Most > 0 ? Encoded.Take(Most) : Encoded);
                case 0x02:
                case 0x03:
                case 0x0C:
                    int Samples = Integer(Payload, 0);
                    IEnumerable<byte> Data = Repeat(NCPEncoder.BigEndian(Encoder.Position), Samples);
                    if (Command == 0x03)
                    {
                        Data = Data.Concat(Repeat(NCPEncoder.BigEndian(ReferencePosition), Samples));
                    }
                    return Reply(Command, 0, Data);
                case 0x04:
                case 0x0A:
                    // One run of consecutive indices: count, first index, then the values.
                    int Written = Payload[0] << 8 | Payload[1], First = Payload[2] << 8 | Payload[3];
                    if (Payload.Length != 4 + 4 * Written)
                    {
                        return Reply(Command, HOST_NCP_ERROR_STATUS_WRONG_LENGTH);
                    }
                    for (int i = 0; i < Written; i++)
                    {
                        (Command == 0x04 ? Parameters : NVMParameters)[First + i] = Integer(Payload, 4 + 4 * i);
                    }
                    return Reply(Command, 0);
                case 0x05:
                case 0x0B:
                    int Wanted = Payload[0] << 8 | Payload[1], From = Payload[2] << 8 | Payload[3];
                    Dictionary<int, int> Table = Command == 0x05 ? Parameters : NVMParameters;
                    return Reply(Command, 0, Enumerable.Range(From, Wanted).SelectMany(z => NCPEncoder.BigEndian(Table.TryGetValue(z, out int Value) ? Value : 0)));
                case 0x06:
                    return Reply(Command, 0);
                case 0x07:
                    // 0 resets the buffers, 1 gives encoder samples, 2 encoder and reference pairs.
                    switch (Payload[0])
                    {
                        case 0:
                            return Reply(Command, 0);
                        case 1:
                            return Reply(Command, 0, Repeat(NCPEncoder.BigEndian(Encoder.Position), SamplesPerPoll));
                        case 2:
                            return Reply(Command, 0, Repeat(NCPEncoder.BigEndian(Encoder.Position).Concat(NCPEncoder.BigEndian(ReferencePosition)), SamplesPerPoll));
                    }
                    return Reply(Command, HOST_NCP_ERROR_STATUS_ILLEGAL_PARAMETER_VALUE);
                case 0x08:
                    return Reply(Command, 0, NCPEncoder.BigEndian(ReferencePosition));
            }
            return Reply(Command, HOST_NCP_ERROR_STATUS_UNKNOWN_REQUEST);
        }

        /// <summary>
        /// B2, the length (2 + data) most significant byte first, the command, the status, the data.
        /// </summary>
        private static byte[] Reply(byte Command, byte Status, IEnumerable<byte> Data = null)
        {
            byte[] Bytes = (Data ?? new byte[0]).ToArray();
            return new byte[] { 0xB2 }.Concat(NCPEncoder.BigEndian(2 + Bytes.Length)).Concat(new[] { Command, Status }).Concat(Bytes).ToArray();
        }

        private void Send(byte[] Bytes)
        {
            if (Bytes != null)
            {
                Write(Bytes, 0, Bytes.Length);
            }
        }

        private static IEnumerable<byte> Repeat(IEnumerable<byte> Sample, int Times)
        {
            return Enumerable.Repeat(Sample, Times).SelectMany(z => z);
        }

        private static int Integer(IList<byte> Bytes, int Offset)
        {
            return Bytes[Offset] << 24 | Bytes[Offset + 1] << 16 | Bytes[Offset + 2] << 8 | Bytes[Offset + 3];
        }
    }
}
