/*
 * Names one device through its library path and its VID, PID and UID strings; DeviceC parses VID
 * and PID as hex and writes the serial number and MAC address back during Load.
 */
namespace IXVEVO.Vision.Utils.FWFlash
{
    public class DeviceDll
    {
        public DeviceDll(string path, string vid, string pid, string uid )
        {
            DevicePath = path;
            DeviceVID = vid;
            DevicePID = pid;
            DeviceUID = uid;
        }
        public string DevicePath { get; private set; }
        public string DeviceVID { get; private set; }
        public string DevicePID { get; private set; }
        public string DeviceUID { get; private set; }
        public string DeviceSerialNumber { get; set; }
        public string DeviceMACAddress { get; set; }

    }
}
