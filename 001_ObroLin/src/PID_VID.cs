/*
 * Loads, on first use, a table of USB vendor/product id pairs per MIC_Type from
 * Resources\DeviceList.xml. Entries under the "Ignored" DeviceType go to a separate ignore list.
 * Reading either property triggers one load that fills both lists. All lookups compare the id
 * strings exactly as written in the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ObroLin
{
    internal class PID_VID
    {

        public string PID_str, VID_str;
        private static Dictionary<Factory.MIC_Type, List<PID_VID>> mList;
        internal static Dictionary<Factory.MIC_Type, List<PID_VID>> List
        {
            get {
                if (mList != null)
                {
                    return mList;
                }
                // The ignore list must exist before loading, because populateListFromXML appends
                // to it.
                mIgnoreDeviceList = new List<PID_VID>();
                mList = populateListFromXML(@"Resources\DeviceList.xml");
                return mList;
            }
        }

        private static List<PID_VID> mIgnoreDeviceList;

        internal static List<PID_VID> IgnoreDeviceList
        {
            get
            {
                if (mIgnoreDeviceList != null)
                {
                    return mIgnoreDeviceList;
                }
                // Loading here also fills mList, so a later read of List does not reload the file.
                mIgnoreDeviceList = new List<PID_VID>();
                mList = populateListFromXML(@"Resources\DeviceList.xml");
                return mIgnoreDeviceList;
            }
        }
        public int PID_int
        {
            // Parses the string as hex, so "00FF" gives 255. A non-hex string throws
            // FormatException.
            get { return int.Parse(PID_str, System.Globalization.NumberStyles.HexNumber); }
        }
        public int VID_int
        {
            get { return int.Parse(VID_str, System.Globalization.NumberStyles.HexNumber); }
        }
        private PID_VID(string VID, string PID)
        {
            VID_str = VID;
            PID_str = PID;

        }

        /// <summary>
        /// Reads the field, not the List property, so this returns false until something has loaded
        /// the table. The match is case-sensitive string equality.
        /// </summary>
        internal static bool isContainedValue(string vID, string pID)
        {
            if (mList == null)
            {
                return false;
            }
            return mList.Any((z) => z.Value.Any(y => y.VID_str == vID && y.PID_str == pID));
        }

        internal static bool isIgnoredDevice(string vID, string pID)
        {
            // Goes through the property, so this call loads the table on first use.
            if (IgnoreDeviceList == null)
            {
                return false;
            }
            return IgnoreDeviceList.Any(y => y.VID_str == vID && y.PID_str == pID);
        }

        /// <summary>
        /// Returns the MIC_Type, or null when the pair is unknown or the table is not yet loaded.
        /// </summary>
        internal static Factory.MIC_Type? getMIC_Type(string vID, string pID)
        {
            if (isContainedValue(vID, pID))
            {
                // A pair listed under several types yields the first type in dictionary
                // enumeration order.
                return mList.FirstOrDefault(z => z.Value.Any(y => y.VID_str == vID && y.PID_str == pID)).Key;
            }
            return null;

        }


        /// <summary>
        /// Expects DeviceType elements with a name attribute and VID_PID descendants carrying VID
        /// and PID attributes. A missing attribute throws NullReferenceException. A name that
        /// matches no MIC_Type member throws from Enum.Parse. A repeated name throws from
        /// Dictionary.Add.
        /// </summary>
        private static Dictionary<Factory.MIC_Type, List<PID_VID>> populateListFromXML(string xmlPath)
        {
            XDocument xDoc = XDocument.Load(xmlPath);
            var deviceTypes = xDoc.Descendants("DeviceType");
            var query = deviceTypes.Select(deviceType => new
            {
                Device = deviceType.Attribute("name").Value,
                Children = deviceType.Descendants("VID_PID")
            });
            var DeviceDictionary = new Dictionary<Factory.MIC_Type, List<PID_VID>>();

            foreach (var item in query)
            {
                var ids = new List<PID_VID>();
                foreach (var ch in item.Children)
                {
                    ids.Add(new PID_VID(ch.Attribute("VID").Value, ch.Attribute("PID").Value));
                }

                if (item.Device.Equals("Ignored"))
                { 
                    mIgnoreDeviceList.AddRange(ids);
                }
                else
                    DeviceDictionary.Add((Factory.MIC_Type)Enum.Parse(typeof(Factory.MIC_Type), item.Device), ids);

            }
            return DeviceDictionary;
        }

    }
}
