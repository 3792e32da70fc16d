/*
 * Parses a package's XML configuration into package properties and two module lists. Load reads
 * the top-level element, then each firmware entry under every firmware list and each device entry
 * under every device list, resolving module paths through ModulePath against the folder. Text,
 * Flag and ModulePath are the shared readers: an absent child element reads as null text or a
 * false flag. A failure inside Load is caught and logged, but entries added before it stay in the
 * lists, and a second Load on the same instance appends to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using IXVEVO.Vision.Utils.Logging;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Package types a configuration may name.
    /// </summary>
    public enum FW_TYPE
    {
        DOCK,
        BATTERY,
        DISPLAY,
        RPOS
    }

    /// <summary>
    /// Reads a package's FWConstants.CONFIG_FILE_NAME: the package, its firmware modules and its
    /// device libraries. Module paths are taken for this process's bitness, relative to the
    /// package folder.
    /// </summary>
    public class ConfigReader
    {
        private ILogger LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.ConfigReader");

        #region Properties
        public string PackageName { get; private set; }
        public FW_TYPE PackageType { get; private set; }
        public Version PackageVersion { get; private set; }
        public string InstallTimeMinutes { get; private set; }
        public bool ResetAllowed { get; private set; }
        public bool SetPackageAllowed { get; private set; }
        public bool AllowedFirmwareUpdateMode { get; private set; }
        public bool DetectPlatformForUpdateMode { get; private set; }
        public List<FirmwareDll> FirmwareDlls { get; } = new List<FirmwareDll>();
        public List<DeviceDll> DeviceDlls { get; } = new List<DeviceDll>();
        /// <summary>
        /// Filled in step with DeviceDlls, so index i of both lists is the same device entry; a
        /// device without a vid element adds null.
        /// </summary>
        public List<string> DeviceVID { get; } = new List<string>();
        #endregion

        #region Load
        /// <summary>
        /// Returns false, after logging why, when the file is missing or cannot be read.
        /// </summary>
        public bool Load(string folder, bool relaunch)
        {
            LogOut.Dbg3(800000, "Entering Load()");
            string file = Path.Combine(folder, FWConstants.CONFIG_FILE_NAME);
            if (!File.Exists(file))
            {
                LogOut.Error(900000, "Config file not found: " + file);
                return false;
            }
            try
            {
                // If the top-level element is missing, package is null and the first Text call
                // throws NullReferenceException, which the catch below turns into a false return.
                XElement package = XDocument.Load(file).Element(FWConstants.TOPLEVEL_NODE);
                PackageName = Text(package, FWConstants.NAME_NODE);
                // Parsing ignores case, so "dock" and "Dock" both give FW_TYPE.DOCK; a missing
                // type element passes null and an unknown name fails, and both exceptions are
                // caught below.
                PackageType = (FW_TYPE)Enum.Parse(typeof(FW_TYPE), Text(package, FWConstants.TYPE_NODE), true);
                PackageVersion = new Version(Text(package, FWConstants.PACKAGEVERSION_NODE));
                InstallTimeMinutes = Text(package, FWConstants.INSTALL_TIME_NODE);
                ResetAllowed = Flag(package, FWConstants.RESET_ALLOWED_NODE);
                SetPackageAllowed = Flag(package, FWConstants.SET_PACKAGE_ALLOWED_NODE);
                AllowedFirmwareUpdateMode = Flag(package, FWConstants.ALLOW_FIRMWARE_UPDATE_MODE_NODE);
                DetectPlatformForUpdateMode = Flag(package, FWConstants.DETECT_PLATFORM_FOR_UPDATE_MODE);

                // Elements on the sequence merges entries from every firmware list element; a
                // package with none leaves FirmwareDlls empty.
                foreach (XElement firmware in package.Elements(FWConstants.FIRMWARELIST_NODE).Elements(FWConstants.FIRMWARE_NODE))
                {
                    // System.Version reports -1 for an omitted Build or Revision, which
                    // FirmwareVersion rejects, so Math.Max lifts them to 0: "2.5" becomes 2.5.0.0.
                    Version v = new Version(Text(firmware, FWConstants.FIRMWAREVERSION_NODE));
                    FirmwareDlls.Add(new FirmwareDll(ModulePath(folder, firmware),
                        Flag(firmware, FWConstants.OPTIONAL_NODE),
                        Text(firmware, FWConstants.CLASS_NODE),
                        Text(firmware, FWConstants.DISPLAYNAME_NODE) ?? string.Empty,
                        new FirmwareVersion(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)),
                        Flag(firmware, FWConstants.FIRMWAREUPDATE_SHUTDOWN_UPDATE_NODE)));
                }
                foreach (XElement device in package.Elements(FWConstants.DEVICELIST_NODE).Elements(FWConstants.DEVICE_NODE))
                {
                    string vid = Text(device, FWConstants.VID_NODE);
                    DeviceDlls.Add(new DeviceDll(ModulePath(folder, device), vid, Text(device, FWConstants.PID_NODE), string.Empty));
                    DeviceVID.Add(vid);
                }
            }
            catch (Exception ex)
            {
                LogOut.Error(900000, "Could not read config file " + file + ": " + ex.Message);
                return false;
            }
            LogOut.Normal(500000, string.Format("Loaded {0}: {1} firmwares, {2} devices", PackageName, FirmwareDlls.Count, DeviceDlls.Count));
            return true;
        }
        #endregion Load

        #region private methods
        private static string Text(XElement parent, string name)
        {
            XElement e = parent.Element(name);
            // Text is trimmed, so whitespace around a value in the XML is ignored; an absent
            // element gives null, not empty.
            return e == null ? null : e.Value.Trim();
        }

        private static bool Flag(XElement parent, string name)
        {
            string value = Text(parent, name);
            // Absent means false; bool.Parse accepts true or false in any case, and any other text
            // throws FormatException, which Load catches.
            return value != null && bool.Parse(value);
        }

        private static string ModulePath(string folder, XElement module)
        {
            // The path element is picked by this process's bitness, not the operating system's; a
            // missing element passes null, which Path.Combine rejects with ArgumentNullException.
            return Path.Combine(folder, Text(module, Environment.Is64BitProcess ? FWConstants.PATH64_NODE : FWConstants.PATH86_NODE));
        }
        #endregion // private methods
    }
}
