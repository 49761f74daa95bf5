using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObroLin.Emulator
{
    /// <summary>
    /// A class that represents functions and propertys needed for emulating a Serial comunication between 2 ends.
    /// </summary>
    public abstract class A_Emulator_Object : IDisposable
    {
        /// <summary>
        /// Bytes waiting to be read on this end.
        /// </summary>
        protected LinkedList<byte> BufferList;
        /// <summary>
        /// Scripted replies keyed by command string.
        /// </summary>
        internal Dictionary<string, CommandResponseObject> CommandsAndActionsList;

        public virtual void DiscardInBuffer()
        {
            BufferList?.Clear();
        }

        public virtual void Dispose()
        {
            CommandsAndActionsList?.Clear();
        }

        public abstract void AddCommand(string command, Action<CommandResponseObject> CommandExec);

        /// <summary>
        /// Takes the array passed and adds into the buffer dedicated on the opposite side of A_Emulator_Object. Basically it is a how the data are send to the other end.
        /// </summary>
        public abstract int Write(byte[] Buffer, int Offset, int Length);

        /// <summary>
        /// Passing an hex string such as  "[AA 3B 45 4F]" the result is coverted in a byte array and send to the other end.
        /// </summary>
        /// <param name="HexString"></param>
        /// <returns></returns>
        public abstract int Write(string HexString);
        public abstract int ReadExisting(byte[] Buffer, int Offset);
        public abstract int Read(byte[] Buffer, int Offset, int Length);
        internal abstract int AddToBuffer(byte[] Buffer, int Offset, int Length);


    }

    /// <summary>
    /// Class that return the object that must get a request and writes the Response Corresponding.changes on the command are made here.
    /// .WriteToStream(byte[] byteArray, int offset, int length) the method interacts with an a_Emulator_Object method AddToBuffer(byte[] byteArray, int offset, int length) that simulates the
    /// writing on the serial port of the response.
    /// </summary>
    public class CommandResponseObject
    {
        internal A_Emulator_Object a_Emulator_Object;
        public string InputCommand { get; set; }
        internal Action<CommandResponseObject> CommandExec { get; set; }

        internal CommandResponseObject(A_Emulator_Object a_Emulator_Object, string InputCommand, Action<CommandResponseObject> CommandExec)
        {

            this.a_Emulator_Object = a_Emulator_Object;
            this.InputCommand = InputCommand;
            this.CommandExec = CommandExec;

        }


        /// <summary>
        /// A null action means the command gets no reply.
        /// </summary>
        internal virtual void RunCommand()
        {
            CommandExec?.Invoke(this);
        }
        /// <summary>
        /// Simulate the response as Serial Port Write.
        /// </summary>
        public virtual void WriteToStream(byte[] byteArray, int offset, int length)
        {
            // The reply goes to the emulator's buffer; a response with no emulator drops it.
            a_Emulator_Object?.AddToBuffer(byteArray, offset, length);
        }
    }

    public static class CommandsDefaultActions
    {
        private static void cloneAndPasteInStream(CommandResponseObject commandResponseObject, byte[] arr)
        {
            commandResponseObject.WriteToStream(arr, 0, arr.Length);
        }

        /// <summary>
        /// Reply framed as B0 EE, three error bytes, then an XOR checksum of the first five bytes.
        /// </summary>
        public static Action<CommandResponseObject> GenerateError_6bit(int errors)
        {
            var arr = new byte[6];
            arr[0] = 0xB0;
            arr[1] = 0xEE;
            var data = BitConverter.GetBytes(errors);
            // Reversed to big endian so data[1..3] are the low three bytes, most significant
            // first; errors=0x010203 gives 01 02 03.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(data);
            arr[2] = data[1];
            arr[3] = data[2];
            arr[4] = data[3];
            arr[5] = (byte)(arr[0] ^ arr[1] ^ arr[2] ^ arr[3] ^ arr[4]);
            return (respObject) => cloneAndPasteInStream(respObject, arr);
        }

        /// <summary>
        /// The errors argument is ignored; the reply is always the same three bytes.
        /// </summary>
        public static Action<CommandResponseObject> GenerateError_3bit(int errors)
        {
            var arr = new byte[3];
            arr[0] = 0xB0;
            arr[1] = 0xEE;
            arr[2] = 0x5E;
            return (respObject) => cloneAndPasteInStream(respObject, arr);
        }
        /// <summary>
        /// Replies for the enter command: the correct reply, truncated replies that make the reader
        /// time out, and one with a wrong checksum byte.
        /// </summary>
        static public Action<CommandResponseObject> EnterNCP_OK = (respObject) => cloneAndPasteInStream(respObject, new byte[] { 0xB0, 0x13, 0xA3 });
        static public Action<CommandResponseObject> EnterNCP_Timeout_after_0_bytes = (respObject) => cloneAndPasteInStream(respObject, new byte[0]);
        static public Action<CommandResponseObject> EnterNCP_Timeout_after_1_bytes = (respObject) => cloneAndPasteInStream(respObject, new byte[] { 0xB0 });
        static public Action<CommandResponseObject> EnterNCP_Timeout_after_2_bytes = (respObject) => cloneAndPasteInStream(respObject, new byte[] { 0xB0, 0x13 });
        static public Action<CommandResponseObject> EnterNCP_WrongChecksum = (respObject) => cloneAndPasteInStream(respObject, new byte[] { 0xB0, 0x13, 0xB3 });

    }
}
