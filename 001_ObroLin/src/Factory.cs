/*
 * Keeps one static registry of microcontroller boards reached over serial ports and raises
 * DeviceAdded or DeviceRemoved when entries are added or dropped. AutoConnect starts USB
 * monitoring on its first call, then scans each requested family in a fixed order. For each family
 * it matches ports against that family's vendor/product ids, wraps every usable port in the
 * matching board class, registers it and announces it. After that, hot-plug events from the
 * monitor arrive through the two private handlers, which register new boards or close and
 * unregister unplugged ones. Writes to the shared list happen under a lock on the list itself, and
 * the events are raised outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObroLin
{
    public static class Factory
    {
        /// <summary>
        /// Each value is a single bit so callers can OR several together; AutoConnect tests them
        /// with bitwise AND, so a value like BlueBox|ELMO (1|8 = 9) selects exactly those two
        /// scans.
        /// </summary>
        public enum MIC_Type
        {
            BlueBox = 1,

            nanoMIC = 4,

            ELMO = 8,

            nanoMICBossa = 32,

            /// <summary>
            /// When this bit is set, AutoConnect runs every family scan regardless of the other
            /// bits.
            /// </summary>
            All = 128,

            OnlyWithEncoderConnected = 256,
        }

        /// <summary>
        /// Registry of every board Factory has created or been told about, shared by AutoConnect,
        /// the hot-plug handlers, RemoveCommunicationItem and StubConnect. AutoConnectAll hands out
        /// a read-only wrapper over this same list, so later additions and removals show through
        /// it.
        /// </summary>
        static private readonly List<IMIC_Communication> list = new List<IMIC_Communication>();

        /// <summary>
        /// In every raise shown here the sender argument is null, so subscribers must identify the
        /// board by the second argument.
        /// </summary>
        public delegate void USBChangedHandler(object sender, IMIC_Communication IMIC_Comm_device);
        public static event USBChangedHandler DeviceAdded;
        public static event USBChangedHandler DeviceRemoved;
        
        /// <summary>
        /// Stays null until the first AutoConnect setup task runs; after that it is never replaced,
        /// so the handlers are wired exactly once.
        /// </summary>
        static private ObroLin.USBDevices USBDevices = null;

        /// <summary>
        /// Builds a NanoMIC over a plain serial connection using the caller's config exactly as
        /// given.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        static private NanoMIC Create_NanoMIC(Connection_SerialPort_Config config)
        {
            //create NanoMIC with serial port connection
            return new NanoMIC(new Connection_SerialPort(config));
        }
        /// <summary>
        /// Builds a BlueBox from the config as given, without the 115200 baud rate and
        /// latency-based timeout that AutoConnect applies.
        /// </summary>
        static private BlueBox Create_BlueBox(Connection_SerialPort_Config config)
        {
            return new BlueBox(new Connection_SerialPort(config));
        }
        /// <summary>
        /// Scans the families in the order NanoMIC, BlueBox, ELMO, nanoMICBossa. With OneType true
        /// it returns the first newly registered board and skips the remaining scans; otherwise it
        /// registers everything it finds and returns null. It also returns null when nothing new
        /// turns up, and exceptions inside any scan are swallowed.
        /// </summary>
        public static object AutoConnect(MIC_Type MicType, bool OneType) 
        {
            
            // Monitoring is started on a worker task so that only the first call pays for it;
            // every device branch waits on this task before touching USBDevices, which is null
            // until the task has run. The lock keeps two first calls from starting two monitors.
            var TaskSetup = Task.Factory.StartNew(() =>
            {
                // Locking on the list also serializes monitor creation with every other registry
                // access.
                lock (list)
                {
                    if (USBDevices == null)
                    {
                        // The handlers are attached before monitoring starts, so any event the
                        // monitor raises once started reaches them.
                        USBDevices = new ObroLin.USBDevices();
                        USBDevices.USBDeviceAdded += USBDevices_USBDeviceAdded;
                        USBDevices.USBDeviceRemoved += USBDevices_USBDeviceRemoved;
                        USBDevices.startMonitoring();
                    }
                }
            });
            //--------NANOMIC-------

            if ((MicType & ObroLin.Factory.MIC_Type.All) == ObroLin.Factory.MIC_Type.All || (MicType & ObroLin.Factory.MIC_Type.nanoMIC) == ObroLin.Factory.MIC_Type.nanoMIC)
            {
                // look for NanoMIC devices
                TaskSetup.Wait();
                // A failure anywhere in this scan is swallowed, so the later family scans still
                // run.
                try
                {
                    IEnumerable<IMIC_Communication> exsistingNanoMIC;
                    lock (list)
                    {
                        // Snapshots boards whose config has a SerialPortName whose text is not
                        // "False" (false.ToString()). ToList runs inside the lock so the snapshot
                        // stays valid after it is released.
                        exsistingNanoMIC = list.Where(z => z.GetConfig().getParamValueIfExist("SerialPortName") != null && z.GetConfig().getParamValueIfExist("SerialPortName").ToString() != false.ToString()).ToList();
                    }
                    // The ports already held by listed boards are passed to Filter together with
                    // this family's id list.
                    var comPorts = exsistingNanoMIC.Select(z =>new Connection_CommunicationDeviceWrapper.ComPort { COMPort = z.GetConfig().getParamValueIfExist("SerialPortName").ToString() }).ToList();
                    foreach (var port in USBDevices.Filter(PID_VID.List[ObroLin.Factory.MIC_Type.nanoMIC], comPorts))
                    {
                        // A port with no COM name cannot be opened, so it is skipped.
                        if (port.COMPort == null)
                            continue;
                        // A per-port try means one port that fails to open does not stop the loop
                        // over the rest.
                        try
                        {
                            NanoMIC mic = new NanoMIC(new Connection_SerialPort(new Connection_SerialPort_Config(port.COMPort)));
                            if (!list.Contains(mic))
                            {
                                // The list is locked for writes and for the LINQ read above, but
                                // the Contains check runs without the lock and can race with the
                                // USB event handlers.
                                lock (list)
                                {
                                    list.Add(mic);
                                }
                                    
                                if (DeviceAdded != null)
                                {
                                    DeviceAdded(null, mic);
                                }
                                // Returning here skips the remaining ports and all later family
                                // scans.
                                if (OneType)
                                {
                                    return mic;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                    }
                }
                catch (Exception ex)
                {
                }
            }
            //--------BLUEBOX-------
            if ((MicType & ObroLin.Factory.MIC_Type.All) == ObroLin.Factory.MIC_Type.All || (MicType & ObroLin.Factory.MIC_Type.BlueBox) == ObroLin.Factory.MIC_Type.BlueBox)
            {
                // Waiting is cheap once the setup task has finished, so each selected branch can
                // wait on its own.
                TaskSetup.Wait();

                try
                {
                    IEnumerable<IMIC_Communication> exsistingBlueBoxMIC;
                    lock (list)
                    {
                        exsistingBlueBoxMIC = list.Where(z => z.GetConfig().getParamValueIfExist("SerialPortName") != null && z.GetConfig().getParamValueIfExist("SerialPortName").ToString() != false.ToString()).ToList();
                    }
                    var comPortsBlueBox = exsistingBlueBoxMIC.Select(z => new Connection_CommunicationDeviceWrapper.ComPort { COMPort = z.GetConfig().getParamValueIfExist("SerialPortName").ToString() }).ToList();
                    // Serial ports whose vid/pid belongs to no known family and is not on the
                    // ignore list are also treated as BlueBox candidates.
                    IEnumerable<Connection_CommunicationDeviceWrapper.ComPort> unknownPortsBlueBox = USBDevices.FilterComportsOnly(comPortsBlueBox).Where(z=>!PID_VID.isContainedValue(z.vid, z.pid) && !PID_VID.isIgnoredDevice(z.vid, z.pid)).ToList();
                    // Unlike the other branches, this Filter call gets null instead of the list of
                    // ports already in use.
                    List<Connection_CommunicationDeviceWrapper.ComPort> PuertosBlueBoxEncontrados = USBDevices.Filter(PID_VID.List[ObroLin.Factory.MIC_Type.BlueBox], null);
                    // The unknown ports are merged in only when there are some; Union drops
                    // entries that are equal under the ComPort type's equality.
                    if (unknownPortsBlueBox != null && PuertosBlueBoxEncontrados != null && unknownPortsBlueBox.Count() > 0)
                    {
                        PuertosBlueBoxEncontrados = PuertosBlueBoxEncontrados.Union(unknownPortsBlueBox).ToList();
                    }
                    foreach (var device in PuertosBlueBoxEncontrados)
                    {
                        if (device.COMPort != null)
                        {
                            try
                            {
                                bool heldByFT4232;
                                lock (list)
                                {
                                    // Skips a port that a listed FT4232 connection already uses as
                                    // its UART. The exact-type comparison means subclasses of
                                    // Connection_FT4232_Config are not counted.
                                    heldByFT4232 = list.Any(o => typeof(Connection_FT4232_Config) == o.GetConfig().GetType() && ((Connection_FT4232_Config)o.GetConfig()).UartPortName == device.COMPort);
                                }
                                if (!heldByFT4232)
                                {
                                    var config = new Connection_SerialPort_Config(device.COMPort);
                                    config.BaudRate = 115200;
                                    // The gap allowed between packages is the port's FTDI latency
                                    // plus 5, in the unit getLatency returns; a latency of 16
                                    // gives 21.
                                    config.ReadTimeout_BetweenPackages = Connection_FTDI.getLatency(config.SerialPortName) + 5;
                                    BlueBox mic = new BlueBox(new Connection_SerialPort(config));
                                    if (!list.Contains(mic))
                                    {
                                        lock (list)
                                        {
                                            list.Add(mic);
                                        }
                                        if (DeviceAdded != null)
                                        {
                                            DeviceAdded(null, mic);
                                        }
                                        if (OneType)
                                        {
                                            return mic;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                }

            }
            //--------ELMO-------
            if ((MicType & ObroLin.Factory.MIC_Type.All) == ObroLin.Factory.MIC_Type.All || (MicType & ObroLin.Factory.MIC_Type.ELMO) == ObroLin.Factory.MIC_Type.ELMO)
            {
                // look for ELMO devices
                TaskSetup.Wait();
                try
                {
                    IEnumerable<IMIC_Communication> exsistingELMO;
                    lock (list)
                    {
                        exsistingELMO = list.Where(z => z.GetConfig().getParamValueIfExist("SerialPortName") != null && z.GetConfig().getParamValueIfExist("SerialPortName").ToString() != false.ToString()).ToList();
                    }
                    var comPorts = exsistingELMO.Select(z => new Connection_CommunicationDeviceWrapper.ComPort { COMPort = z.GetConfig().getParamValueIfExist("SerialPortName").ToString() }).ToList();
                    foreach (var port in USBDevices.Filter(PID_VID.List[ObroLin.Factory.MIC_Type.ELMO], comPorts))
                    {
                        if (port.COMPort != null)
                        {
                            try
                            {
                                // ELMO boards get their own serial connection class at 115200
                                // baud, with no latency-based timeout.
                                var elmo=  new ELMO(new Connection_SerialPort_Elmo(new Connection_SerialPort_Config(port.COMPort) { BaudRate = 115200 }));
                                if (!list.Contains(elmo))
                                {
                                    lock (list)
                                    {
                                        list.Add(elmo);
                                    }

                                    if (DeviceAdded != null)
                                    {
                                        DeviceAdded(null, elmo);
                                    }
                                    if (OneType)
                                    {
                                        return elmo;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            //--------NANO MIC - BOSSA-------

            if ((MicType & Factory.MIC_Type.All) == Factory.MIC_Type.All || (MicType & Factory.MIC_Type.nanoMICBossa) == Factory.MIC_Type.nanoMICBossa)
            {
                // look for NanoMIC devices
                TaskSetup.Wait();
                try
                {
                    IEnumerable<IMIC_Communication> exsistingnanoMIC_Bossa;
                    lock (list)
                    {
                        exsistingnanoMIC_Bossa = list.Where(z => z.GetConfig().getParamValueIfExist("SerialPortName") != null && z.GetConfig().getParamValueIfExist("SerialPortName").ToString() != false.ToString()).ToList();
                    }
                    var comPorts = exsistingnanoMIC_Bossa.Select(z => new Connection_CommunicationDeviceWrapper.ComPort { COMPort = z.GetConfig().getParamValueIfExist("SerialPortName").ToString() }).ToList();
                    foreach (var port in USBDevices.Filter(PID_VID.List[ObroLin.Factory.MIC_Type.nanoMICBossa], comPorts))
                    {
                        if (port.COMPort != null)
                        {
                            try
                            {
                                // nanoMICBossa uses the same plain serial connection and default
                                // config as NanoMIC.
                                NanoMICBossa nanoMICBossa = new NanoMICBossa(new Connection_SerialPort(new Connection_SerialPort_Config(port.COMPort)));
                                if (!list.Contains(nanoMICBossa))
                                {
                                    lock (list)
                                    {
                                        list.Add(nanoMICBossa);
                                    }

                                    if (DeviceAdded != null)
                                    {
                                        DeviceAdded(null, nanoMICBossa);
                                    }
                                    if (OneType)
                                    {
                                        return nanoMICBossa;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // Reached when OneType is false, or when no selected scan registered a new board.
            return null; //if nothing was found...
        }

        public static object AutoConnectFirst(MIC_Type MicType)
        {
            // Returns the first board registered by this call, or null; boards found earlier are
            // not returned.
            return AutoConnect(MicType, true);
        }
        public static System.Collections.ObjectModel.ReadOnlyCollection<IMIC_Communication> AutoConnectAll(MIC_Type MicType)
        {
            // The return value is discarded because with OneType false it is null.
            AutoConnect(MicType, false);
            // The result includes every registered board, including ones found earlier,
            // hot-plugged or stubbed, not just those from this scan.
            return list.AsReadOnly(); 
        }

        //removed
        static void USBDevices_USBDeviceRemoved(object sender, Connection_CommunicationDeviceWrapper.ComPort device)
        {
            // A listed device is closed and removed whether or not anyone subscribes to
            // DeviceRemoved.
            // The first connection whose serial port name matches the removed port is taken; a
            // connection without that parameter gives null and never matches.
            IMIC_Communication mic;
            lock (list)
            {
                mic = list.FirstOrDefault(z => z.GetConfig().getParamValueIfExist("SerialPortName")?.ToString() == device.COMPort);
            }
            if (mic != null)
            {
                mic.setUSBDisconnected(true);
                mic.CloseConnection();
                // Removal happens before the event, and the event is raised after the lock is
                // released, so subscribers do not hold it.
                lock (list)
                {
                    list.Remove(mic);
                }
                if (DeviceRemoved != null)
                {
                    DeviceRemoved(null, mic);
                }
            }
        }
        // added
        static void USBDevices_USBDeviceAdded(object sender, Connection_CommunicationDeviceWrapper.ComPort device)
        {
            // With no DeviceAdded subscribers the whole body is skipped, so a hot-plugged board is
            // neither created nor registered.
            if (DeviceAdded != null)
            {
                // The branches are tested in order and the first match wins. Each one requires a
                // non-empty COM name; all except the unknown-device branch also require vid and
                // pid.
                if (device.pid != null && device.vid != null && !string.IsNullOrEmpty(device.COMPort) && PID_VID.getMIC_Type(device.vid, device.pid) == Factory.MIC_Type.nanoMIC)
                {
                    // Any failure while opening or registering leaves the list unchanged and
                    // raises no event.
                    try
                    {
                        var mic = new NanoMIC(new Connection_SerialPort(new Connection_SerialPort_Config(device.COMPort)));
                        lock (list)
                        {
                            // As in AutoConnect, a port already registered is not added again.
                            if (list.Contains(mic))
                                return;
                            list.Add(mic);
                        }
                        DeviceAdded(null, mic);
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else if (device.pid != null && device.vid != null && !string.IsNullOrEmpty(device.COMPort) && PID_VID.getMIC_Type(device.vid, device.pid) == Factory.MIC_Type.BlueBox)
                {
                    try
                    {
                        Connection_SerialPort_Config cfg = new Connection_SerialPort_Config(device.COMPort);
                        cfg.BaudRate = 115200;
                        // Same BlueBox settings as in AutoConnect. Unlike that scan, no FT4232
                        // check is made here.
                        cfg.ReadTimeout_BetweenPackages = Connection_FTDI.getLatency(cfg.SerialPortName) + 5;
                        var mic = new BlueBox(new Connection_SerialPort(cfg));
                        lock (list)
                        {
                            if (list.Contains(mic))
                                return;
                            list.Add(mic);
                        }
                        DeviceAdded(null, mic);
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else if (!string.IsNullOrEmpty(device.COMPort) && !PID_VID.isContainedValue(device.vid, device.pid) && !PID_VID.isIgnoredDevice(device.vid, device.pid))
                {
                    try
                    {
                        Connection_SerialPort_Config cfg = new Connection_SerialPort_Config(device.COMPort);
                        cfg.BaudRate = 115200;
                        cfg.ReadTimeout_BetweenPackages = Connection_FTDI.getLatency(cfg.SerialPortName) + 5;
                        var mic = new BlueBox(new Connection_SerialPort(cfg));
                        lock (list)
                        {
                            if (list.Contains(mic))
                                return;
                            list.Add(mic);
                        }
                        DeviceAdded(null, mic);
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else if (device.pid != null && device.vid != null && !string.IsNullOrEmpty(device.COMPort) && PID_VID.getMIC_Type(device.vid, device.pid) == Factory.MIC_Type.ELMO)
                {
                    try
                    {
                        // Same ELMO connection class and baud rate as in AutoConnect.
                        var elmo = new ELMO(new Connection_SerialPort_Elmo(new Connection_SerialPort_Config(device.COMPort) { BaudRate = 115200 }));
                        lock (list)
                        {
                            if (list.Contains(elmo))
                                return;
                            list.Add(elmo);
                        }
                        DeviceAdded(null, elmo);

                    }
                    catch (Exception ex)
                    {

                    }
                }
                // nano Mic Bossa ----------------
                else if (device.pid != null && device.vid != null && !string.IsNullOrEmpty(device.COMPort) && PID_VID.getMIC_Type(device.vid, device.pid) == Factory.MIC_Type.nanoMICBossa)
                {
                    try
                    {
                        // Same construction as the NanoMIC branch, but with the nanoMICBossa
                        // class.
                        var nanoBossa = new NanoMICBossa(new Connection_SerialPort(new Connection_SerialPort_Config(device.COMPort)));
                        lock (list)
                        {
                            if (list.Contains(nanoBossa))
                                return;
                            list.Add(nanoBossa);
                        }
                        DeviceAdded(null, nanoBossa);
                    }
                    catch (Exception ex)
                    {

                    }
                }

            }
        }

        /// <summary>
        /// Removing an item does not close its connection; the caller keeps that responsibility.
        /// Only that very item is removed, never a listed board that merely equals it.
        /// </summary>
        public static void RemoveCommunicationItem(IMIC_Communication item)
        {
            // Contains uses equality while RemoveAll uses reference identity. An item that only
            // equals a listed board passes this check, but nothing is removed.
            if(list.Contains(item))
            {
                lock (list)
                {
                    list.RemoveAll(o => ReferenceEquals(o, item));
                }
            }
        }

        /// <summary>
        /// Registers a board driven by an emulator object instead of a serial port. NanoMIC is
        /// tested first, so a MicType with both the nanoMIC and BlueBox bits set yields a NanoMIC.
        /// A value with neither bit, such as All alone, yields null and registers nothing.
        /// </summary>
        public static object StubConnect(MIC_Type MicType, Emulator.A_Emulator_Object Stub) {
            // Every stub connection gets the same fixed name, "Stub_Connection".
            var config = new Emulator.Connection_Stub_Config("Stub_Connection");
            var Conexion = new Emulator.Connection_Stub(Stub, config);
            IMIC_Communication MIC = null;
            if ((MicType & ObroLin.Factory.MIC_Type.nanoMIC) == ObroLin.Factory.MIC_Type.nanoMIC)
            {
                MIC = new NanoMIC(Conexion);
            }
            else if ((MicType & ObroLin.Factory.MIC_Type.BlueBox) == ObroLin.Factory.MIC_Type.BlueBox)
            {
                MIC = new BlueBox(Conexion);
            }
            if (MIC != null)
            {
                // No Contains check is made here, so each call adds another entry.
                lock (list)
                {
                    list.Add(MIC);
                }
                if (DeviceAdded != null)
                {
                    DeviceAdded(null, MIC);
                }
            }
            // Null when MicType selects neither NanoMIC nor BlueBox.
            return MIC;
        }
        
    }
}
