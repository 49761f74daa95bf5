/*
 * Lets code written against IConnectionType run over an A_Emulator_Object instead of a real port.
 * Writes go straight to the stub, and reads poll it one byte at a time. Both Read overloads first
 * spin until a byte arrives within the timeout, then copy bytes into the caller's array until a
 * stop condition is met. One overload stops when the line goes idle; the other stops at a byte
 * count or an idle gap. Open, close and dispose do nothing, and isAlive is always true.
 * Port-closed and access errors become USBDisconnectedException and set a flag that stays set
 * until setUSBDisconnected clears it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ObroLin.Emulator
{
    public class Connection_Stub : IConnectionType
    {
        private A_Emulator_Object Stub;
        private Connection_Stub_Config Config;
        /// <summary>
        /// Assigned only when a read times out, and returned by getLastError.
        /// </summary>
        private System.Exception LastError;
        /// <summary>
        /// Once set, any later exception from a read is rethrown as USBDisconnectedException.
        /// </summary>
        private bool _USBDisconnected = false;

        public Connection_Stub(A_Emulator_Object Stub, Connection_Config Config)
        {
            this.Stub = Stub;
            // The "as" cast leaves Config null when the config is not a Connection_Stub_Config, so
            // a later Read would fail on Config.ReadBufferSize.
            this.Config = Config as Connection_Stub_Config;
        }


        public void CloseConnection()
        {
        }

        public void DiscardInBuffer()
        {
            Stub.DiscardInBuffer();
        }

        public void DiscardOutBuffer()
        {
        }

        public void Dispose()
        {
        }

        public Connection_Config GetConfig()
        {
            return Config;
        }

        public string getConnectionDescription()
        {
            return Config?.StubName;
        }

        public System.Exception getLastError()
        {
            return LastError;
        }

        public bool isAlive()
        {
            return true;
        }

        public bool OpenConnection()
        {
            return true;
        }

        /// <summary>
        /// Reads everything that arrives until the line goes idle, with no length limit apart from
        /// the size of data.
        /// </summary>
        public int Read(byte[] data, int offset, int? timeout)
        {
            try
            {
                var tempoffset = 0;
                // A null timeout makes .Value throw InvalidOperationException. The catch below
                // rethrows it unchanged because its message is not the port-closed one.
                var timeoutValue = timeout.Value;
                var byteRead = 0;
                // A new buffer of ReadBufferSize bytes (0x1000000 by default) is allocated on
                // every call.
                byte[] ReadArray = new byte[Config.ReadBufferSize];
                // Timeout when the spin expires or nothing was read. On timeout the method returns
                // 0 and stores a TimeoutException in LastError.
                if (!(SpinWait.SpinUntil(() =>
                    {
                        byteRead += Stub.Read(ReadArray, byteRead, 1);
                        return byteRead > 0;
                    }, timeoutValue)
                    && byteRead > 0) || byteRead == 0)
                {
                    LastError = new TimeoutException();
                    return 0;
                }

                // The stopwatch measures the gap since the last byte, not the total read time.
                Stopwatch sw = new Stopwatch();
                sw.Start();
                do
                {
                    if (byteRead > 0)
                    {
                        // A copy that would pass the end of data is cut there, and the bytes
                        // beyond it are dropped.
                        var copied = Math.Min(byteRead, data.Length - (offset + tempoffset));
                        Buffer.BlockCopy(ReadArray, 0, data, offset + tempoffset, copied);
                        tempoffset += copied;
                    }
                    Thread.Sleep(0);
                    byteRead = Stub.Read(ReadArray, 0, 1);
                    if (byteRead > 0)
                    {
                        // Each byte restarts the gap timer. With ReadTimeout_BetweenPackages = 20,
                        // the loop ends 20 ms after the last byte; with 0 it ends at the first
                        // empty poll.
                        sw.Restart();
                    }
                } while ((byteRead > 0 || sw.ElapsedMilliseconds < Config.ReadTimeout_BetweenPackages));

                // The count of bytes copied, which can be fewer than those received if data filled
                // up.
                return tempoffset;

            }
            catch (InvalidOperationException IOex)
            {
                // Sometimes we can get this exception when we disconnect the device, when the port is closed.
                if (IOex.Message.ToLower().StartsWith("the port is closed"))
                {
                    // The flag is set before the throw, so the catch-all below also reports later
                    // failures as disconnects.
                    _USBDisconnected = true;
                    throw new USBDisconnectedException("Device is Disconnected.", IOex);
                }
                throw;
            }
            catch (UnauthorizedAccessException uaex)
            {
                _USBDisconnected = true;
                // Here we receive UnauthorizedAccessException. We are coming to this, when we try to write to disconnected serial port or when we read serial port while device was disconnected.
                throw new USBDisconnectedException("Device is Disconnected.", uaex);
            }
            catch (Exception)
            {
                if (_USBDisconnected)
                {
                    throw new USBDisconnectedException("Device is Disconnected.");
                }
                throw;
            }
        }

        /// <summary>
        /// Stops when length bytes are in data, or when no byte has come for timeoutValue ms.
        /// timeoutValue serves as both the first-byte timeout and the idle gap.
        /// </summary>
        public int Read(byte[] data, int offset, int length, int? timeout)
        {
            try
            {
                var tempoffset = 0;
                var timeoutValue = timeout.Value;
                var byteRead = 0;
                byte[] ReadArray = new byte[Config.ReadBufferSize];
                if (!(SpinWait.SpinUntil(() =>
                {
                    byteRead += Stub.Read(ReadArray, byteRead, 1);
                    return byteRead > 0;
                }, timeoutValue)
                   && byteRead > 0) || byteRead == 0)
                {
                    LastError = new TimeoutException();
                    return 0;
                }

                
                var sw = new Stopwatch();
                sw.Start();

                while (true)
                {
                    if (byteRead > 0)
                    {
                        // Bytes beyond the end of data are dropped, and tempoffset stops at
                        // data.Length.
                        if (offset + tempoffset + byteRead > data.Length)
                        {
                            Buffer.BlockCopy(ReadArray, 0, data, offset + tempoffset, data.Length - (offset + tempoffset));
                            tempoffset += data.Length - (offset + tempoffset);
                        }
                        else
                        {
                            Buffer.BlockCopy(ReadArray, 0, data, offset + tempoffset, byteRead);
                            tempoffset += byteRead;
                        }
                    }
                    // With length 4, the loop ends as soon as 4 bytes have been copied, even if
                    // more are waiting in the stub.
                    if (tempoffset >= length)
                    {
                        break;
                    }
                    if (sw.ElapsedMilliseconds > timeoutValue)
                        break;
                    Thread.Sleep(0);
                    byteRead = Stub.Read(ReadArray, 0, 1);
                    if (byteRead > 0)
                    {
                        sw.Restart();
                    }
                }
                return tempoffset;
            }
            catch (InvalidOperationException IOex)
            {
                // Sometimes we can get this exception when we disconnect the device, when the port is closed.
                if (IOex.Message.ToLower().StartsWith("the port is closed"))
                {
                    _USBDisconnected = true;
                    throw new USBDisconnectedException("Device is Disconnected.", IOex);
                }
                throw;
            }
            catch (UnauthorizedAccessException uaex)
            {
                _USBDisconnected = true;
                // Here we receive UnauthorizedAccessException. We are coming to this, when we try to write to disconnected serial port or when we read serial port while device was disconnected.
                throw new USBDisconnectedException("Device is Disconnected.", uaex);
            }
            catch (Exception)
            {
                if (_USBDisconnected)
                {
                    throw new USBDisconnectedException("Device is Disconnected.");
                }
                throw;
            }
        }

        /// <summary>
        /// BitConverter.ToString joins bytes as dash-separated hex, so bytes 0xAA, 0x3B give
        /// "AA-3B". No waiting bytes give an empty string.
        /// </summary>
        public string ReadExisting()
        {
            // Hex text of the bytes that were waiting.
            var arr = new byte[Config.ReadBufferSize];
            var count = Stub.ReadExisting(arr, 0);
            return BitConverter.ToString(arr, 0, count);
        }

        public void SetConfig(Connection_Config config)
        {
            // Same cast as in the constructor: a config of another type leaves Config null.
            this.Config = config as Connection_Stub_Config;
        }

        public bool USBDisconnected()
        {
            return _USBDisconnected;
        }

        /// <summary>
        /// The only place the disconnect flag is cleared.
        /// </summary>
        public void setUSBDisconnected(bool disconnected)
        {
            _USBDisconnected = disconnected;
        }

        /// <summary>
        /// The timeout is not used. The first length bytes of data, starting at index 0, go to the
        /// stub.
        /// </summary>
        public int Write(byte[] data, int length, int? timeout)
        {
            return Stub.Write(data, 0, length);
        }

        public int Write(string data)
        {
            return Stub.Write(data);
        }
    }
}
