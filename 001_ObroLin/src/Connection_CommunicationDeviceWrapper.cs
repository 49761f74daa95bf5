namespace ObroLin
{
    public class Connection_CommunicationDeviceWrapper
    {
        /// <summary>
        /// One Plug and Play entity as USBDevices reads it: vid and pid as 4 hex digits when the
        /// PNP id has them, COMPort when the caption names one ("COM5").
        /// </summary>
        public class ComPort
        {
            public string name;
            public string PNP_ID;
            public string vid;
            public string pid;
            public string description;
            public string COMPort;
        }
    }
}
