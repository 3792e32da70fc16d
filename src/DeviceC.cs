/*
 * Binds the exports of a native firmware-interface library to delegates and wraps each native call
 * in a method that logs a nonzero return code and reports it as false. Load must run first: it
 * loads the library, binds the five required exports, selects the device through SetDeviceID when
 * that export exists, and writes the serial number and MAC address back into the given DeviceDll.
 * The other methods call through the delegates Load stored. When an optional export was not bound,
 * the methods that use it return true without calling it. Each structure handed to native code has
 * its size field set to its own marshalled byte size just before the call.
 */
using System;
using System.Runtime.InteropServices;
using IXVEVO.Vision.Utils.Logging;

namespace IXVEVO.Vision.Utils.FWFlash
{
    public class DeviceC : IDevice
    {
        /// <summary>
        /// Module handle returned by LoadLibrary; every export lookup in Load resolves against it.
        /// </summary>
        private IntPtr Library;
        /// <summary>
        /// Required delegates: Load returns false unless all five are bound, and Reset, the
        /// package-version methods and CheckUpdateCapacity call them without a null check, so they
        /// need a successful Load first.
        /// </summary>
        private HPFI_InterfaceVersion InterfaceVersion;
        private HPFI_DeviceReset DeviceReset;
        private HPFI_GetPackageVersion DeviceGetPackageVersion;
        private HPFI_SetPackageVersion DeviceSetPackageVersion;
        private HPFI_CheckUpdateCapacity DeviceCheckUpdateCapacity;

        /// <summary>
        /// Optional delegates, null when the export is absent. SetDeviceID is also used to reselect
        /// the device before the chassis calls, while the serial-number and MAC readers are only
        /// called inside Load.
        /// </summary>
        private HPFI_SetDeviceID DeviceSetDeviceID;
        private HPFI_GetSerialNumber DeviceGetSerialNumber;
        private HPFI_GetMACAddress DeviceGetMACAddress;
        private HPFI_SetPowerSensitivity DeviceSetPowerSensitivity;
        private HPFI_SetChassisType DeviceSetChassisType;
        private HPFI_GetChassisType DeviceGetChassisType;


        private ILogger LogOut;
        public DeviceC() : base()
        {
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.DeviceC");
        }

        /// <summary>
        /// The first five exports are required and any failure to resolve them returns false. The
        /// remaining exports are optional: a missing one is logged and leaves its delegate null,
        /// and the methods that use it check for that. Returns true once the required ones are
        /// bound and, where SetDeviceID is exported, the device is selected.
        /// </summary>
        public bool Load(DeviceDll deviceDll)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering Load()");
            LogOut.Normal((int)Logger.LogError.Error_Details, "Loading DLL " + deviceDll);
            // A zero handle means the load failed; the Win32 error is read at once, before any
            // other call can replace it.
            Library = NativeMethods.LoadLibrary(deviceDll.DevicePath);

            if (Library == IntPtr.Zero)
            {
                var win32_error = Marshal.GetLastWin32Error();
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to load " + deviceDll + ". Win32Error=" + win32_error);
                return false;
            }

            // Each required export takes the same two steps: look up its address, then wrap it in
            // a delegate of the matching type. Either step failing ends Load with false, and any
            // delegates bound before that stay in their fields.
            IntPtr pHPFI_InterfaceVersion = NativeMethods.GetProcAddress(Library, "HPFI_InterfaceVersion");
            if (pHPFI_InterfaceVersion == IntPtr.Zero)
            {
                var win32_error = Marshal.GetLastWin32Error();
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_InterfaceVersion proc address for " + deviceDll + ". Win32Error=" + win32_error);
                return false;
            }
            InterfaceVersion = (HPFI_InterfaceVersion)Marshal.GetDelegateForFunctionPointer(pHPFI_InterfaceVersion, typeof(HPFI_InterfaceVersion));
            if (InterfaceVersion == null)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_InterfaceVersion function pointer for " + deviceDll);
                return false;
            }

