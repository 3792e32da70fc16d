/*
 * Models one firmware component for flashing. It holds three firmware info snapshots (the packaged
 * image, what is installed, and the install result) plus descriptive settings fixed at
 * construction. Each property setter raises PropertyChanged only when the new value differs from
 * the stored one. Subclasses fill the snapshots through the abstract Read and Install methods.
 * CanInstall and OutOfDate judge only those snapshots, so until the Read methods have stored them,
 * both return false.
 */
using IXVEVO.Vision.Utils.Logging;
using System;
using System.ComponentModel;

namespace IXVEVO.Vision.Utils.FWFlash {
    public abstract class IFirmware {
        /// <summary>
        /// Snapshots stay null until a subclass assigns them through the protected setters.
        /// </summary>
        private FirmwareInfo packagedFirmwareInfo;
        private FirmwareInfo installedFirmwareInfo;
        private FirmwareInfo installResultFirmwareInfo;

        private bool optional;
        private string displayName;
        private string pnpDeviceID="";
        private FirmwareVersion expectedVersion;
        private bool shutdownUpdate;

        private ILogger LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.IFirmware");

        /// <summary>
        /// Timeout limits in minutes for subclasses reading packaged info, reading installed info
        /// and installing.
        /// </summary>
        protected const int TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO = 2;
        protected const int TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO = 5;
        protected const int TIMEOUT_MINUTES_INSTALL = 10;      

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires only when at least one handler is attached, passing the property name given by the
        /// setter.
        /// </summary>
        protected void NotifyPropertyChanged(string info) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public virtual bool Optional {
            get { return optional; }
            // The setter is private, so this value is set only by the constructor.
            private set { 
                if (value != optional) {
                    optional = value;
                    NotifyPropertyChanged("Optional");
                }
            }
        }

        public virtual string DisplayName {
            get { return displayName; }
            private set {
                if (value != displayName) {
                    displayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public virtual string PNPDeviceID {
            get { return pnpDeviceID; }
            private set {
                if (value != pnpDeviceID) {
                    pnpDeviceID = value;
                    NotifyPropertyChanged("PNPDeviceID");
                }
            }
        }

        public virtual bool ShutdownUpdate {
            get { return shutdownUpdate; }
            private set {
                if (value != shutdownUpdate) {
                    shutdownUpdate = value;
                    NotifyPropertyChanged("ShutdownUpdate");
                }
            }
        }

        public virtual FirmwareVersion ExpectedVersion {
            get { return expectedVersion; }
            private set {
                if (value != expectedVersion) {
                    expectedVersion = value;
                    NotifyPropertyChanged("ExpectedVersion");
                }
            }
        }

        public virtual FirmwareInfo PackagedFirmwareInfo {
            get { return packagedFirmwareInfo; }
            // Subclasses assign this after reading the packaged image; an equal reference raises
            // no event.
            protected set { 
                if (value != packagedFirmwareInfo) {
                    packagedFirmwareInfo = value;
                    NotifyPropertyChanged("PackagedFirmwareInfo");
                }
            }
        }

        public virtual FirmwareInfo InstalledFirmwareInfo {
            get { return installedFirmwareInfo; }
            protected set {
                if (value != installedFirmwareInfo) {
                    installedFirmwareInfo = value;
                    NotifyPropertyChanged("InstalledFirmwareInfo");
                }
            }
        }

        public virtual FirmwareInfo InstallResultFirmwareInfo {
            get { return installResultFirmwareInfo; }
            protected set {
                if (value != installResultFirmwareInfo) {
                    installResultFirmwareInfo = value;
                    NotifyPropertyChanged("InstallResultFirmwareInfo"); 
                }
            }
        }

        /// <summary>
        /// Every argument goes through the property setters. No handler can be attached yet, so
        /// these changes notify no one.
        /// </summary>
        public IFirmware(FirmwareVersion fv = null, bool optional = false, string displayName = "", bool shutdownUpdate = false, string pnpDeviceID = "") {
            ExpectedVersion = fv;
            Optional = optional;
            DisplayName = displayName;
            ShutdownUpdate = shutdownUpdate;
            PNPDeviceID = pnpDeviceID;
        }

        public virtual bool CanInstall() {
            LogOut.Dbg3(800000, "Entering CanInstall()");
            // Without both snapshots, nothing can be judged, so installing is refused.
            if (InstalledFirmwareInfo == default(FirmwareInfo)
             || PackagedFirmwareInfo == default(FirmwareInfo)) {
                return false;
            }

            // The installed read may succeed or report VERSION_UNAVAILABLE (for example, a device
            // whose version could not be read). The packaged read must succeed outright.
            return (InstalledFirmwareInfo.Result == HPFI_RESULT.SUCCESS
                 || InstalledFirmwareInfo.Result == HPFI_RESULT.VERSION_UNAVAILABLE)
                && PackagedFirmwareInfo.Result == HPFI_RESULT.SUCCESS;
        }

        /// <summary>
        /// This check is stricter than CanInstall: VERSION_UNAVAILABLE on the installed side makes
        /// this return false.
        /// </summary>
        public virtual bool OutOfDate() {
            LogOut.Dbg3(800000, "Entering OutOfDate()");
            if (   PackagedFirmwareInfo == default(FirmwareInfo)
                || PackagedFirmwareInfo.Result != HPFI_RESULT.SUCCESS) {
                return false;
            }

            if (InstalledFirmwareInfo == default(FirmwareInfo)
             || InstalledFirmwareInfo.Result != HPFI_RESULT.SUCCESS) {
                return false;
            }

            // Relies on FirmwareVersion's greater-than operator. An equal version, or an installed
            // version newer than the packaged one, returns false.
            return PackagedFirmwareInfo.Version > InstalledFirmwareInfo.Version;
        }

        /// <summary>
        /// Each overload pair differs only in taking a FirmwareOption, which is passed on to the
        /// implementation.
        /// </summary>
        public abstract void ReadInstalledFirmwareInfo();
        public abstract void ReadPackagedFirmwareInfo();
        public abstract void Stage(bool bForce);
        public abstract void Install(bool bForce);
        public abstract void ReadInstalledFirmwareInfo(FirmwareOption option);
        public abstract void ReadPackagedFirmwareInfo(FirmwareOption option);
        public abstract void Install(FirmwareOption option);

        /// <summary>
        /// Writes each FirmwareInfo field as its own Name=value log entry. The parameter is
        /// dereferenced without a check, so callers pass a non-null snapshot.
        /// </summary>
        protected void LogFirmwareInfo(FirmwareInfo fi) {
            LogOut.Dbg3(800000, "Entering LogFirmwareInfo()");
            // Message codes are offset from 500000 by RtnCFWFlash.Code, and the same code is used
            // for all five lines.
            LogOut.Normal(500000+ RtnCFWFlash.Code, String.Format("Name={0}", fi.Name));
            LogOut.Normal(500000+ RtnCFWFlash.Code, String.Format("Result={0}", fi.Result));
            LogOut.Normal(500000+ RtnCFWFlash.Code, String.Format("Version={0}", fi.Version));
            LogOut.Normal(500000+ RtnCFWFlash.Code, String.Format("Date={0}", fi.Date));
            LogOut.Normal(500000+ RtnCFWFlash.Code, String.Format("ErrorMsg={0}", fi.ErrorMsg));
        }

    }

}
