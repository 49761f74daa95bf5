using System;

namespace ObroLin
{
    /// <summary>
    /// One physical or emulated link to a board; IMIC_Communication forwards each of these calls
    /// to the connection it wraps. Timeouts are in milliseconds.
    /// </summary>
    public interface IConnectionType : IDisposable
    {
        void SetConfig(Connection_Config config);
        Connection_Config GetConfig();
        bool OpenConnection();
        void CloseConnection();
        bool isAlive();
        string ReadExisting();
        int Read(byte[] data, int offset, int length, int? timeout);
        int Read(byte[] data, int offset, int? timeout);
        int Write(byte[] data, int length, int? timeout);
        int Write(string data);
        Exception getLastError();
        void DiscardInBuffer();
        void DiscardOutBuffer();
        string getConnectionDescription();
        bool USBDisconnected();
        void setUSBDisconnected(bool disconnected);
    }
}
