/*
 * Adapts firmware-install objects from managed DLLs to the base firmware class, with one class per
 * interface level. FirmwareCSharp wraps IFirmwareInstall, FirmwareCSharp20 adds Install and Stage
 * that take a force flag, and FirmwareCSharp22 adds Install and info reads that take options. Each
 * subclass keeps the same object in its own private field typed to its richer interface. Each
 * override runs the call on a pool thread, waits up to a base-class timeout, and stores either the
 * returned FirmwareInfo or a new one whose Result is TIMEOUT. Methods a subclass does not override
 * fall through to the level below.
 */
using IXVEVO.Vision.Utils.Logging;
using System;
using System.Threading.Tasks;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// This class provides firmware update via interfaces defined in the Firmware 
    /// management API C# DLLs
    /// </summary>
    public class FirmwareCSharp : IFirmware
    {
        /// <summary>
        /// Private to this class, so subclasses hold the same object in their own field of a
        /// derived interface type, and base methods call through this one.
        /// </summary>
        private IFirmwareInstall FirmwareInstallDLL;
        private ILogger LogOut;

        public FirmwareCSharp(IFirmwareInstall fi, FirmwareVersion fv, bool optional = false, string displayName = "",
            bool updateViaStage = false, string pnpDeviceID = "")
            : base(fv, optional, displayName, updateViaStage, pnpDeviceID)
        {
            // Stored without a null check, so a null fi surfaces on first use as an exception
            // inside the task, rethrown from Wait.
            FirmwareInstallDLL = fi;
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.FirmwareCSharp");
        }

        override public void ReadInstalledFirmwareInfo()
        {
            LogOut.Dbg3(800000, "Entering ReadInstalledFirmwareInfo()");
            // Waits up to TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO minutes. On timeout a new
            // FirmwareInfo with only Result set to TIMEOUT replaces the property, leaving Name,
            // Version and the other fields at their defaults.
            var task = Task<FirmwareInfo>.Run(() => { return FirmwareInstallDLL.InstalledFirmwareInfo(); });
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
                InstalledFirmwareInfo = task.Result;
            else
                InstalledFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            // Logs whichever value was stored, including the timeout placeholder.
            LogFirmwareInfo(InstalledFirmwareInfo);
        }

        override public void ReadPackagedFirmwareInfo()
        {
            LogOut.Dbg3(800000, "Entering ReadPackagedFirmwareInfo()");
            var task = Task<FirmwareInfo>.Run(() => { return FirmwareInstallDLL.PackagedFirmwareInfo(); });
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
                PackagedFirmwareInfo = task.Result;
            else
                PackagedFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(PackagedFirmwareInfo);
        }

        override public void Install(bool bForce)
        {
            LogOut.Dbg3(800000, "Entering Install()");
            // Calls the parameterless Install of the level-one interface under the install
            // timeout.
            var task = Task<FirmwareInfo>.Run(() => { return FirmwareInstallDLL.Install(); });
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                InstallResultFirmwareInfo = task.Result;
            else
                InstallResultFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(InstallResultFirmwareInfo);
        }

        override public void Stage(bool bForce)
        {

        }

        override public void ReadInstalledFirmwareInfo(FirmwareOption option)
        {

        }

        override public void ReadPackagedFirmwareInfo(FirmwareOption option)
        {


        }

        override public void Install(FirmwareOption option)
        {


        }
    }

    // This class implements interface determined by version 20 of the firmware management interface.
    // Install() now accepts a force parameter. All other calls are not changed.
    public class FirmwareCSharp20: FirmwareCSharp
    {
        /// <summary>
        /// Same object as the base field, typed as IFirmwareInstall20 so that Install and Stage can
        /// pass the force flag.
        /// </summary>
        private IFirmwareInstall20 FirmwareInstallDLL;
        private ILogger LogOut;

        public FirmwareCSharp20(IFirmwareInstall20 fi, FirmwareVersion fv, bool optional = false, string displayName = "",
            bool updateViaStage = false, string pnpDeviceID = "")
            : base(fi, fv, optional, displayName, updateViaStage, pnpDeviceID)
        {
            FirmwareInstallDLL = fi;
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.FirmwareCSharp20");
        }

        override public void Install(bool bForce)
        {
            LogOut.Dbg3(800000, "Entering Install()");
            // bForce is captured by the lambda and passed straight to the DLL.
            var task = Task<FirmwareInfo>.Run(() => { return FirmwareInstallDLL.Install(bForce);});
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                InstallResultFirmwareInfo = task.Result;
            else
                InstallResultFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(InstallResultFirmwareInfo);
        }

        override public void Stage(bool bForce)
        {
            LogOut.Dbg3(800000, "Entering Stage()");
            // Stage shares the install timeout and writes InstallResultFirmwareInfo, the same
            // property Install writes.
            var task = Task<FirmwareInfo>.Run(() => { return FirmwareInstallDLL.Stage(bForce); });
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                InstallResultFirmwareInfo = task.Result;
            else
                InstallResultFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(InstallResultFirmwareInfo);
        }
    }

    // This class implements interface determined by version 22 of the firmware management interface.
    // Install and the info reads accept firmware install options.
    public class FirmwareCSharp22 : FirmwareCSharp20
    {
        /// <summary>
        /// Same object again, typed as IFirmwareInstall22 for the option overloads.
        /// </summary>
        private IFirmwareInstall22 FirmwareInstallDLL;
        private ILogger LogOut;

        public FirmwareCSharp22(IFirmwareInstall22 fi, FirmwareVersion fv, bool optional = false, string displayName = "",
            bool updateViaStage = false, string pnpDeviceID = "")
            : base(fi, fv, optional, displayName, updateViaStage, pnpDeviceID)
        {
            FirmwareInstallDLL = fi;
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.FirmwareCSharp22");
        }

        public override void Install(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering Install()");
            var task = Task<FirmwareInfo>.Run(() => {
                // The whole option object is passed to the DLL, whereas FirmwareC reads only its
                // force flag.
                return FirmwareInstallDLL.Install(option);
            });
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
                InstallResultFirmwareInfo = task.Result;
            else
                InstallResultFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(InstallResultFirmwareInfo);
        }

        // only stand alone firmware install can use firmware install options
        override public void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering ReadInstalledFirmwareInfo()");
            var task = Task<FirmwareInfo>.Run(() => {
                // Writes the same InstalledFirmwareInfo as the parameterless read inherited from
                // FirmwareCSharp.
                return FirmwareInstallDLL.InstalledFirmwareInfo(option); });
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
                InstalledFirmwareInfo = task.Result;
            else
                InstalledFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(InstalledFirmwareInfo);
        }

        // only stand alone firmware install can use firmware install options
        override public void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering ReadPackagedFirmwareInfo()");
            var task = Task<FirmwareInfo>.Run(() => {
                // Uses the packaged-info timeout and writes the same PackagedFirmwareInfo as the
                // parameterless read.
                return FirmwareInstallDLL.PackagedFirmwareInfo(option);});
            if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
                PackagedFirmwareInfo = task.Result;
            else
                PackagedFirmwareInfo = new FirmwareInfo() { Result = HPFI_RESULT.TIMEOUT };
            LogFirmwareInfo(PackagedFirmwareInfo);
        }
    }
}
