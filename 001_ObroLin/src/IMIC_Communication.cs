/*
 * Wraps an inner IConnectionType and passes each connection call through to it. Opening, closing,
 * reads, writes, config changes and buffer discards run under one lock object, so calls from
 * different threads take turns. GetConfig, isAlive, getLastError and the USB-disconnect members
 * skip the lock. Subclasses supply the inner connection, the optional encoder bridge and every
 * encoder operation, and two instances are equal when they share a runtime type and a description.
 */
using System;

namespace ObroLin
{
    /// <summary>
    /// Implements IConnectionType itself, so an instance can stand wherever a plain connection is
    /// expected.
    /// </summary>
    public abstract class IMIC_Communication : IConnectionType
    {
        /// <summary>
        /// Shared by every locked member, and protected so subclasses can take it to keep their own
        /// traffic in turn with these calls.
        /// </summary>
        protected object AccessLockOgject = new object();
          
        /// <summary>
        /// Every forwarding member dereferences it, so a subclass has to assign it before the first
        /// call.
        /// </summary>
        protected IConnectionType ConnectionObject;

        /// <summary>
        /// May be null, in which case CloseConnection only closes the inner connection.
        /// </summary>
        protected IEncoderBridge EncoderBridge;

        public abstract void Dispose();

        public void SetConfig(Connection_Config config)
        {
            lock (this.AccessLockOgject)
                this.ConnectionObject.SetConfig(config);
        }

        public Connection_Config GetConfig() => this.ConnectionObject.GetConfig();

        public bool OpenConnection()
        {
            lock (this.AccessLockOgject)
                return this.ConnectionObject.OpenConnection();
        }

        public void CloseConnection()
        {
            lock (this.AccessLockOgject)
            {
                // The bridge is disconnected before the connection under it is closed, both inside
                // the same lock.
                EncoderBridge?.Disconnect();
                this.ConnectionObject.CloseConnection();
            }
        }

        public bool isAlive() => this.ConnectionObject.isAlive();


        public string ReadExisting()
        {
            lock (this.AccessLockOgject)
                return this.ConnectionObject.ReadExisting();
        }

        public int Read(byte[] data, int offset, int length, int? timeout)
        {
            lock (this.AccessLockOgject)
                return this.ConnectionObject.Read(data, offset, length, timeout);
        }

        public int Read(byte[] data, int offset, int? timeout)
        {
            lock (this.AccessLockOgject)
                return this.ConnectionObject.Read(data, offset, timeout);
        }

        public int Write(byte[] data, int length, int? timeout)
        {
            lock (this.AccessLockOgject)
                return this.ConnectionObject.Write(data, length, timeout);
        }

        public int Write(string data)
        {
            lock (this.AccessLockOgject)
                return this.ConnectionObject.Write(data);
        }

        /// <summary>
        /// Equality needs the same runtime type and equal descriptions, which with the base
        /// getConnectionDescription means equal inner descriptions.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (this.GetType() != obj.GetType())
                return false;
            return (this.getConnectionDescription() == (obj as IMIC_Communication)?.getConnectionDescription());
        }

        /// <summary>
        /// Hashes the same description that Equals compares, so equal instances hash alike; a null
        /// description gives 0.
        /// </summary>
        public override int GetHashCode() => getConnectionDescription()?.GetHashCode() ?? 0;

        public Exception getLastError() => this.ConnectionObject.getLastError();

        public virtual void DiscardInBuffer()
        {
            lock (this.AccessLockOgject)
                this.ConnectionObject.DiscardInBuffer();
        }

        public virtual void DiscardOutBuffer()
        {
            lock (this.AccessLockOgject)
                this.ConnectionObject.DiscardOutBuffer();
        }

        /// <summary>
        /// The type name without its namespace, then the inner description in parentheses.
        /// </summary>
        public virtual string getConnectionDescription() => this.GetType().Name
            + "(" + ConnectionObject.getConnectionDescription() + ")";

        /// <summary>
        /// Returns the inner description without the type prefix, so an inner COM3 gives COM3 here
        /// but SubName(COM3) from getConnectionDescription.
        /// </summary>
        public virtual string getCOMNumber() => this.ConnectionObject.getConnectionDescription();


        public virtual bool USBDisconnected()
        {
           
            return this.ConnectionObject.USBDisconnected();
        }

        public virtual void setUSBDisconnected(bool disconnected) => this.ConnectionObject.setUSBDisconnected(disconnected);

        public abstract bool IsEncoderConnected();

        public abstract int EncoderSendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout);

        public abstract int EncoderSendWithResponse(byte[] WriteArray, int WriteLength, byte[] ReadArray, int WriteTimeout, int ReadTimeout, int MaxBytestoRead);

        public abstract int EncoderSendWithoutResponse(byte[] WriteArray, int WriteLength, int WriteTimeout);

        public abstract IEncoderBridge generateBridge();

        public abstract void DisconnectBridge();

        public abstract bool ReconnectBridge();

        public abstract bool isAliveBridge();
    }
}
