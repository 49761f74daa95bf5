using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLin.Emulator
{
    /// <summary>
    /// One end of an emulated serial line. What one end writes waits in the other end's buffer; a
    /// lone end answers only the commands scripted with AddCommand. Both ends may be used from
    /// different threads.
    /// </summary>
    public class Emulator_Object : A_Emulator_Object
    {
        /// <summary>
        /// The end this one is joined to; null for a lone end.
        /// </summary>
        private Emulator_Object OtherEnd;

        public Emulator_Object()
        {
            BufferList = new LinkedList<byte>();
            CommandsAndActionsList = new Dictionary<string, CommandResponseObject>();
        }

        /// <summary>
        /// Joins this end to OtherEnd both ways, so what either end writes the other reads.
        /// </summary>
        public Emulator_Object(Emulator_Object OtherEnd) : this()
        {
            this.OtherEnd = OtherEnd;
            OtherEnd.OtherEnd = this;
        }

        /// <summary>
        /// The command is the written bytes in the "[AA 3B 45 4F]" form; a later call for the same
        /// command replaces the earlier one.
        /// </summary>
        public override void AddCommand(string command, Action<CommandResponseObject> CommandExec)
        {
            lock (CommandsAndActionsList)
            {
                CommandsAndActionsList[command] = new CommandResponseObject(this, command, CommandExec);
            }
        }

        /// <summary>
        /// The other end gets the bytes; when they are a scripted command, its reply lands on this
        /// end. No lock is held while the other end is called, so both ends can write at once.
        /// </summary>
        public override int Write(byte[] Buffer, int Offset, int Length)
        {
            OtherEnd?.AddToBuffer(Buffer, Offset, Length);

            CommandResponseObject Command;
            lock (CommandsAndActionsList)
            {
                CommandsAndActionsList.TryGetValue("[" + BitConverter.ToString(Buffer, Offset, Length).Replace('-', ' ') + "]", out Command);
            }
            Command?.RunCommand();
            return Length;
        }

        public override int Write(string HexString)
        {
            byte[] Buffer = HexString.Trim('[', ']').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(z => Convert.ToByte(z, 16)).ToArray();
            return Write(Buffer, 0, Buffer.Length);
        }

        /// <summary>
        /// Takes every waiting byte that fits in Buffer from Offset on.
        /// </summary>
        public override int ReadExisting(byte[] Buffer, int Offset)
        {
            return Read(Buffer, Offset, Buffer.Length - Offset);
        }

        /// <summary>
        /// Takes up to Length waiting bytes; 0 at once when none wait.
        /// </summary>
        public override int Read(byte[] Buffer, int Offset, int Length)
        {
            lock (BufferList)
            {
                int Count = 0;
                while (Count < Length && BufferList.Count > 0)
                {
                    Buffer[Offset + Count++] = BufferList.First.Value;
                    BufferList.RemoveFirst();
                }
                return Count;
            }
        }

        public override void DiscardInBuffer()
        {
            lock (BufferList)
            {
                base.DiscardInBuffer();
            }
        }

        internal override int AddToBuffer(byte[] Buffer, int Offset, int Length)
        {
            lock (BufferList)
            {
                for (int i = Offset; i < Offset + Length; i++)
                {
                    BufferList.AddLast(Buffer[i]);
                }
            }
            DataReceived();
            return Length;
        }

        /// <summary>
        /// Called, outside the lock, each time bytes arrive on this end. A device standing at this
        /// end overrides it to read them and answer through Write; AddToBuffer, being internal,
        /// cannot be overridden from another assembly.
        /// </summary>
        protected virtual void DataReceived()
        {
        }
    }
}
