/*
 * Managed declarations for a native firmware interface: the result codes, the sequential structs
 * passed to module exports, and the cdecl delegate types those exports are bound to. Every struct
 * passed alone to an export begins with a size field the caller fills in before the call. The
 * version and date structs have none because they only sit inside the info structs.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Result codes of the vendor HPFI interface, as the modules return them.
    /// </summary>
    public enum HPFI_RESULT
    {
        /// <summary>
        /// The codes are ints in declaration order, SUCCESS 0 and SUCCESS_REBOOT 1 through TIMEOUT
        /// 9, so inserting a member would shift every later code.
        /// </summary>
        SUCCESS = 0,
        SUCCESS_REBOOT,
        VERSION_UNAVAILABLE,
        DEVICE_NOT_CONNECTED,
        DEVICE_DRIVER_MISSING,
        DEVICE_DRIVER_OUT_OF_DATE,
        PREREQUISITE_NEEDED,
        PACKAGED_FIRMWARE_MISSING,
        FAILED,
        TIMEOUT
    }

    #region HPFI structs
    /// <summary>
    /// Embedded by value, four consecutive ints, inside both info structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_VERSION
    {
        public int major;
        public int minor;
        public int build;
        public int revision;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_DATE
    {
        public int year;
        public int month;
        public int day;
    }

    /// <summary>
    /// Firmware information of interface version 1. Every struct starts with its own marshalled
    /// size, which the caller sets; strings are fixed wide-character arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct HPFI_FIRMWARE_INFO_1
    {
        /// <summary>
        /// UIntPtr makes size 4 bytes in a 32-bit process and 8 in a 64-bit one, like a native
        /// size_t; Marshal.SizeOf of the struct gives the value to store.
        /// </summary>
        public UIntPtr size;
        /// <summary>
        /// ByValTStr with SizeConst 256 marshals as 256 UTF-16 characters including the terminator,
        /// so at most 255 characters come through and longer strings are cut.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string name;
        /// <summary>
        /// The enum field marshals as its underlying int, so a module's return code maps directly
        /// onto HPFI_RESULT.
        /// </summary>
        public HPFI_RESULT result;
        public HPFI_VERSION version;
        public HPFI_DATE date;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string errMsg;
    }

    /// <summary>
    /// Interface version 2: version 1's layout followed by the force flag (1 or 0).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct HPFI_FIRMWARE_INFO_2
    {
        public UIntPtr size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string name;
        public HPFI_RESULT result;
        public HPFI_VERSION version;
        public HPFI_DATE date;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string errMsg;
        /// <summary>
        /// Placed after errMsg so every earlier field has the same offset as in
        /// HPFI_FIRMWARE_INFO_1; an int keeps it 4 bytes.
        /// </summary>
        public int bForce;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct HPFI_DEVICEID
    {
        public UIntPtr size;
        public int vid;
        public int pid;
        /// <summary>
        /// The device's uid uses the same 256-character inline buffer as the info names.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string uid;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_SERIAL_NUMBER
    {
        public UIntPtr size;
        /// <summary>
        /// The number travels as three 32-bit words, high, middle and low.
        /// </summary>
        public uint SN_H;
        public uint SN_M;
        public uint SN_L;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_PACKAGE_VERSION
    {
        public UIntPtr size;
        public int major;
        public int minor;
        public int build;
        public int revision;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_UPDATE_CAPACITY
    {
        public UIntPtr size;
        public int success;
        public int errnumber;
        public int reserve1;
        public int reserve2;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_POWER_SENSITIVITY
    {
        public UIntPtr size;
        public int powersensitivity;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct HPFI_CHASSIS_TYPE
    {
        public UIntPtr size;
        public int chassistype;
    }
    #endregion HPFI structs

    #region HPFI device delegates
    // Each device export returns 0 on success and a non-zero code on failure.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_InterfaceVersion();

    /// <summary>
    /// Cdecl means the caller clears the stack after the call, so the export must use that
    /// convention too or the stack is corrupted.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_DeviceReset();

    /// <summary>
    /// ref passes the struct's address, so the export can read the size the caller set and write
    /// its results back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_GetPackageVersion(ref HPFI_PACKAGE_VERSION version);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_SetPackageVersion(ref HPFI_PACKAGE_VERSION version);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_CheckUpdateCapacity(ref HPFI_UPDATE_CAPACITY capacity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_SetDeviceID(ref HPFI_DEVICEID deviceID);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_GetSerialNumber(ref HPFI_SERIAL_NUMBER serialNumber);

    /// <summary>
    /// Reuses the serial number struct, so a MAC address comes back in the same three-word form.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_GetMACAddress(ref HPFI_SERIAL_NUMBER macAddress);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_SetPowerSensitivity(ref HPFI_POWER_SENSITIVITY sensitivity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_SetChassisType(ref HPFI_CHASSIS_TYPE chassisType);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int HPFI_GetChassisType(ref HPFI_CHASSIS_TYPE chassisType);
    #endregion HPFI device delegates
}
