using System;
using System.IO.Ports;
using System.Runtime.Remoting;

// The tests build ELMO and nanoMICBossa boards over the emulator through their internal constructors.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace ObroLin
{
    /// <summary>
    /// Communication object bound to one connection; it owns that connection and disposes it.
    /// </summary>
    public class NanoMICBossa : IMIC_Communication
    {
        internal NanoMICBossa(IConnectionType ConnectionObject)
        {
            this.ConnectionObject = ConnectionObject;
        }
        /// <summary>
        /// The finalizer runs Dispose, so the connection is closed and the item removed from the
        /// factory even if the caller never disposes; after a Dispose call it does not run.
        /// </summary>
        ~NanoMICBossa()
        {
            Dispose();
        }
        public override void Dispose()
        {
            this.ConnectionObject.Dispose();
            Factory.RemoveCommunicationItem(this);
            GC.SuppressFinalize(this);
        }

        public override void DisconnectBridge()
        {
            this.ConnectionObject.CloseConnection();
        }

        /// <summary>
        /// Created lazily and cached, so every call returns the same bridge instance.
        /// </summary>
        public override IEncoderBridge generateBridge()
        {
            if (this.EncoderBridge == null)
            {
                this.EncoderBridge = new EncoderBridge(this);
            }
            return this.EncoderBridge;
        }

        public override bool isAliveBridge()
        {
            return ConnectionObject.isAlive();
        }

        public override bool ReconnectBridge()
        {
            return this.ConnectionObject.OpenConnection();
        }

        /// <summary>
        /// The encoder bytes go out as they are and the reply comes back as it is, with no board
        /// frame around either; this reads until the line is idle.
        /// </summary>
        public override int EncoderSendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout)
        {
            lock (AccessLockOgject)
            {
                Write(WriteArray, WriteLength, WriteTimeout);
                return ReadReply(Read(ReadArray, 0, ReadTimeout));
            }
        }

        /// <summary>
        /// As above, but stops once MaxBytestoRead bytes came.
        /// </summary>
        public override int EncoderSendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout, int MaxBytestoRead)
        {
            lock (AccessLockOgject)
            {
                Write(WriteArray, WriteLength, WriteTimeout);
                return ReadReply(Read(ReadArray, 0, MaxBytestoRead, ReadTimeout));
            }
        }

        /// <summary>
        /// Nothing read is taken as a timeout or a lost link, as the connection reports it.
        /// </summary>
        private int ReadReply(int ReceivedBytes)
        {
            if (ReceivedBytes == 0 && this.ConnectionObject.getLastError() != null)
            {
                throw this.ConnectionObject.getLastError();
            }
            return ReceivedBytes;
        }

        /// <summary>
        /// Returns the number of bytes written; any reply stays in the input buffer.
        /// </summary>
        public override int EncoderSendWithoutResponse(byte[] WriteArray, int WriteLength, int WriteTimeout)
        {
            return Write(WriteArray, WriteLength, WriteTimeout);
        }

        /// <summary>
        /// Sends the enter-NCP request, as NanoMIC does, and says whether any reply came.
        /// </summary>
        public override bool IsEncoderConnected()
        {
            byte[] CommandtoSend = new byte[] { 0xB0, 0x13, 0x58, 0x37, 0x25, 0x01, 0xE8 };
            byte[] Responce = new byte[100];
            generateBridge();
            try
            {
                if (!isAliveBridge())
                {
                    EncoderBridge.Reconnect();
                }
                EncoderBridge.DiscardInBuffer();
                EncoderBridge.DiscardOutBuffer();
                return EncoderBridge.SendWithResponse(CommandtoSend, CommandtoSend.Length, Responce, 500, 500) > 0;
            }
            catch (Exception) { return false; }
        }
    }
}
