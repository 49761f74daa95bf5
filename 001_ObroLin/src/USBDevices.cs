/*
 * Keeps a list of Windows PnP entities read through WMI, each turned into a ComPort. The VID and
 * PID come from the PNP device id, and the COM name from the caption. Filter methods return copies
 * of matching entries, optionally leaving out ports whose COM name is in an Except list.
 * startMonitoring adds WMI creation and deletion watchers whose handlers add and remove entries
 * under devicesLock. They then raise USBDeviceAdded or USBDeviceRemoved.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Permissions;
using System.Security;
using ComPort = ObroLin.Connection_CommunicationDeviceWrapper.ComPort;

namespace ObroLin
{
    public class USBDevices
    {
        List<ComPort> devices;
        // Guards devices against the WMI event threads that add and remove entries.
        readonly object devicesLock = new object();
        /// <summary>
        /// Each pattern captures the four hex digits after "VID_" or "PID_", in any letter case.
        /// </summary>
        const string vidPattern = @"VID_([0-9A-F]{4})";
        const string pidPattern = @"PID_([0-9A-F]{4})";

        public delegate void USBDeviceChangedHandler(object sender, ComPort device);
        public event USBDeviceChangedHandler USBDeviceRemoved;
        public event USBDeviceChangedHandler USBDeviceAdded;

        ManagementEventWatcher watcherArrived;
        ManagementEventWatcher watcherRemoved;

        public USBDevices()
        {
            ReloadList();
        }

        public void ReloadList()
        {
            // Replaces the whole list with a fresh WMI query.
            devices = GetSerialPorts();
        }

        private List<ComPort> GetSerialPorts()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            using (var found = searcher.Get())
            {
                // Lists every PnP entity, not only serial ports; entries without ids or a COM name
                // are filtered out later. Each entity is released once it has been read.
                return found.Cast<ManagementBaseObject>().ToList().Select((p) => { using (p) return ComPort_From_ManagementObject(p); }).ToList();
            }
        }

        private ComPort ComPort_From_ManagementObject(ManagementBaseObject mbo)
        {

            ComPort dev = new ComPort();
            try
            {
                dev.name = mbo.GetPropertyValue("DeviceID").ToString();
                dev.PNP_ID = mbo.GetPropertyValue("PNPDeviceID").ToString();
                dev.vid = dev.PNP_ID;
                dev.description = mbo.GetPropertyValue("Caption")?.ToString();
                if (dev.description != null && dev.description.Contains("(COM"))
                {
                    int startIndex = dev.description.IndexOf("(COM");
                    // For the caption "USB Serial Device (COM5)", "(" is at index 18, so
                    // Substring(19, 24 - 18 - 2) gives "COM5". This relies on the caption ending
                    // with ")".
                    dev.COMPort = dev.description.Substring(startIndex + 1, dev.description.Length - startIndex - 2);
                }
                // vid first holds the whole PNP id. For "USB\VID_1A2B&PID_3C4D\X", vid becomes
                // "1A2B" and pid "3C4D". Without a VID match, vid keeps the full id, and pid stays
                // null without a PID match.
                Match matchVID = Regex.Match(dev.vid, vidPattern, RegexOptions.IgnoreCase);
                Match matchPID = Regex.Match(dev.vid, pidPattern, RegexOptions.IgnoreCase);
                if (matchVID.Success)
                    dev.vid = matchVID.Groups[1].Value;
                if (matchPID.Success)
                    dev.pid = matchPID.Groups[1].Value;
            }
            catch (Exception)
            {
            }
            return dev;
        }

        internal List<ComPort> Filter(List<PID_VID> List_PID_VID, List<ComPort> Except = null)
        {
            List<ComPort> result;
            lock (devicesLock)
            {
                // Keeps entries whose vid and pid both equal a pair in the list, as exact strings.
                result = devices.FindAll(c => c.pid != null && c.vid != null && List_PID_VID.Any(y => y.VID_str == c.vid && y.PID_str == c.pid));
            }
            if (Except != null && Except.Count > 0)
            {
                // Entries are left out when their COMPort matches one in Except, compared by
                // string.
                return result.Where(o => !Except.Any(z => z.COMPort == o.COMPort)).ToList();

            }

            return result;
        }
        public List<ComPort> Filter(string VID, string PID, List<ComPort> Except = null)
        {
            List<ComPort> result;
            lock (devicesLock)
            {
                result = devices.FindAll(c => c.pid != null && c.vid != null && c.vid.Equals(VID) && c.pid.Equals(PID));
            }
            if (Except != null)
            {
                return result.Where(o => !Except.Any(z => z.COMPort == o.COMPort)).ToList();

            }

            return result;
        }
        /// <summary>
        /// Always return a list, an except could be provided
        /// </summary>
        /// <param name="Except"></param>
        /// <returns></returns>
        public List<ComPort> FilterComportsOnly(List<ComPort> Except = null)
        {
            List<ComPort> result;
            lock (devicesLock)
            {
                // Leaves out entries without a COM name, and COM1.
                result = devices.FindAll(c => !string.IsNullOrEmpty(c.COMPort) && c.COMPort != "COM1");
            }
            if (Except != null)
            {
                return result.Where(o => !Except.Any(z => z.COMPort == o.COMPort)).ToList();

            }

            return result;
        }

        public void startMonitoring()
        {
            watcherArrived = new ManagementEventWatcher();
            var queryArrived_STR = "SELECT * FROM __InstanceCreationEvent " +
                "WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";
            var queryArrived = new WqlEventQuery(queryArrived_STR);
            watcherArrived.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            watcherArrived.Query = queryArrived;
            watcherArrived.Start();

            watcherRemoved = new ManagementEventWatcher();
            var queryRemoved_STR =
                "SELECT * FROM __InstanceDeletionEvent " +
                "WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";
            var queryRemoved = new WqlEventQuery(queryRemoved_STR);
            watcherRemoved.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            watcherRemoved.Query = queryRemoved;
            watcherRemoved.Start();
        }

        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            var mbo = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            lock (devicesLock)
            {
                // An entity whose PNP id is already listed is ignored, so it is not added twice.
                if (!devices.Any(z => z.PNP_ID == mbo.GetPropertyValue("PNPDeviceID").ToString()))
                {
                    var dev = ComPort_From_ManagementObject(mbo);
                    devices.Add(dev);
                    if (USBDeviceAdded != null)
                    {
                        // Handlers run on the WMI event thread while devicesLock is held.
                        USBDeviceAdded(this, dev);
                    }
                }
            }
        }

        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            var mbo = (ManagementBaseObject)e.NewEvent["TargetInstance"];

            lock (devicesLock)
            {
                if (devices.Any(z => z.PNP_ID == mbo.GetPropertyValue("PNPDeviceID").ToString()))
                {
                    // Only the first entry with that PNP id is removed.
                    var dev = devices.First(z => z.PNP_ID == mbo.GetPropertyValue("PNPDeviceID").ToString());
                    devices.Remove(dev);
                    if (USBDeviceRemoved != null)
                    {
                        USBDeviceRemoved(this, dev);
                    }
                }
            }
        }

        public void stopMonitoring()
        {
            if (watcherArrived != null)
                watcherArrived.Stop();
            if (watcherRemoved != null)
                watcherRemoved.Stop();
            // Clearing the fields lets startMonitoring create new watchers after a stop.
            watcherArrived = null;
            watcherRemoved = null;
        }
    }
}