            IntPtr pHPFI_DeviceReset = NativeMethods.GetProcAddress(Library, "HPFI_DeviceReset");
            if (pHPFI_DeviceReset == IntPtr.Zero)
            {
                int win32_error = Marshal.GetLastWin32Error();
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_DeviceReset proc address for " + deviceDll + ". Win32Error=" + win32_error);
                return false;
            }
            DeviceReset = (HPFI_DeviceReset)Marshal.GetDelegateForFunctionPointer(pHPFI_DeviceReset, typeof(HPFI_DeviceReset));
            if (DeviceReset == null)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_DeviceReset function pointer for " + deviceDll);
                return false;
            }

            IntPtr pHPFI_GetPackageVersion = NativeMethods.GetProcAddress(Library, "HPFI_GetPackageVersion");
            if (pHPFI_GetPackageVersion == IntPtr.Zero)
            {
                int win32_error = Marshal.GetLastWin32Error();
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_GetPackageVersion proc address for " + deviceDll + ". Win32Error=" + win32_error);
                return false;
            }
            DeviceGetPackageVersion = (HPFI_GetPackageVersion)Marshal.GetDelegateForFunctionPointer(pHPFI_GetPackageVersion, typeof(HPFI_GetPackageVersion));
            if (DeviceGetPackageVersion == null)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_GetPackageVersion function pointer for " + deviceDll);
                return false;
            }

            IntPtr pHPFI_SetPackageVersion = NativeMethods.GetProcAddress(Library, "HPFI_SetPackageVersion");
            if (pHPFI_SetPackageVersion == IntPtr.Zero)
            {
                int win32_error = Marshal.GetLastWin32Error();
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_SetPackageVersion proc address for " + deviceDll + ". Win32Error=" + win32_error);
                return false;
            }
            DeviceSetPackageVersion = (HPFI_SetPackageVersion)Marshal.GetDelegateForFunctionPointer(pHPFI_SetPackageVersion, typeof(HPFI_SetPackageVersion));
            if (DeviceSetPackageVersion == null)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Failed to get HPFI_SetPackageVersion function pointer for " + deviceDll);
                return false;
            }

            // CheckUpdateCapacity is handled like the exports above: missing it fails Load,
            // although the failure is logged as a warning.
            IntPtr pHPFI_CheckUpdateCapacity = NativeMethods.GetProcAddress(Library, "HPFI_CheckUpdateCapacity");
            if (pHPFI_CheckUpdateCapacity == IntPtr.Zero)
            {
                int win32_error = Marshal.GetLastWin32Error();
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Failed to get HPFI_CheckUpdateCapacity proc address for " + deviceDll + ". Win32Error=" + win32_error);
                return false;
            }
            DeviceCheckUpdateCapacity = (HPFI_CheckUpdateCapacity)Marshal.GetDelegateForFunctionPointer(pHPFI_CheckUpdateCapacity, typeof(HPFI_CheckUpdateCapacity));
            if (DeviceCheckUpdateCapacity == null)
            {
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Failed to get HPFI_CheckUpdateCapacity function pointer for " + deviceDll);
                return false;
            }

            // SetDeviceID is optional, but when present it is called at once so that the reads
            // below (serial number and MAC address) target the device named by the DeviceDll; a
            // failed selection fails Load.
            IntPtr pHPFI_SetDeviceID = NativeMethods.GetProcAddress(Library, "HPFI_SetDeviceID");
            // Without this export no device is selected and vid, pid and uid are not set here. The
            // chassis methods then skip reselection, because DeviceSetDeviceID stays null.
            if (pHPFI_SetDeviceID == IntPtr.Zero)
            {
                int win32_error = Marshal.GetLastWin32Error();
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Failed to get HPFI_SetDeviceID proc address for " + deviceDll + ". Win32Error=" + win32_error);
            }
            else
            {
                DeviceSetDeviceID = (HPFI_SetDeviceID)Marshal.GetDelegateForFunctionPointer(pHPFI_SetDeviceID, typeof(HPFI_SetDeviceID));
                if (DeviceSetDeviceID != null)
                {
                    // The device is named by VID and PID parsed from hex strings plus the UID
                    // string; for example a DeviceVID of "1A2B" parses to 6699. A VID or PID that
                    // is not hex makes Int32.Parse throw, and Load does not catch that.
                    HPFI_DEVICEID devid = new HPFI_DEVICEID();
                    devid.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                    devid.vid = Int32.Parse(deviceDll.DeviceVID, System.Globalization.NumberStyles.HexNumber);
                    devid.pid = Int32.Parse(deviceDll.DevicePID, System.Globalization.NumberStyles.HexNumber);
                    devid.uid = deviceDll.DeviceUID;
                    // A nonzero return fails Load before the serial-number and MAC reads run, so
                    // those values stay unset on the DeviceDll.
                    if (DeviceSetDeviceID.Invoke(ref devid) != 0)
                    {
                        LogOut.Error((int)Logger.LogError.Source_Code_Error, "SetDeviceID call failed for " + deviceDll);
                        return false;
                    }
                    // Saved only after a successful selection, so SetChassisType and
                    // GetChassisType can select the same device again later.
                    uid = deviceDll.DeviceUID;
                    vid = deviceDll.DeviceVID;
                    pid = deviceDll.DevicePID;
                }
            }

            IntPtr pHPFI_GetSerialNumber = NativeMethods.GetProcAddress(Library, "HPFI_GetSerialNumber");
            if (pHPFI_GetSerialNumber == IntPtr.Zero)
            {
                int win32_error = Marshal.GetLastWin32Error();
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Failed to get pHPFI_GetSerialNumber proc address for " + deviceDll + ". Win32Error=" + win32_error);
            }
            else
            {
                DeviceGetSerialNumber = (HPFI_GetSerialNumber)Marshal.GetDelegateForFunctionPointer(pHPFI_GetSerialNumber, typeof(HPFI_GetSerialNumber));
                // The structure is zeroed and only size is set before the call; on success
                // psntostring turns the returned words into the serial string.
                HPFI_SERIAL_NUMBER psn = new HPFI_SERIAL_NUMBER();
                psn.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_SERIAL_NUMBER));
                // A failing read stores no serial number, as when the export is absent.
                if (DeviceGetSerialNumber.Invoke(ref psn) == 0)
                {
                    deviceDll.DeviceSerialNumber = psntostring(psn);
                }
            }

            // The MAC read reuses the serial-number structure. If the export is absent, nothing is
            // logged and DeviceMACAddress keeps whatever value it had; a failed read sets it to
            // "N/A".
            IntPtr pHPFI_GetMACAddress = NativeMethods.GetProcAddress(Library, "HPFI_GetMACAddress");
            if (pHPFI_GetMACAddress != IntPtr.Zero)
            {
                DeviceGetMACAddress = (HPFI_GetMACAddress)Marshal.GetDelegateForFunctionPointer(pHPFI_GetMACAddress, typeof(HPFI_GetMACAddress));
                HPFI_SERIAL_NUMBER mac_address_numbers = new HPFI_SERIAL_NUMBER();
                mac_address_numbers.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_SERIAL_NUMBER));
                if (DeviceGetMACAddress.Invoke(ref mac_address_numbers) != 0)
                {
                    deviceDll.DeviceMACAddress = "N/A";
                }
                else
                {
                    // Builds twelve hex digits: SN_H padded to four digits and SN_M padded to
                    // eight; SN_L is not used. Example: SN_H 0x1A2B and SN_M 0x3C4D5E6F give
                    // "1a2b3c4d5e6f", which the next line splits into "1A:2B:3C:4D:5E:6F".
                    string str_mac = Convert.ToString((int)mac_address_numbers.SN_H, 16).PadLeft(4, '0') + Convert.ToString((int)mac_address_numbers.SN_M, 16).PadLeft(8, '0');
                    str_mac = (str_mac.Substring(0, 2) + ":" + str_mac.Substring(2, 2) + ":" + str_mac.Substring(4, 2) + ":" + str_mac.Substring(6, 2) + ":" + str_mac.Substring(8, 2) + ":" + str_mac.Substring(10, 2)).ToUpper();
                    deviceDll.DeviceMACAddress = str_mac;
                }
            }

            // The remaining exports are optional: a missing one only logs a warning and leaves its
            // delegate null, which the methods that use it treat as "not supported".
            IntPtr pHPFI_SetPowerSensitivity = NativeMethods.GetProcAddress(Library, "HPFI_SetPowerSensitivity");
            if (pHPFI_SetPowerSensitivity == IntPtr.Zero)
            {
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Not support pHPFI_SetPowerSensitivity proc address for " + deviceDll);
            }
            else
            {
                DeviceSetPowerSensitivity = (HPFI_SetPowerSensitivity)Marshal.GetDelegateForFunctionPointer(pHPFI_SetPowerSensitivity, typeof(HPFI_SetPowerSensitivity));
                if (DeviceSetPowerSensitivity == null)
                {
                    LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Not support HPFI_SetPowerSensitivity function pointer for " + deviceDll);
                }
            }

            IntPtr pHPFI_SetChassisType = NativeMethods.GetProcAddress(Library, "HPFI_SetChassisType");
            if (pHPFI_SetChassisType == IntPtr.Zero)
            {
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Not support pHPFI_SetChassisType proc address for " + deviceDll);
            }
            else
            {
                DeviceSetChassisType = (HPFI_SetChassisType)Marshal.GetDelegateForFunctionPointer(pHPFI_SetChassisType, typeof(HPFI_SetChassisType));
                if (DeviceSetChassisType == null)
                {
                    LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Not support HPFI_SetChassisType function pointer for " + deviceDll);
                }
            }

            IntPtr pHPFI_GetChassisType = NativeMethods.GetProcAddress(Library, "HPFI_GetChassisType");
            if (pHPFI_GetChassisType == IntPtr.Zero)
            {
                LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Not support pHPFI_GetChassisType proc address for " + deviceDll);
            }
            else
            {
                DeviceGetChassisType = (HPFI_GetChassisType)Marshal.GetDelegateForFunctionPointer(pHPFI_GetChassisType, typeof(HPFI_GetChassisType));
                if (DeviceGetChassisType == null)
                {
                    LogOut.Warn((int)Logger.LogError.Unexpected_Input, "Not support HPFI_GetChassisType function pointer for " + deviceDll);
                }
            }
            // Reached once the five required exports are bound and any device selection has
            // succeeded; missing optional exports do not change the result.
            return true;
        }

        /// <summary>
        /// Builds a ten-character string from the structure's bytes, most significant byte first:
        /// the low two bytes of SN_H, then all four bytes of SN_M, then all four of SN_L. Each byte
        /// becomes the char with that code, from 0 to 255. Example: SN_H 0x4142 gives "AB" as the
        /// first two characters. The upper two bytes of SN_H are ignored.
        /// </summary>
        string psntostring(HPFI_SERIAL_NUMBER psn)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering psntostring()");
            return Convert.ToChar((psn.SN_H & 0x0000FF00) >> 8).ToString() +
                   Convert.ToChar((psn.SN_H & 0x000000FF)).ToString() +
                   Convert.ToChar((psn.SN_M & 0xFF000000) >> 24).ToString() +
                   Convert.ToChar((psn.SN_M & 0x00FF0000) >> 16).ToString() +
                   Convert.ToChar((psn.SN_M & 0x0000FF00) >> 8).ToString() +
                   Convert.ToChar((psn.SN_M & 0x000000FF)).ToString() +
                   Convert.ToChar((psn.SN_L & 0xFF000000) >> 24).ToString() +
                   Convert.ToChar((psn.SN_L & 0x00FF0000) >> 16).ToString() +
                   Convert.ToChar((psn.SN_L & 0x0000FF00) >> 8).ToString() +
                   Convert.ToChar((psn.SN_L & 0x000000FF)).ToString();
        }

        /// <summary>
        /// Calls the required reset export and reports any nonzero return, with its code logged, as
        /// false. DeviceReset is only bound by Load; before that the call throws.
        /// </summary>
        public override bool Reset()
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering Reset()");

            int ret;
            ret = DeviceReset();
            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Reset call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the four Version parts into the native structure. A Version built from only major
        /// and minor has Build and Revision of -1, and those values are sent unchanged.
        /// </summary>
        public override bool SetPackageVersion(Version v)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering SetPackageVersion()");

            int ret;
            HPFI_PACKAGE_VERSION ver = new HPFI_PACKAGE_VERSION();
            ver.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_PACKAGE_VERSION));
            ver.major = v.Major;
            ver.minor = v.Minor;
            ver.build = v.Build;
            ver.revision = v.Revision;
            ret = DeviceSetPackageVersion(ref ver);
            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "SetPackageVersion call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only v.Major is sent as the sensitivity value; Minor, Build and Revision are ignored.
        /// When the export was not bound, the method reports success without contacting the device.
        /// </summary>
        public override bool SetPowerSensitivity(Version v)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering SetPowerSensitivity()");

            if (DeviceSetPowerSensitivity == null)
            {
                //dll not support
                return true;
            }

            int ret;
            HPFI_POWER_SENSITIVITY sensitivity = new HPFI_POWER_SENSITIVITY();
            sensitivity.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_POWER_SENSITIVITY));
            sensitivity.powersensitivity = v.Major;
            ret = DeviceSetPowerSensitivity(ref sensitivity);
            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "SetPowerSensitivity call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }
            return true;
        }



        /// <summary>
        /// Reads the four version parts. v is assigned only when the call returns zero and no part
        /// is negative: the Version constructor throws on a negative part, and the catch reports
        /// that as false. Example: parts 1, 2, 3, 4 give v = 1.2.3.4.
        /// </summary>
        public override bool GetPackageVersion(ref Version v)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering GetPackageVersion()");
            int ret;
            HPFI_PACKAGE_VERSION ver = new HPFI_PACKAGE_VERSION();
            ver.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_PACKAGE_VERSION));
            ret = DeviceGetPackageVersion(ref ver);

            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "GetPackageVersion call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }

            try
            {
                v = new Version(ver.major, ver.minor, ver.build, ver.revision);
            }
            catch (Exception)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Received version invalid");
                return false;
            }

            LogOut.Normal((int)Logger.LogError.Error_Details, "Received version: " + v);
            return true;
        }


        /// <summary>
        /// Packs the capacity result into a Version as success.errnumber.reserve1.reserve2; for
        /// example 1, 0, 0, 0 becomes 1.0.0.0. The packing happens before the return code is
        /// checked, so v is updated even when the call fails, as long as no field is negative. A
        /// negative field returns false before the return code is examined.
        /// </summary>
        public override bool CheckUpdateCapacity(ref Version v)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering CheckUpdateCapacity()");

            int ret;
            HPFI_UPDATE_CAPACITY capacity = new HPFI_UPDATE_CAPACITY();
            capacity.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_UPDATE_CAPACITY));
            ret = DeviceCheckUpdateCapacity(ref capacity);

            try
            {
                v = new Version(capacity.success, capacity.errnumber, capacity.reserve1, capacity.reserve2);
            }
            catch (Exception)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "Received version invalid");
                return false;
            }

            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "CheckUpdateCapacity call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }

            LogOut.Normal((int)Logger.LogError.Error_Details, "Received version: " + v);
            return true;
        }

        /// <summary>
        /// Selects the device again with the vid, pid and uid saved by Load before sending the
        /// chassis type, so the call goes to that device. A failed reselection returns false. If
        /// the SetChassisType export is unbound, the method then returns true without sending
        /// anything.
        /// </summary>
        public override bool SetChassisType(int chassistype)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering SetChassisType()");

            if (DeviceSetDeviceID != null)
            {
                HPFI_DEVICEID devid = new HPFI_DEVICEID();
                devid.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                // vid and pid are the hex strings saved by Load, parsed the same way as there.
                devid.vid = Int32.Parse(vid, System.Globalization.NumberStyles.HexNumber);
                devid.pid = Int32.Parse(pid, System.Globalization.NumberStyles.HexNumber);
                devid.uid = uid;
                if (DeviceSetDeviceID.Invoke(ref devid) != 0)
                {
                    LogOut.Error((int)Logger.LogError.Source_Code_Error, "SetDeviceID call failed");
                    return false;
                }
            }

            if (DeviceSetChassisType == null)
            {
                //dll not support
                return true;
            }

            int ret;
            HPFI_CHASSIS_TYPE type = new HPFI_CHASSIS_TYPE();
            type.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_CHASSIS_TYPE));
            type.chassistype = chassistype;
            ret = DeviceSetChassisType(ref type);
            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "SetChassisType call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Uses the same reselection as SetChassisType. chassistype is written only on a zero
        /// return. When the export is unbound, the method returns true and leaves chassistype at
        /// the caller's value.
        /// </summary>
        public override bool GetChassisType(ref int chassistype)
        {
            LogOut.Dbg3((int)Logger.LogError.Normal, "Entering GetChassisType()");
            if (DeviceSetDeviceID != null)
            {
                HPFI_DEVICEID devid = new HPFI_DEVICEID();
                devid.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_DEVICEID));
                devid.vid = Int32.Parse(vid, System.Globalization.NumberStyles.HexNumber);
                devid.pid = Int32.Parse(pid, System.Globalization.NumberStyles.HexNumber);
                devid.uid = uid;
                if (DeviceSetDeviceID.Invoke(ref devid) != 0)
                {
                    LogOut.Error((int)Logger.LogError.Source_Code_Error, "SetDeviceID call failed");
                    return false;
                }
            }

            if (DeviceGetChassisType == null)
            {
                //dll not support
                return true;
            }

            int ret;
            HPFI_CHASSIS_TYPE type = new HPFI_CHASSIS_TYPE();
            type.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_CHASSIS_TYPE));
            ret = DeviceGetChassisType(ref type);
            if (ret != 0)
            {
                LogOut.Error((int)Logger.LogError.Source_Code_Error, "GetChassisType call failed");
                LogOut.Normal((int)Logger.LogError.Error_Details, "Return code: " + ret);
                return false;
            }

            chassistype = type.chassistype;
            return true;
        }
    }
}
