/*
 * Holds one firmware library's path, display name, interface class name and version, with flags
 * for whether it is optional and whether it is updated at shutdown, plus a PnP device ID that
 * defaults to empty. The constructor stores interfaceName as ClassName, and no value changes after
 * construction.
 */
namespace IXVEVO.Vision.Utils.FWFlash
{
    public class FirmwareDll
    {
        public FirmwareDll(string path, bool optional, string interfaceName, string displayName, FirmwareVersion version, bool shutdownUpdate, string pnpDeviceID = "")
        {
            Path = path;
            Optional = optional;
            ClassName = interfaceName;
            DisplayName = displayName;
            Version = version;
            ShutdownUpdate = shutdownUpdate;
            PNPDeviceID = pnpDeviceID;
        }
        public string Path { get; private set; }
        public string DisplayName { get; private set; }
        public bool Optional { get; private set; }
        public string ClassName { get; private set; }
        public FirmwareVersion Version { get; private set; }
        public bool ShutdownUpdate { get; private set; }
        public string PNPDeviceID { get; private set; }
    }
}
