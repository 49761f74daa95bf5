// Stands in for the encoder attached to a board: answers the encoder's own 0xB0 request frames
// (what QuateTec.BriraTor sends) from the state its caller sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BoardStandIn
{
    public class NCPEncoder
    {
        /// <summary>
        /// Raw, as the encoder reports it: up to 999 it reads as hundredths (380 = 3.8), up to
        /// 9999 as thousandths.
        /// </summary>
        public uint FirmwareVersion = 380;
        /// <summary>
        /// Parameter table by id; writes change it, single and bulk reads return it.
        /// </summary>
        public readonly int[] Parameters = new int[256];
        public int Position;
        public short ElectricAngle;
        public short Sine;
        public short Cosine;
        public int Tacho;
        public short Temperature;
        public ushort Vref;
        public ushort Vcc;
        /// <summary>
        /// While not 0, every request but read-error and reset-error is answered with the error
        /// frame (after the confirmation, for enter-NCP); reset-error clears them.
        /// </summary>
        public uint ErrorFlags;
        public short NMIndex;
        public uint MultiturnPosition;
        public int MultiturnCounter;
        /// <summary>
        /// Without a multiturn unit every request passed to it times out.
        /// </summary>
        public bool MultiturnUnitAttached = true;
        public int CPLDVersion;
        public byte PotentiometerResolution;
        public byte PotentiometerStep;

        /// <summary>
        /// The revision is parameter 0x45.
        /// </summary>
        public uint Revision
        {
            get { return (uint)Parameters[0x45]; }
            set { Parameters[0x45] = (int)value; }
        }

        /// <summary>
        /// The reply to one request frame, or null (no answer) for an unknown request or a bad
        /// checksum.
        /// </summary>
        public byte[] Answer(byte[] Request)
        {
            int n = Request.Length;
            if (n < 3 || Request[0] != 0xB0 || Checksum(Request, n - 1) != Request[n - 1])
            {
                return null;
            }
            byte Command = Request[1];
            byte[] Reply = Reply_To(Request);
            if (Reply == null || ErrorFlags == 0 || Command == 0x0E || Command == 0x0F)
            {
                return Reply;
            }
            // Firmware before 3.8 sends the error frame without the flags.
            double Version = FirmwareVersion <= 999 ? FirmwareVersion / 100.0 : FirmwareVersion / 1000.0;
            byte[] Error = Version < 3.8 ? Frame(0xEE) : Frame(0xEE, Flags());
            return Command == 0x13 ? Reply.Concat(Error).ToArray() : Error;
        }

        private byte[] Reply_To(byte[] r)
        {
            int n = r.Length;
            switch (r[1])
            {
                case 0x01 when n == 3:
                    return Frame(0x01, BigEndian(Position));
                case 0x02 when n == 3:
                    return Frame(0x02, BigEndian(ElectricAngle));
                case 0x03 when n == 3:
                case 0x15 when n == 3:
                    return Frame(r[1], BigEndian(Sine).Concat(BigEndian(Cosine)));
                case 0x04 when n == 3:
                    return Frame(0x04, BigEndian(NMIndex));
                case 0x05 when n == 3:
                case 0x06 when n == 3:
                case 0x07 when n == 3:
                case 0x14 when n == 3:
                case 0x1C when n == 3:
                case 0x1F when n == 3:
                case 0x10 when n == 4:
                case 0x21 when n == 5:
                    return Frame(r[1]);
                case 0x09 when n == 4 && r[2] <= 1:
                    return Frame(0x09);
                case 0x0A when n == 9:
                    Parameters[r[2]] = r[3] << 24 | r[4] << 16 | r[5] << 8 | r[6];
                    return Frame(0x0A);
                case 0x0B when n == 4:
                    return Frame(0x0B, BigEndian(Parameters[r[2]]));
                case 0x0D when n == 7:
                    int Count = r[2] << 8 | r[3], First = r[4] << 8 | r[5];
                    if (First + Count > Parameters.Length)
                    {
                        return null;
                    }
                    return Frame(0x0D, Parameters.Skip(First).Take(Count).SelectMany(z => BigEndian(z)));
                case 0x0E when n == 3:
                    return Frame(0x0E, Flags());
                case 0x0F when n == 3:
                    ErrorFlags = 0;
                    return Frame(0x0F);
                case 0x11 when n == 7 && r[2] == 0x19 && r[3] == 0x09 && r[4] == 0x04:
                    return Frame(0x11, new[] { r[5] });
                case 0x12 when n == 3:
                    return Frame(0x12, BigEndian((int)FirmwareVersion));
                case 0x13 when n == 7 && r[2] == 0x58 && r[3] == 0x37 && r[4] == 0x25 && r[5] == 0x01:
                    return Frame(0x13);
                case 0x16 when n == 3:
                    return Frame(0x16, BigEndian(Tacho));
                case 0x16 when n == 4 && r[2] == 0x01:
                    return Frame(0x16, new byte[] { 0x01 }.Concat(BigEndian((int)MultiturnPosition)));
                case 0x16 when n > 7 && r[2] == 0x02 && n == 7 + r[3]:
                    // Passed to the multiturn unit: its length, the reply length wanted and its
                    // time-out, then its bytes; the reply carries a status (1 = the unit timed out).
                    byte[] Unit = Multiturn(r.Skip(6).Take(r[3]).ToArray());
                    bool Answered = Unit != null && Unit.Length == r[4];
                    return Frame(0x16, new byte[] { 0x02, (byte)(Answered ? 0 : 1) }.Concat(Answered ? Unit : new byte[r[4]]));
                case 0x1A when n == 3:
                    return Frame(0x1A, BigEndian((short)Vref).Concat(BigEndian((short)Vcc)));
                case 0x22 when n == 3:
                    return Frame(0x22, BigEndian(Temperature));
                case 0x23 when n == 3:
                    return Frame(0x23, BigEndian(CPLDVersion));
                case 0x27 when n == 3:
                    return Frame(0x27, BigEndian(Sine).Concat(BigEndian(Cosine)).Concat(BigEndian(Position)).Concat(Flags()));
                case 0x28 when n == 3:
                    return Frame(0x28, new[] { PotentiometerResolution, PotentiometerStep });
            }
            return null;
        }

        /// <summary>
        /// The multiturn unit: command and its checksum; 1 reads the counter, 4 resets it.
        /// </summary>
        private byte[] Multiturn(byte[] Command)
        {
            if (!MultiturnUnitAttached || Command.Length != 2 || Command[1] != Command[0])
            {
                return null;
            }
            switch (Command[0])
            {
                case 1:
                    return BigEndian(MultiturnCounter);
                case 4:
                    MultiturnCounter = 0;
                    return new byte[] { 4 };
            }
            return null;
        }

        private byte[] Flags()
        {
            return new[] { (byte)(ErrorFlags >> 16), (byte)(ErrorFlags >> 8), (byte)ErrorFlags };
        }

        /// <summary>
        /// B0, the command, the data, then the XOR of all before it.
        /// </summary>
        private static byte[] Frame(byte Command, IEnumerable<byte> Data = null)
        {
            byte[] Bytes = new byte[] { 0xB0, Command }.Concat(Data ?? new byte[0]).Concat(new byte[1]).ToArray();
            Bytes[Bytes.Length - 1] = Checksum(Bytes, Bytes.Length - 1);
            return Bytes;
        }

        private static byte Checksum(byte[] Buffer, int Length)
        {
            byte Result = 0;
            for (int i = 0; i < Length; i++)
            {
                Result ^= Buffer[i];
            }
            return Result;
        }

        internal static byte[] BigEndian(int Value)
        {
            return new[] { (byte)(Value >> 24), (byte)(Value >> 16), (byte)(Value >> 8), (byte)Value };
        }

        internal static byte[] BigEndian(short Value)
        {
            return new[] { (byte)(Value >> 8), (byte)Value };
        }
    }
}
