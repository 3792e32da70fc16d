/*
 * Loads a native firmware-install DLL at run time, binds its HPFI exports to delegates and drives
 * the read, install and stage operations of the base firmware class through them. Load must
 * succeed before any other call, since it fills every delegate field and the InitHandle that the
 * finalizer later hands to HPFI_Finalize before freeing the library. Each operation builds an info
 * struct whose size field follows the interface version the DLL reports, runs the native call on a
 * pool thread bounded by a base-class timeout, and converts the struct into a FirmwareInfo stored
 * on a base-class property. A missing HPFI_Stage export only clears haveStage, while every other
 * missing export makes Load fail.
 */
using IXVEVO.Vision.Utils.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// This class provides firmware update implementing the HPFI API
    /// </summary>
    public class FirmwareC : IFirmware
    {
        /// <summary>
        /// Module handle from LoadLibrary. It is IntPtr.Zero until Load manages to load the DLL,
        /// and it is released only by the finalizer, including the case where Load returned false
        /// after the library itself had loaded.
        /// </summary>
        private IntPtr Library;

        //int hpfi_InterfaceVersion(void): used to request the version of the HPFI.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_InterfaceVersion();
        /// <summary>
        /// Bound in Load and called first by every read and install method, so that the size
        /// written into the info struct matches the interface version the DLL reports.
        /// </summary>
        private HPFI_InterfaceVersion InterfaceVersion;

        /// <summary>
        /// The DLL writes the instance handle back through the ref argument, and Load treats any
        /// nonzero return as failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_Initialize(ref IntPtr phFirmwareInstall);
        private HPFI_Initialize InitializeDll;

        //HPFIRESULT hpfi_Finalize(HFIHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void HPFI_Finalize(IntPtr hFirmwareInstall);
        /// <summary>
        /// Called only from the finalizer with InitHandle, and always before the library is freed.
        /// </summary>
        private HPFI_Finalize FinalizeDll;
        
        /// <summary>
        /// The struct is passed by ref with In and Out, so the marshaller sends the size and bForce
        /// fields to the native side and copies the filled result, version, date, name and errMsg
        /// back for ToFirmwareInfo.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetPackagedFirmwareInfo([In][Out] ref HPFI_FIRMWARE_INFO_2 hpfiFirmwareInfo);
        private HPFI_GetPackagedFirmwareInfo GetPackagedFirmwareInfo;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_GetInstalledFirmwareInfo([In][Out] ref HPFI_FIRMWARE_INFO_2 hpfiFirmwareInfo);
        private HPFI_GetInstalledFirmwareInfo GetInstalledFirmwareInfo;

        /// <summary>
        /// Receives the force flag inside the struct, and the same struct comes back as the install
        /// result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_Install([In][Out] ref HPFI_FIRMWARE_INFO_2 hpfiFirmwareInfo);
        private HPFI_Install InstallDll;

        /// <summary>
        /// Optional export: when the DLL lacks it or it cannot be bound, StageDll stays null and
        /// haveStage is set to false.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HPFI_Stage([In][Out] ref HPFI_FIRMWARE_INFO_2 hpfiFirmwareInfo);
        private HPFI_Stage StageDll;
        /// <summary>
        /// Starts true, and within this class it is only ever lowered, in Load, never set back to
        /// true.
        /// </summary>
        public bool haveStage = true;
        /// <summary>
        /// Filled by InitializeDll in Load and passed back to FinalizeDll in the finalizer; it stays
        /// IntPtr.Zero unless Initialize succeeded.
        /// </summary>
        private IntPtr InitHandle;
        private ILogger LogOut;

        /// <summary>
        /// shutdownUpdate goes to the base in the position where FirmwareCSharp passes
        /// updateViaStage, and the last base argument, pnpDeviceID in FirmwareCSharp, is an empty
        /// string here.
        /// </summary>
        public FirmwareC(FirmwareVersion fv, bool optional = false, string displayName = "",
            bool shutdownUpdate = false)
            : base(fv, optional, displayName, shutdownUpdate, "")
        {
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.FirmwareC");
        }

        ~FirmwareC()
        {
            // There is no other release path in this class, so the native instance and the loaded
            // module both live until the object is collected.
            LogOut.Dbg3(800000, "Entering ~FirmwareC()");
            // InitHandle is only set once Initialize succeeded, so a failed or missing Load, or a
            // failed Initialize, skips the call.
            if (InitHandle != IntPtr.Zero)
                FinalizeDll(InitHandle);
            // Freeing comes after FinalizeDll because that function's code lives in the loaded
            // module, and unloading first would leave the delegate pointing into unmapped memory.
            if (Library != IntPtr.Zero)
            {
                // A false return can only be logged, because a finalizer has no caller to report
                // to.
                if (NativeMethods.FreeLibrary(Library) == false)
                {
                    LogOut.Error(900000, "Error freeing library");
                }
            }
        }

        /// <summary>
        /// Writes every raw native field to the log before conversion, so values that later fail to
        /// convert, such as an impossible date, still show up.
        /// </summary>
        private void LogHPFIFirmwareInfo(HPFI_FIRMWARE_INFO_2 hfi)
        {
            LogOut.Dbg3(800000, "Entering LogHPFIFirmwareInfo()");
            LogOut.Normal(500000, "Name=" + hfi.name);
            LogOut.Normal(500000, "Result=" + hfi.result.ToString());
            // For example, major 1, minor 2, build 30 and revision 4 are logged as
            // Version=1.2.30.4.
            LogOut.Normal(500000, "Version=" + hfi.version.major.ToString() + "." + hfi.version.minor.ToString() + "." + hfi.version.build.ToString() + "." + hfi.version.revision.ToString());
            // Month and day are plain integer text with no zero padding.
            LogOut.Normal(500000, "Date=" + hfi.date.year.ToString() + "-" + hfi.date.month.ToString() + "-" + hfi.date.day.ToString());
            LogOut.Normal(500000, "ErrMsg=" + hfi.errMsg);
        }

        /// <summary>
        /// Copies the native struct into a managed FirmwareInfo. Name, Result and ErrorMsg are
        /// copied directly, while Version and Date are each built inside their own guarded block,
        /// so one bad field does not lose the rest.
        /// </summary>
        private FirmwareInfo ToFirmwareInfo(HPFI_FIRMWARE_INFO_2 hfi)
        {
            LogOut.Dbg3(800000, "Entering ToFirmwareInfo()");
            LogHPFIFirmwareInfo(hfi);
            FirmwareInfo ret = new FirmwareInfo();
            ret.Name = hfi.name;
            ret.Result = hfi.result;
            // If the FirmwareVersion constructor throws on the reported numbers, Version keeps
            // FirmwareInfo's default and only a warning is logged.
            try
            {
                ret.Version = new FirmwareVersion(hfi.version.major, hfi.version.minor, hfi.version.build, hfi.version.revision);
            }
            catch (Exception ex)
            {
                LogOut.Warn(600000, "Exception caught building version:" + ex.Message);
            }
            // DateTime throws for an impossible date, for example month 0 or day 31 in month 4.
            // Date then keeps its default instead of failing the whole conversion.
            try
            {
                ret.Date = new DateTime(hfi.date.year, hfi.date.month, hfi.date.day);
            }
            catch (Exception ex)
            {
                LogOut.Warn(600000, "Exception caught building date:" + ex.Message);
            }
            ret.ErrorMsg = hfi.errMsg;
            // Logs the converted result through the base class, after the raw fields logged above.
            LogFirmwareInfo(ret);
            return ret;
        }

        /// <summary>
        /// Binds the exports in a fixed order and returns false at the first required one that is
        /// missing or unbound. Fields bound before that point stay set, and Library stays loaded
        /// until the finalizer frees it. Initialize runs last, only once all required delegates
        /// exist.
        /// </summary>
        public bool Load(string dllPath)
        {
            LogOut.Dbg3(800000, "Entering Load()");
            LogOut.Normal(500000, "Loading DLL " + dllPath);

            Library = NativeMethods.LoadLibrary(dllPath);
            if (Library == IntPtr.Zero)
            {
                // Read immediately after the failing call so that no later API call can overwrite
                // the error code being logged.
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to load " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }

            IntPtr interfaceProc = NativeMethods.GetProcAddress(Library, "HPFI_InterfaceVersion");
            if (interfaceProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to get HPFI_InterfaceVersion proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }
            InterfaceVersion = (HPFI_InterfaceVersion)Marshal.GetDelegateForFunctionPointer(interfaceProc, typeof(HPFI_InterfaceVersion));
            if (InterfaceVersion == null)
            {
                LogOut.Error(900000, "Failed to get HPFI_InterfaceVersion function pointer for " + dllPath);
                return false;
            }

            var initializeProc = NativeMethods.GetProcAddress(Library, "HPFI_Initialize");
            if (initializeProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to get HPFI_Initialize proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }
            InitializeDll = (HPFI_Initialize)Marshal.GetDelegateForFunctionPointer(initializeProc, typeof(HPFI_Initialize));
            if (InitializeDll == null)
            {
                LogOut.Error(900000, "Failed to get HPFI_Initialize function pointer for " + dllPath);
                return false;
            }

            var finalizeProc = NativeMethods.GetProcAddress(Library, "HPFI_Finalize");
            if (finalizeProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to get HPFI_Finalize proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }
            FinalizeDll = (HPFI_Finalize)Marshal.GetDelegateForFunctionPointer(finalizeProc, typeof(HPFI_Finalize));
            if (FinalizeDll == null)
            {
                LogOut.Error(900000, "Failed to get HPFI_Finalize function pointer for " + dllPath);
                return false;
            }

            var getPackagedProc = NativeMethods.GetProcAddress(Library, "HPFI_GetPackagedFirmwareInfo");
            if (getPackagedProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to get HPFI_GetPackagedFirmwareInfo proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }
            GetPackagedFirmwareInfo = (HPFI_GetPackagedFirmwareInfo)Marshal.GetDelegateForFunctionPointer(getPackagedProc, typeof(HPFI_GetPackagedFirmwareInfo));
            if (GetPackagedFirmwareInfo == null)
            {
                LogOut.Error(900000, "Failed to get HPFI_GetPackagedFirmwareInfo function pointer for " + dllPath);
                return false;
            }

            var getInstalledProc = NativeMethods.GetProcAddress(Library, "HPFI_GetInstalledFirmwareInfo");
            if (getInstalledProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to get HPFI_GetInstalledFirmwareInfo proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }
            GetInstalledFirmwareInfo = (HPFI_GetInstalledFirmwareInfo)Marshal.GetDelegateForFunctionPointer(getInstalledProc, typeof(HPFI_GetInstalledFirmwareInfo));
            if (GetInstalledFirmwareInfo == null)
            {
                LogOut.Error(900000, "Failed to get HPFI_GetInstalledFirmwareInfo function pointer for " + dllPath);
                return false;
            }

            var installProc = NativeMethods.GetProcAddress(Library, "HPFI_Install");
            if (installProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Error(900000, "Failed to get HPFI_Install proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                return false;
            }
            InstallDll = (HPFI_Install)Marshal.GetDelegateForFunctionPointer(installProc, typeof(HPFI_Install));
            if (InstallDll == null)
            {
                LogOut.Error(900000, "Failed to get HPFI_Install function pointer for " + dllPath);
                return false;
            }

            // HPFI_Stage is the only optional export. A missing or unbound entry logs a warning
            // instead of an error, clears haveStage and lets Load go on to Initialize.
            var stageProc = NativeMethods.GetProcAddress(Library, "HPFI_Stage");
            if (stageProc == IntPtr.Zero)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogOut.Warn(600000, "Failed to get HPFI_Stage proc address for " + dllPath + ". Win32Error=" + lastError.ToString());
                haveStage = false;
            }
            else
            {
                StageDll = (HPFI_Stage)Marshal.GetDelegateForFunctionPointer(stageProc, typeof(HPFI_Stage));
                if (StageDll == null)
                {
                    LogOut.Warn(600000, "Failed to get HPFI_Stage function pointer for " + dllPath);
                    haveStage = false;
                }
            }

            // Any nonzero status counts as failure, and zero means InitHandle now holds the DLL's
            // instance handle.
            int status = InitializeDll(ref InitHandle);
            if (status != 0)
            {
                LogOut.Error(900000, "Initialize() returned error for " + dllPath);
                // Reset in case the DLL wrote a handle before failing, so the finalizer skips
                // HPFI_Finalize for an instance that never initialized.
                InitHandle = IntPtr.Zero;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queries the currently installed firmware and stores the converted result in
        /// InstalledFirmwareInfo.
        /// </summary>
        override public void ReadInstalledFirmwareInfo()
        {
            LogOut.Dbg3(800000, "Entering ReadInstalledFirmwareInfo()");
            HPFI_FIRMWARE_INFO_2 installedFi = new HPFI_FIRMWARE_INFO_2();
            // Interface version 1 gets the smaller HPFI_FIRMWARE_INFO_1 size even though the
            // buffer is an HPFI_FIRMWARE_INFO_2. Version 2 and any unknown version get the full
            // size.
            switch (InterfaceVersion())
            {
                case 1:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_1));
                    break;
                case 2:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
                default:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
            }
            // The native call runs on a pool thread, and the caller waits up to
            // TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO minutes. If the wait returns false, result is
            // overwritten with TIMEOUT and the other fields keep whatever they held. An exception
            // thrown inside the delegate surfaces from Wait as an AggregateException.
            if (!Task.Run(() =>
                {
                    // The int return code is discarded, and the outcome is read from the struct's
                    // result field instead.
                    GetInstalledFirmwareInfo(ref installedFi);
                }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
                installedFi.result = HPFI_RESULT.TIMEOUT;
            InstalledFirmwareInfo = ToFirmwareInfo(installedFi);
        }

        /// <summary>
        /// Same flow as ReadInstalledFirmwareInfo, but it asks for the firmware held in the
        /// package, waits under the packaged-info timeout and stores the result in
        /// PackagedFirmwareInfo.
        /// </summary>
        override public void ReadPackagedFirmwareInfo()
        {
            LogOut.Dbg3(800000, "Entering ReadPackagedFirmwareInfo()");
            HPFI_FIRMWARE_INFO_2 packagedFi = new HPFI_FIRMWARE_INFO_2();
            switch (InterfaceVersion())
            {
                case 1:
                    packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_1));
                    break;
                case 2:
                    packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
                default:
                    packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
            }
            if (!Task.Run(() =>
                {
                    GetPackagedFirmwareInfo(ref packagedFi);
                }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
                packagedFi.result = HPFI_RESULT.TIMEOUT;
            PackagedFirmwareInfo = ToFirmwareInfo(packagedFi);
        }

        /// <summary>
        /// bForce is written into the struct as 1 or 0 before the call. Either the struct returned
        /// by the DLL or the TIMEOUT result is stored in InstallResultFirmwareInfo.
        /// </summary>
        override public void Install(bool bForce)
        {
            LogOut.Dbg3(800000, "Entering Install()");
            HPFI_FIRMWARE_INFO_2 installedFi = new HPFI_FIRMWARE_INFO_2();
            switch (InterfaceVersion())
            {
                case 1:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_1));
                    break;
                case 2:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
                default:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
            }
            installedFi.bForce = bForce ? 1 : 0;
            if (!Task.Run(() =>
                {
                    InstallDll(ref installedFi);
                }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                installedFi.result = HPFI_RESULT.TIMEOUT;
            InstallResultFirmwareInfo = ToFirmwareInfo(installedFi);
        }

        /// <summary>
        /// Unlike the other calls, Stage always uses the HPFI_FIRMWARE_INFO_2 size without querying
        /// InterfaceVersion. It shares the install timeout and writes the same
        /// InstallResultFirmwareInfo that Install writes, so whichever of the two runs later
        /// replaces the other's result. StageDll is bound only when haveStage is true.
        /// </summary>
        override public void Stage(bool bForce)
        {
            LogOut.Dbg3(800000, "Entering Stage()");
            HPFI_FIRMWARE_INFO_2 stagedFi = new HPFI_FIRMWARE_INFO_2();
            stagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
            stagedFi.bForce = bForce ? 1 : 0;
            if (!Task.Run(() =>
                {
                    StageDll(ref stagedFi);
                }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                stagedFi.result = HPFI_RESULT.TIMEOUT;
            InstallResultFirmwareInfo = ToFirmwareInfo(stagedFi);
        }

        // only stand alone firmware install can use firmware install options
        override public void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering ReadInstalledFirmwareInfo()");
            HPFI_FIRMWARE_INFO_2 installedFi = new HPFI_FIRMWARE_INFO_2();
            switch (InterfaceVersion())
            {
                case 1:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_1));
                    break;
                case 2:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
                default:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
            }
            // Uses the same timeout as the parameterless overload and writes the same
            // InstalledFirmwareInfo property, so either overload leaves the result in one place.
            if (!Task.Run(() =>
            {
                GetInstalledFirmwareInfo(ref installedFi);
            }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
                installedFi.result = HPFI_RESULT.TIMEOUT;
            InstalledFirmwareInfo = ToFirmwareInfo(installedFi);
        }

        // only stand alone firmware install can use firmware install options
        override public void Install(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering Install()");
            HPFI_FIRMWARE_INFO_2 installedFi = new HPFI_FIRMWARE_INFO_2();
            switch (InterfaceVersion())
            {
                case 1:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_1));
                    break;
                case 2:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
                default:
                    installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
            }
            // option.force reaches the native call as the bForce field, as 1 or 0.
            installedFi.bForce = option.force ? 1 : 0;
            if (!Task.Run(() =>
            {
                InstallDll(ref installedFi);
            }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                installedFi.result = HPFI_RESULT.TIMEOUT;
            // Writes InstallResultFirmwareInfo, the property shared with Install(bool) and Stage.
            InstallResultFirmwareInfo = ToFirmwareInfo(installedFi);
        }

        // only stand alone firmware install can use firmware install options
        override public void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering ReadPackagedFirmwareInfo()");
            HPFI_FIRMWARE_INFO_2 packagedFi = new HPFI_FIRMWARE_INFO_2();
            switch (InterfaceVersion())
            {
                case 1:
                    packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_1));
                    break;
                case 2:
                    packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
                default:
                    packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(HPFI_FIRMWARE_INFO_2));
                    break;
            }
            // Uses the packaged-info timeout and writes the same PackagedFirmwareInfo as the
            // parameterless overload.
            if (!Task.Run(() =>
            {
                GetPackagedFirmwareInfo(ref packagedFi);
            }).Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
                packagedFi.result = HPFI_RESULT.TIMEOUT;
            PackagedFirmwareInfo = ToFirmwareInfo(packagedFi);
        }
    }
}
