/*
 * Talks to a multi-turn counter through the encoder bridge using short XOR-checksummed byte
 * frames, and decodes big-endian values from the replies. ReadMultiturnNew builds its frame in the
 * shared TransmitBuffer and relies on the class's SendWithResponse and ParseResponse. The Mt
 * methods wrap a multi-turn command in a header from GenerateQuadrawCommandSendToMultiturn and
 * send it through MTSendCommandGetResponse. Every exchange first clears both the class buffers and
 * the bridge's port buffers, so leftover bytes cannot mix into a reply.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ObroLin;
using QuateTec;

namespace QuateTec
{
    public partial class BriraTor
    {
        /// <summary>
        /// Leaves uint.MaxValue in the out value whenever it returns false.
        /// </summary>
        public bool ReadMultiturnNew(out uint MultiturnPosition)
        {
            MultiturnPosition = uint.MaxValue;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0] = 176;
            TransmitBuffer[1] = 22;
            TransmitBuffer[2] = 1;
            // The last byte is the XOR of the first three, so 176 ^ 22 ^ 1 gives 167.
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
            try
            {
                // Sends 4 bytes and expects exactly 8 back; any other length or a failed parse
                // returns false.
                int length = SendWithResponse(4, 8, 50, 60);
                if (8 != length || !ParseResponse(length))
                    return false;
                byte lsB0 = ReceiveBuffer[6];
                byte msB0 = ReceiveBuffer[5];
                byte lsB1 = ReceiveBuffer[4];
                byte msB1 = ReceiveBuffer[3];
                // Reply bytes 3 to 6 are read most significant first, so 00 01 02 03 becomes
                // 0x00010203, which is 66051.
                MultiturnPosition = (uint)(msB1 << 24 | lsB1 << 16 | msB0 << 8) | lsB0;				
                return true;
            }
            catch (USBDisconnectedException ex)
            {
                // A USB disconnect goes to the caller, while any other exception becomes a false
                // return.
                throw ex;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private byte[] GenerateQuadrawCommandSendToMultiturn(byte[] multiturnCommand, byte numberOfReceiveBytes, byte timeout)
        {
            // The checked cast throws OverflowException for commands longer than 255 bytes.
            return new byte[6] { 176, 22, 2, checked((byte)multiturnCommand.Length), numberOfReceiveBytes, timeout }.Concat(multiturnCommand).ToArray();
        }

        private byte[] MTSendCommandGetResponse(byte[] TxBuffer, int bytesToRead, int SendTimeout, int ReceiveTimeout)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            byte checksum = 0;
            for (int index = 0; index < TxBuffer.Length; ++index)
                checksum ^= TxBuffer[index];
            // Appends the XOR of every byte, so callers pass the frame without a checksum.
            TxBuffer = TxBuffer.Concat(new byte[1] { checksum }).ToArray();
            byte[] buffer = new byte[bytesToRead];
            try
            {
                encoderBridge.SendWithResponse(TxBuffer, TxBuffer.Length, buffer, SendTimeout, ReceiveTimeout, bytesToRead);
            }
            catch (Exception ex)
            {
                // Shows the error to the user and returns null; callers treat null as failure.
                MessageBox.Show(ex.Message);
                return null;
            }
            return buffer;
        }

        public bool MtGetCounter(out int MultiturnCounter)
        {
            MultiturnCounter = -1;
            byte[] multiturnCommand = new byte[2] { 1, 1 };
            byte numberOfReceiveBytes = 4;
            byte timeout = 50;
            byte[] TxBuffer = GenerateQuadrawCommandSendToMultiturn(multiturnCommand, numberOfReceiveBytes, timeout);
            // Five bytes of frame overhead plus the 4 data bytes gives 9 bytes to read.
            int bytesToRead = numberOfReceiveBytes + 5;
            checked
            {
                // With timeout 50, the send and receive timeouts are each 150 ms.
                byte[] response = MTSendCommandGetResponse(TxBuffer, bytesToRead, timeout + 100, timeout + 100);
                if (response == null)
                    return false;
                if (response.Length == bytesToRead)
                {
                    byte lsB0 = response[7];
                    byte msB0 = response[6];
                    byte lsB1 = response[5];
                    byte msB1 = response[4];
                    // A status byte of 1 in position 3 marks a failed exchange, and the counter
                    // stays -1.
                    if (response[3] == 1)
                        return false;
                    // Combines bytes 4 to 7 in big-endian order into a signed value.
                    MultiturnCounter = msB1 << 24 | lsB1 << 16 | msB0 << 8 | lsB0;
                    return true;
                }
            }
            return false;
        }

        public bool MtReset()
        {
            byte[] multiturnCommand = new byte[2] { 4, 4 };
            byte numberOfReceiveBytes = 1;
            byte timeout = 50;
            int length = checked(numberOfReceiveBytes + 5);
            byte[] TxBuffer = GenerateQuadrawCommandSendToMultiturn(multiturnCommand, numberOfReceiveBytes, timeout);
            byte[] response = MTSendCommandGetResponse(TxBuffer, length, timeout + 100, timeout + 100);
            if (response == null)
            {
                MessageBox.Show("MtGetFWversion() failed:\nnull response", "Multi-turn");
                return false;
            }
            // Compares the last reply byte with Functions.Buffer_Checksum over the whole reply.
            if (response[checked(length - 1)] != Functions.Buffer_Checksum(response))
            {
                MessageBox.Show("MtGetFWversion() failed:\nWrong check-sum", "Multi-turn");
                return false;
            }
            if (response.Length != length)
            {
                MessageBox.Show("MtGetFWversion() failed:\nWrong response length", "Multi-turn");
                return false;
            }
            if (response[3] == 1)
            {
                MessageBox.Show("MtGetFWversion() failed:\nTime-out", "Multi-turn");
                return false;
            }
            // Succeeds only when reply byte 4 equals 4, the same value as the command bytes.
            return response[4] == 4;
        }
    }
}
