/*
 * Encoder drivers reach a board only through IEncoderBridge, and EncoderBridge implements it by
 * forwarding each call to the IMIC_Communication it was given, with no state or checks of its own.
 * Arguments and results pass through unchanged, so timeouts, read limits and failures are whatever
 * the board's methods do.
 */
namespace ObroLin
{
    /// <summary>
    /// What an encoder driver sees of a board: a link that carries encoder bytes to the encoder
    /// and its reply back.
    /// </summary>
    public interface IEncoderBridge
    {
        void Disconnect();
        bool Reconnect();
        bool isAlive();
        string getConnectionDescription();
        void DiscardInBuffer();
        void DiscardOutBuffer();
        int SendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout);
        int SendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout, int MaxBytestoRead);
        int SendWithOutResponse(byte[] WriteArray, int WriteLength, int WriteTimeout);
    }

    /// <summary>
    /// The bridge a board hands out from generateBridge(); every call goes to that board.
    /// </summary>
    internal class EncoderBridge : IEncoderBridge
    {
        /// <summary>
        /// This is the only state. The constructor sets it and nothing reassigns it, so every call
        /// on one bridge reaches the same board.
        /// </summary>
        private IMIC_Communication MIC;

        internal EncoderBridge(IMIC_Communication MIC)
        {
            this.MIC = MIC;
        }

        public void Disconnect() => MIC.DisconnectBridge();

        public bool Reconnect() => MIC.ReconnectBridge();

        public bool isAlive() => MIC.isAliveBridge();

        /// <summary>
        /// The description and buffer discards go to the board's general methods, while the
        /// connection calls above use its bridge-specific ones.
        /// </summary>
        public string getConnectionDescription() => MIC.getConnectionDescription();

        public void DiscardInBuffer() => MIC.DiscardInBuffer();

        public void DiscardOutBuffer() => MIC.DiscardOutBuffer();

        /// <summary>
        /// Both SendWithResponse overloads pass their arguments in the same order, and the longer
        /// one adds MaxBytestoRead last.
        /// </summary>
        public int SendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout)
            => MIC.EncoderSendWithResponse(WriteArray, WriteLength, ReadArray, WriteTimeout, ReadTimeout);

        public int SendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout, int MaxBytestoRead)
            => MIC.EncoderSendWithResponse(WriteArray, WriteLength, ReadArray, WriteTimeout, ReadTimeout, MaxBytestoRead);

        public int SendWithOutResponse(byte[] WriteArray, int WriteLength, int WriteTimeout)
            => MIC.EncoderSendWithoutResponse(WriteArray, WriteLength, WriteTimeout);
    }
}
