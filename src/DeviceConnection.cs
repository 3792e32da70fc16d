/*
 * Queries WMI for devices. One method polls for a USB hub whose PnP device ID contains the given
 * VID and PID strings. The other lists every USB hub, or every PnP entity, with its device ID, PnP
 * device ID and caption. Both methods are static and share one logger, and nothing is kept between
 * calls.
 */
using System;

using System.Collections.Generic;
using System.Management;
using System.Threading;
using IXVEVO.Vision.Utils.Logging;

namespace IXVEVO.Vision.Utils.FWFlash
{
    public class DeviceConnection
    {

        /// <summary>
        /// Runs the query timeoutSeconds+1 times, sleeping one second before each retry, and
        /// returns true at the first non-empty result. Example: timeoutSeconds 3 allows up to four
        /// queries over about three seconds; 0 means a single query with no wait.
        /// </summary>
        public static bool IsUSBDeviceConnected(String vid, String pid, int timeoutSeconds = 0)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering IsUSBDeviceConnected()");

            // VID and PID are matched as substrings of PnPDeviceId after the VID_ and PID_
            // prefixes, so they must be written as they appear in that ID.
            string str_query = string.Format("SELECT * FROM Win32_USBHub where PnPDeviceId LIKE '%VID_{0}%' AND PnpDeviceId LIKE '%PID_{1}%' ", EscapeWql(vid), EscapeWql(pid));
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", str_query);
            
            for (int i = 0; i < timeoutSeconds+1; i++)
            {

                if(i != 0 )
                    Thread.Sleep(1000);


                using ManagementObjectCollection results = managementObjectSearcher.Get();


                if (results != null && results.Count > 0)
                {
                    return true;
                }

             }
            return false;
        }

        /// <summary>
        /// Doubles backslashes and puts a backslash before single quotes, so a value cannot end the
        /// quoted LIKE pattern early; a null value stays null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }




        private static ILogger LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.DeviceConnection");

        public class USBDeviceInfo
        {
            public USBDeviceInfo(string deviceID, string pnpDeviceID, string caption)
            {
                DeviceID = deviceID;
                PnpDeviceID = pnpDeviceID;
                Caption = caption;
            }
            public string DeviceID { get; private set; }
            public string PnpDeviceID { get; private set; }
            public string Caption { get; private set; }
        }
        /// <summary>
        /// When listhub is false, every Win32_PnPEntity is returned, not only USB devices. Each
        /// property value is cast to string.
        /// </summary>
        public static List<USBDeviceInfo> GetUSBDevices(bool listhub = false)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering GetUSBDevices()");

            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();
            ManagementObjectCollection collection;
            using (var searcher = new ManagementObjectSearcher(@"Select * From " + (listhub ? "Win32_USBHub" : "Win32_PnPEntity")))
            {
                collection = searcher.Get();
            }
            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Caption")
                ));
            }
            collection.Dispose();
            return devices;
        }

    }
}
