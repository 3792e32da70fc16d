/*
 * Wraps a firmware object so a WPF view can bind to its name, packaged version, installed version
 * and a status message, each raising a change notification when its value changes. The read,
 * install and stage overrides set a busy status and call the wrapped base implementation, using a
 * FirmwareOption that carries the PNP device ID when one is set. They then turn the result code
 * left in PackagedFirmwareInfo, InstalledFirmwareInfo or InstallResultFirmwareInfo into display
 * strings. After either read, DetermineStatus combines both infos into one status. Install and
 * stage write Status directly from the install result. FormatErrorStatus appends any non-empty
 * error message to a localized error text.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IXVEVO.Vision.Utils.Logging;
namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// A decorator for the IFirmware interface that contain utilitarian view properties.  For WPF binding.
    /// </summary>
    public class FirmwareDisplay : IFirmwareDecorator
    {
        /// The Firmware package name
        private string name = null;
        /// The expected firmware version of the package
        private string packagedVersion = null;
        /// The installed firmware version
        private string installedVersion = null;

        /// Logging File
        private ILogger LogOut = null;

        /// Binding for the status message
        private string status = Strings.Status_Loading;
        #region Public Methods

        /// Constructor.  Creates a decorated instance of the IFirmware interface with display information
        /// <param name="f">The Firmware interface instance to create a decorated instance from.</param>
        public FirmwareDisplay(IFirmware f) : base(f)
        {
            // Each instance creates its own logger under this class's name, and every override
            // below logs through it.
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.FirmwareDisplay");
            // A non-empty display name fixes Name here; when it is empty, Name stays null and the
            // first read after construction fills it from the firmware info instead.
            if (f.DisplayName.Length != 0)
            {
                // With Optional true and a DisplayName of "Camera", Name becomes Tag_Optional, a
                // space, then "Camera"; with Optional false it is just "Camera".
                this.Name = (this.Optional ? Strings.Tag_Optional + " " : string.Empty) + f.DisplayName;
            }
            // This gives the view a packaged version before ReadPackagedFirmwareInfo runs; that
            // read later overwrites it with the version found or NotApplicable.
            if ( f.ExpectedVersion != null )
            {
                this.PackagedVersion = this.ExpectedVersion.ToString();
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Only this class or a subclass can set the name; the bound view only reads it.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            protected set
            {
                // Plain string equality, so assigning the same text again does nothing and raises
                // no event, and repeated reads that compute the same value do not refresh the
                // view.
                if (value != name)
                {
                    name = value;
                    // Raises the change event through the inherited NotifyPropertyChanged so WPF
                    // bindings on Name refresh.
                    NotifyPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Holds the expected version text from construction, then the packaged version or
        /// NotApplicable after a packaged read.
        /// </summary>
        public string PackagedVersion
        {
            get
            {
                return packagedVersion;
            }
            protected set
            {
                if (value != packagedVersion)
                {
                    packagedVersion = value;
                    NotifyPropertyChanged("PackagedVersion");
                }
            }
        }

        /// <summary>
        /// Null until a read or install sets it; then holds the installed version text,
        /// VersionUnavailable or NotApplicable.
        /// </summary>
        public string InstalledVersion
        {
            get
            {
                return installedVersion;
            }
            protected set
            {
                if (value != installedVersion)
                {
                    installedVersion = value;
                    NotifyPropertyChanged("InstalledVersion");
                }
            }
        }

        /// <summary>
        /// Unlike the other display properties, the setter is public, so code outside the class can
        /// replace the message. The overrides here set it at the start and end of each operation.
        /// </summary>
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                if (value != status)
                {
                    status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Reads the installed firmware through the wrapped implementation, then updates Name,
        /// InstalledVersion and Status from InstalledFirmwareInfo.
        /// </summary>
        public override void ReadInstalledFirmwareInfo()
        {
            LogOut.Dbg3(800000, "Entering ReadInstalledFirmwareInfo()", 0);

            // Set before the base read so a bound view shows the reading state while the call
            // runs. DetermineStatus replaces it afterwards unless the installed result is
            // VERSION_UNAVAILABLE and no earlier check has set an error.
            Status = Strings.Status_Reading;

            // A non-empty PNP device ID is wrapped in a FirmwareOption so the base read targets
            // that device. Calling through base skips this class's own option override, so the
            // result handling below runs once, not twice.
            if (base.PNPDeviceID.Length > 0)
            {
                FirmwareOption option = new FirmwareOption();
                option.PNPDeviceID = base.PNPDeviceID;
                base.ReadInstalledFirmwareInfo(option);
            }
            else
            {
                base.ReadInstalledFirmwareInfo();
            }

            if ( this.Name == null || this.Name.Length == 0 )
            {
                // Falls back to the name reported by the installed firmware only when no display
                // name was given, keeping the same optional-tag prefix.
                this.Name = (this.Optional ? Strings.Tag_Optional + " " : string.Empty) + this.InstalledFirmwareInfo.Name;
            }

            // SUCCESS shows the read version, and VERSION_UNAVAILABLE gets its own text; every
            // other result shows the generic NotApplicable.
            if (InstalledFirmwareInfo.Result == HPFI_RESULT.SUCCESS)
            {
                LogOut.Normal(500000, "Successful firmware read.", 0);

                InstalledVersion = this.InstalledFirmwareInfo.Version.ToString();
            }
            else if (InstalledFirmwareInfo.Result == HPFI_RESULT.VERSION_UNAVAILABLE)
            {
                InstalledVersion = Strings.VersionUnavailable;
            }
            else
            {
                LogOut.Normal(500000, "Unsuccessful firmware read.", 0);

                InstalledVersion = Strings.NotApplicable;
            }
            
            // Must come after the base read so the combined status is computed from the fresh
            // InstalledFirmwareInfo.
            DetermineStatus();
        }

        /// <summary>
        /// Same flow as ReadInstalledFirmwareInfo, but for the firmware carried in the package,
        /// with Status_Loading as the busy text.
        /// </summary>
        public override void ReadPackagedFirmwareInfo()
        {
            LogOut.Dbg3(800000, "Entering ReadPackagedFirmwareInfo()", 0);

            Status = Strings.Status_Loading;

            if (base.PNPDeviceID.Length > 0)
            {
                FirmwareOption option = new FirmwareOption();
                option.PNPDeviceID = base.PNPDeviceID;
                base.ReadPackagedFirmwareInfo(option);
            }
            else
            {
                base.ReadPackagedFirmwareInfo();
            }

            if ( this.Name == null || this.Name.Length == 0 )
            {
                this.Name = (this.Optional ? Strings.Tag_Optional + " " : string.Empty) + this.PackagedFirmwareInfo.Name;
            }

            // Packaged reads have no VERSION_UNAVAILABLE branch: any result other than SUCCESS
            // shows NotApplicable here, while DetermineStatus picks the specific error text.
            if (PackagedFirmwareInfo.Result == HPFI_RESULT.SUCCESS)
            {
                LogOut.Normal(500000, "Successful firmware read.", 0);

                PackagedVersion = this.PackagedFirmwareInfo.Version.ToString();
            }
            else
            {
                LogOut.Normal(500000, "Unsuccessful firmware read.", 0);

                PackagedVersion = Strings.NotApplicable;
            }
            
            DetermineStatus();
        }

        /// <summary>
        /// Installs the packaged firmware, passing bForce to the wrapped install. Status is set
        /// from InstallResultFirmwareInfo rather than by DetermineStatus.
        /// </summary>
        public override void Install(bool bForce)
        {
            LogOut.Dbg3(800000, "Entering Install()", 0);

            Status = Strings.Status_Installing;

            if (base.PNPDeviceID.Length > 0)
            {
                FirmwareOption option = new FirmwareOption();
                option.PNPDeviceID = base.PNPDeviceID;
                option.force = bForce;
                // stage false makes the option path perform a full install rather than a staged
                // one.
                option.stage = false;
                base.Install(option);
            }
            else
            {
                base.Install(bForce);
            }

            // SUCCESS and SUCCESS_REBOOT both count as installed; every other code maps to an
            // error text, with the install's error message appended when present.
            switch (InstallResultFirmwareInfo.Result)
            {
                case HPFI_RESULT.SUCCESS:
                case HPFI_RESULT.SUCCESS_REBOOT:
                    Status = Strings.Installed;
                    // The installed version is taken from the install result, not from a fresh
                    // read of the device.
                    InstalledVersion = InstallResultFirmwareInfo.Version.ToString();
                    break;

                case HPFI_RESULT.DEVICE_NOT_CONNECTED:
                    Status = FormatErrorStatus(Strings.Error_NotConnected, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_MISSING:
                    Status = FormatErrorStatus(Strings.Error_DriverMissing, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_OUT_OF_DATE:
                    Status = FormatErrorStatus(Strings.Error_DriverOutOfDate, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PREREQUISITE_NEEDED:
                    // A prerequisite failure reuses the installed-read prerequisite text, and a
                    // missing package reuses the packaged-read text.
                    Status = FormatErrorStatus(Strings.Error_ReadInstalled_Prereq, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PACKAGED_FIRMWARE_MISSING:
                    Status = FormatErrorStatus(Strings.Error_ReadPackaged_FirmwareMissing, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.FAILED:
                    Status = FormatErrorStatus(Strings.Error_Install_Failed, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.TIMEOUT:
                    Status = FormatErrorStatus(Strings.Error_Timeout, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                default:
                    // Any result not listed above, VERSION_UNAVAILABLE among them, falls to the
                    // generic unexpected-error text.
                    Status = FormatErrorStatus(Strings.Error_Unexpected, InstallResultFirmwareInfo.ErrorMsg);
                    break;
            }

            // Logs the final status, the same text the view receives.
            LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
        }

        /// <summary>
        /// Stages the packaged firmware. With a PNP device ID, the call goes through base.Install
        /// with stage set; without one, it goes through base.Stage. Both paths are read back from
        /// InstallResultFirmwareInfo.
        /// </summary>
        public override void Stage(bool bForce)
        {
            // Staging shows the same busy text as installing.
            Status = Strings.Status_Installing;

            if (base.PNPDeviceID.Length > 0)
            {
                FirmwareOption option = new FirmwareOption();
                option.PNPDeviceID = base.PNPDeviceID;
                option.force = bForce;
                option.stage = true;
                base.Install(option);
            }
            else
            {
                base.Stage(bForce);
            }

            switch (InstallResultFirmwareInfo.Result)
            {
                case HPFI_RESULT.SUCCESS:
                case HPFI_RESULT.SUCCESS_REBOOT:
                    // Unlike Install, success here leaves InstalledVersion untouched.
                    Status = Strings.Installed;
                    break;

                case HPFI_RESULT.DEVICE_NOT_CONNECTED:
                    Status = FormatErrorStatus(Strings.Error_NotConnected, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_MISSING:
                    Status = FormatErrorStatus(Strings.Error_DriverMissing, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_OUT_OF_DATE:
                    Status = FormatErrorStatus(Strings.Error_DriverOutOfDate, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PREREQUISITE_NEEDED:
                    Status = FormatErrorStatus(Strings.Error_ReadInstalled_Prereq, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PACKAGED_FIRMWARE_MISSING:
                    Status = FormatErrorStatus(Strings.Error_ReadPackaged_FirmwareMissing, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.FAILED:
                    Status = FormatErrorStatus(Strings.Error_Install_Failed, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.TIMEOUT:
                    Status = FormatErrorStatus(Strings.Error_Timeout, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                default:
                    Status = FormatErrorStatus(Strings.Error_Unexpected, InstallResultFirmwareInfo.ErrorMsg);
                    break;
            }

            LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
        }

        #endregion

        #region"Option overrides"
        /// <summary>
        /// These option overloads pass the caller's FirmwareOption straight to the base unchanged,
        /// then handle the result the same way as the overrides without an option.
        /// </summary>
        public override void ReadInstalledFirmwareInfo( FirmwareOption option )
        {
            LogOut.Dbg3(800000, "Entering ReadInstalledFirmwareInfo()", 0);

            Status = Strings.Status_Reading;

            base.ReadInstalledFirmwareInfo(option);

            if (this.Name == null || this.Name.Length == 0)
            {
                this.Name = (this.Optional ? Strings.Tag_Optional + " " : string.Empty) + this.InstalledFirmwareInfo.Name;
            }

            if (InstalledFirmwareInfo.Result == HPFI_RESULT.SUCCESS)
            {
                LogOut.Normal(500000, "Successful firmware read.", 0);

                InstalledVersion = this.InstalledFirmwareInfo.Version.ToString();
            }
            else if (InstalledFirmwareInfo.Result == HPFI_RESULT.VERSION_UNAVAILABLE)
            {
                InstalledVersion = Strings.VersionUnavailable;
            }
            else
            {
                LogOut.Normal(500000, "Unsuccessful firmware read.", 0);

                InstalledVersion = Strings.NotApplicable;
            }

            DetermineStatus();
        }

        public override void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering ReadPackagedFirmwareInfo()", 0);

            Status = Strings.Status_Loading;

            base.ReadPackagedFirmwareInfo(option);

            if (this.Name == null || this.Name.Length == 0)
            {
                this.Name = (this.Optional ? Strings.Tag_Optional + " " : string.Empty) + this.PackagedFirmwareInfo.Name;
            }

            if (PackagedFirmwareInfo.Result == HPFI_RESULT.SUCCESS)
            {
                LogOut.Normal(500000, "Successful firmware read.", 0);

                PackagedVersion = this.PackagedFirmwareInfo.Version.ToString();
            }
            else
            {
                LogOut.Normal(500000, "Unsuccessful firmware read.", 0);

                PackagedVersion = Strings.NotApplicable;
            }

            DetermineStatus();
        }

        /// <summary>
        /// Covers both installs and stages, chosen by option.stage; the force flag and the device
        /// ID also come from the option.
        /// </summary>
        public override void Install(FirmwareOption option)
        {
            LogOut.Dbg3(800000, "Entering Install()", 0);

            Status = Strings.Status_Installing;

            // The whole option is passed on, so its device ID and stage flag reach the install.
            base.Install(option);
            // Same result mapping as Install and Stage; the stage flag only decides whether
            // InstalledVersion changes.
            switch (InstallResultFirmwareInfo.Result)
            {
                case HPFI_RESULT.SUCCESS:
                case HPFI_RESULT.SUCCESS_REBOOT:
                    Status = Strings.Installed;
                    // Staged firmware is not yet running, so only an install shows its version.
                    if (!option.stage)
                        InstalledVersion = InstallResultFirmwareInfo.Version.ToString();
                    break;

                case HPFI_RESULT.DEVICE_NOT_CONNECTED:
                    Status = FormatErrorStatus(Strings.Error_NotConnected, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_MISSING:
                    Status = FormatErrorStatus(Strings.Error_DriverMissing, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_OUT_OF_DATE:
                    Status = FormatErrorStatus(Strings.Error_DriverOutOfDate, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PREREQUISITE_NEEDED:
                    Status = FormatErrorStatus(Strings.Error_ReadInstalled_Prereq, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PACKAGED_FIRMWARE_MISSING:
                    Status = FormatErrorStatus(Strings.Error_ReadPackaged_FirmwareMissing, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.FAILED:
                    Status = FormatErrorStatus(Strings.Error_Install_Failed, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.TIMEOUT:
                    Status = FormatErrorStatus(Strings.Error_Timeout, InstallResultFirmwareInfo.ErrorMsg);
                    break;

                default:
                    Status = FormatErrorStatus(Strings.Error_Unexpected, InstallResultFirmwareInfo.ErrorMsg);
                    break;
            }

            LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
        }

        #endregion
        /// Determines the status of the firmware by comparing the metadata versions.
        public void DetermineStatus()
        {
            // Checks run in a fixed order, and the first one that finds a problem decides the
            // text: missing info, expected-version mismatch, packaged read result, installed read
            // result, then the packaged-versus-installed comparison.
            LogOut.Dbg3(800000, "Entering DetermineStatus()", 0);

            // If there is not any firmware information
            if (PackagedFirmwareInfo == default(FirmwareInfo) || InstalledFirmwareInfo == default(FirmwareInfo))
            {
                // Clears any busy text, so the view shows nothing while either info is still at
                // its default.
                Status = string.Empty;
                return;
            }

            // if a packaged version was read and does not match the expected one return error;
            // a failed packaged read gets its own message below
            if (PackagedFirmwareInfo.Result == HPFI_RESULT.SUCCESS && this.PackagedFirmwareInfo.Version != this.ExpectedVersion)
            {
                // Error_UnexpectedVersion is a format string filled with the expected version. A
                // package whose version differs from the expected one is flagged even if the
                // installed firmware would match it.
                Status = string.Format(Strings.Error_UnexpectedVersion, this.ExpectedVersion.ToString());
                LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
                return;
            }
            
            // Check Packaged firmware status first.  
            switch (PackagedFirmwareInfo.Result)
            {
                // Each packaged failure gets a packaged-read text, with the driver error message
                // from PackagedFirmwareInfo appended when present.
                case HPFI_RESULT.PACKAGED_FIRMWARE_MISSING:
                    Status = FormatErrorStatus(Strings.Error_ReadPackaged_FirmwareMissing, PackagedFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.FAILED:
                    Status = FormatErrorStatus(Strings.Error_ReadPackaged_Failed, PackagedFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PREREQUISITE_NEEDED:
                    Status = FormatErrorStatus(Strings.Error_ReadPackaged_Prereq, PackagedFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.TIMEOUT:
                    Status = FormatErrorStatus(Strings.Error_Timeout, PackagedFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.SUCCESS:
                    break; // < Do nothing, return as passing, there was no error.

                default:
                    Status = FormatErrorStatus(Strings.Error_Unexpected, PackagedFirmwareInfo.ErrorMsg);
                    break;
            }

            // Any packaged failure stops the check here, so installed-read errors are never shown
            // while the package itself has a problem.
            if ( PackagedFirmwareInfo.Result != HPFI_RESULT.SUCCESS )
            {
                LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
                return;
            }

            // Check installed firmware status.
            switch (InstalledFirmwareInfo.Result)
            {
                case HPFI_RESULT.DEVICE_NOT_CONNECTED:
                    // A missing optional device reads as not detected, with no error message
                    // appended, rather than as a connection error.
                    if (Optional)
                    {
                        Status = Strings.Error_NotDetected;
                    }
                    else
                    {
                        Status = FormatErrorStatus(Strings.Error_NotConnected, InstalledFirmwareInfo.ErrorMsg);
                    }
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_MISSING:
                    Status = FormatErrorStatus(Strings.Error_DriverMissing, InstalledFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.DEVICE_DRIVER_OUT_OF_DATE:
                    Status = FormatErrorStatus(Strings.Error_DriverOutOfDate, InstalledFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.PREREQUISITE_NEEDED:
                    Status = FormatErrorStatus(Strings.Error_ReadInstalled_Prereq, InstalledFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.FAILED:
                    Status = FormatErrorStatus(Strings.Error_ReadInstalled_Failed, InstalledFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.TIMEOUT:
                    Status = FormatErrorStatus(Strings.Error_Timeout, InstalledFirmwareInfo.ErrorMsg);
                    break;

                case HPFI_RESULT.SUCCESS:
                    break; // < Do nothing, continue comparing versions to determine further status.
                case HPFI_RESULT.VERSION_UNAVAILABLE:
                    break; // < Do nothing, continue comparing versions to determine further status.
                default:
                    Status = FormatErrorStatus(Strings.Error_Unexpected, InstalledFirmwareInfo.ErrorMsg);
                    break;
            }

            // Only SUCCESS and VERSION_UNAVAILABLE reach the version comparison; every other
            // installed result has already set an error text.
            if (InstalledFirmwareInfo.Result != HPFI_RESULT.SUCCESS
                && InstalledFirmwareInfo.Result != HPFI_RESULT.VERSION_UNAVAILABLE)
            {
                LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
                return;
            }
            
            // Skip the installed version comparison if "unavailable"
            if ( InstalledFirmwareInfo.Result != HPFI_RESULT.VERSION_UNAVAILABLE )
            {
                // Packaged greater than installed gives OutOfDate, packaged smaller gives Newer,
                // and equal versions give UpToDate.
                if (PackagedFirmwareInfo.Version > InstalledFirmwareInfo.Version)
                {
                    Status = Strings.OutOfDate;
                }
                else if (PackagedFirmwareInfo.Version < InstalledFirmwareInfo.Version)
                {
                    Status = Strings.Newer;
                }
                else
                {
                    Status = Strings.UpToDate;
                }
            }
            
            // With VERSION_UNAVAILABLE, no branch above sets Status, so it keeps the value it had
            // on entry, such as the busy text set by the calling read.
            LogOut.Normal(500000, String.Format("Updating status to {0}", Status), 0);
        }

        #region Private methods

        /// <summary>
        /// Joins a localized error text and an optional detail message into one display string.
        /// </summary>
        private string FormatErrorStatus(string status, string errMsg)
        {
            LogOut.Dbg3(800000, "Entering FormatErrorStatus()", 0);

            string retStatus = status;

            // A null or empty message returns the base text unchanged, with no trailing newline.
            if (errMsg != null && errMsg.Length > 0)
            {
                // For example, "Not connected" with the message "Port busy" becomes "Not
                // connected", a newline, then "Port busy", shown as two lines in the view.
                retStatus = retStatus + "\n" + errMsg;
            }

            return retStatus;
        }
        #endregion
    }
}
