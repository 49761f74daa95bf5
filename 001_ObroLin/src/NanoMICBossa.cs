using System.IO.Ports;
using System.Runtime.Remoting;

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
        /// factory even if the caller never disposes.
        /// </summary>
        ~NanoMICBossa()
        {
            Dispose();
        }
        public override void Dispose()
        {
            this.ConnectionObject.Dispose();
            Factory.RemoveCommunicationItem(this);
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
    }
}
