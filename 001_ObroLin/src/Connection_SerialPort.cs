/*
 * Wraps a System.IO.Ports.SerialPort as an IConnectionType. OpenConnection builds and opens a new
 * port from the current Config. Every read and write then goes through Guard, which turns a
 * missing, closed or removed port into USBDisconnectedException and sets the flag that
 * USBDisconnected reports. Errors that are not thrown are kept for getLastError: a failed open or
 * close, or a read that timed out with no bytes.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace ObroLin
{
    /// <summary>
    /// Connection over a serial port. The port is opened by OpenConnection, not by the
    /// constructor; a read waits for the first byte within its timeout, then takes bytes until the
    /// line is idle for ReadTimeout_BetweenPackages ms.
    /// </summary>
    public class Connection_SerialPort : IConnectionType
    {
        /// <summary>
        /// Null until an open succeeds, and again after a failed open or Dispose; Guard reports a
        /// null port as a disconnect.
        /// </summary>
        private SerialPort Port;
        private Connection_SerialPort_Config Config;
        private Exception LastError;
        private bool _USBDisconnected = false;

        public Connection_SerialPort(Connection_SerialPort_Config Config)
        {
            this.Config = Config;
        }

        /// <summary>
        /// A config of any other type leaves Config null, so the next OpenConnection fails and
        /// returns false.
        /// </summary>
        public void SetConfig(Connection_Config config)
        {
            // Taken by the next OpenConnection.
            this.Config = config as Connection_SerialPort_Config;
        }

        public Connection_Config GetConfig()
        {
            return Config;
        }

        /// <summary>
        /// Returns false, with the error kept for getLastError, when the port cannot be opened.
        /// </summary>
        public bool OpenConnection()
        {
            try
            {
                // Closes any port left from an earlier call before a new one is made from the
                // current Config.
                CloseConnection();
                Port = new SerialPort(Config.SerialPortName, Config.BaudRate, Config.Parity, Config.DataBits, Config.StopBits);
                Port.WriteTimeout = Config.WriteTimeout;
                Port.Open();
                _USBDisconnected = false;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex;
                Port = null;
                return false;
            }
        }

        public void CloseConnection()
        {
            try
            {
                // Port stays assigned after closing, so isAlive reports false, and a later read or
                // write fails on the closed port and Guard reports it as a disconnect.
                Port?.Close();
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
        }

        public bool isAlive()
        {
            return Port != null && Port.IsOpen;
        }

        public string ReadExisting()
        {
            return Guard(() => Port.ReadExisting());
        }

        public int Read(byte[] data, int offset, int? timeout)
        {
            // Fills the rest of the buffer and ends after ReadTimeout_BetweenPackages ms of
            // silence. For example, with 64 bytes from offset 0, 10 arriving and then a 5 ms gap,
            // it returns 10.
            return Read(data, offset, data.Length - offset, timeout, Config.ReadTimeout_BetweenPackages);
        }

        /// <summary>
        /// Stops after length bytes, or when timeout ms pass with no new byte.
        /// </summary>
        public int Read(byte[] data, int offset, int length, int? timeout)
        {
            return Read(data, offset, length, timeout, timeout.Value);
        }

        private int Read(byte[] data, int offset, int length, int? timeout, int idleTimeout)
        {
            return Guard(() =>
            {
                int read = 0;
                try
                {
                    // SerialPort.Read waits up to ReadTimeout for the first byte and returns as
                    // soon as any arrive, so this is the wait for a package to start.
                    Port.ReadTimeout = timeout.Value;
                    read = Port.Read(data, offset, length);
                    // After the first byte the wait becomes the idle gap, at least 1 ms; a
                    // negative setting such as SerialPort's -1 (wait forever) would keep the loop
                    // blocked.
                    Port.ReadTimeout = Math.Max(1, idleTimeout);
                    while (read < length)
                        read += Port.Read(data, offset + read, length - read);
                }
                catch (TimeoutException ex)
                {
                    // A timeout ends the read with whatever came, and the count is returned rather
                    // than thrown. A timeout is kept as an error only when no byte arrived at all.
                    if (read == 0)
                        LastError = ex;
                }
                return read;
            });
        }

        public int Write(byte[] data, int length, int? timeout)
        {
            return Guard(() =>
            {
                // With no timeout given, the one from Config or from the last call stays in force.
                if (timeout.HasValue)
                    Port.WriteTimeout = timeout.Value;
                // Always writes from index 0. A TimeoutException from here is not one Guard
                // converts, so it reaches the caller as is.
                Port.Write(data, 0, length);
                return length;
            });
        }

        public int Write(string data)
        {
            return Guard(() =>
            {
                Port.Write(data);
                return data.Length;
            });
        }

        public Exception getLastError()
        {
            return LastError;
        }

        public void DiscardInBuffer()
        {
            // Does nothing rather than throw when the port is not open, unlike reads and writes.
            if (isAlive())
                Port.DiscardInBuffer();
        }

        public void DiscardOutBuffer()
        {
            if (isAlive())
                Port.DiscardOutBuffer();
        }

        public string getConnectionDescription()
        {
            return Config?.SerialPortName;
        }

        public bool USBDisconnected()
        {
            return _USBDisconnected;
        }

        public void setUSBDisconnected(bool disconnected)
        {
            _USBDisconnected = disconnected;
        }

        public void Dispose()
        {
            CloseConnection();
            Port?.Dispose();
            // With Port null, any later read or write throws USBDisconnectedException until
            // OpenConnection makes a new port.
            Port = null;
        }

        /// <summary>
        /// A port that is not open, or was removed while open, gives USBDisconnectedException.
        /// </summary>
        private T Guard<T>(Func<T> io)
        {
            if (Port == null)
            {
                throw new USBDisconnectedException("Device is Disconnected.");
            }
            try
            {
                return io();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is IOException)
            {
                // Stays set until a successful OpenConnection or setUSBDisconnected clears it.
                _USBDisconnected = true;
                throw new USBDisconnectedException("Device is Disconnected.", ex);
            }
        }
    }

    /// <summary>
    /// The serial connection to an ELMO drive.
    /// </summary>
    public class Connection_SerialPort_Elmo : Connection_SerialPort
    {
        public Connection_SerialPort_Elmo(Connection_SerialPort_Config Config) : base(Config)
        {
        }
    }
}
