namespace ObroLin
{
    /// <summary>
    /// Settings of a connection through the board's FT4232 chip; UartPortName is the COM port of
    /// its UART channel, which Factory does not open again as a serial BlueBox.
    /// </summary>
    public class Connection_FT4232_Config : Connection_Config
    {
        public string UartPortName;
    }
}
