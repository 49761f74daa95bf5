using System.IO.Ports;

namespace ObroLin
{
    /// <summary>
    /// Settings for Connection_SerialPort; the timeouts are in milliseconds. Public fields, so
    /// that Connection_Config reads and writes them by name.
    /// </summary>
    public class Connection_SerialPort_Config : Connection_Config
    {
        public string SerialPortName;
        public int BaudRate;
        public Parity Parity;
        public int DataBits;
        public StopBits StopBits;
        public int WriteTimeout;
        public int ReadTimeout_BetweenPackages;

        public Connection_SerialPort_Config(string portName)
        {
            SerialPortName = portName;
            // The SerialPort defaults: 9600 8N1.
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            WriteTimeout = 500;
            ReadTimeout_BetweenPackages = 5;
        }
    }
}
