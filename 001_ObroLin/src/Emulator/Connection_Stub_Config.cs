/*
 * Holds the stub connection's name, timeouts and buffer sizes. Both buffers default to 0x1000000
 * bytes, the encoding to code page 1252, and the timeouts to 0.
 */
using System.Text;

namespace ObroLin.Emulator
{
    public class Connection_Stub_Config : Connection_Config
    {
 
        public string SerialNumber { get { return StubName; } }

        public string StubName;
        public int WriteTimeout;
        public int ReadTimeout;
        /// <summary>
        /// Left at 0, Connection_Stub.Read returns at the first empty poll after data.
        /// </summary>
        public int ReadTimeout_BetweenPackages;
        public int WriteBufferSize;
        public int ReadBufferSize;
        public Encoding encoding;

        public Connection_Stub_Config(string StubName)
        {
            this.StubName = StubName;
            WriteBufferSize = 0x1000000;
            ReadBufferSize = 0x1000000;
            encoding = Encoding.GetEncoding(1252);
        }
    }
}
