/*
 * Runs a firmware update session: it loads a package configuration, loads device and firmware
 * plug-ins through a Loader, compares the packaged versions with the installed ones, and then
 * installs or stages each firmware. Its state is exposed as change-notified properties for a UI to
 * bind to. The usual order of calls is LoadConfiguration first, because nearly every later method
 * reads Configuration, then LoadFirmwareDLLs to fill DisplayList and load device DLLs, then
 * CheckFirmware to set CanInstallAll and AnyOutOfDate, and then Install. Device-level work such as
 * package version, power sensitivity, reset and BIOS checks goes only to the first loaded device,
 * DeviceCollection[0]. Log messages flow through LogOut and are relayed to LogEventSender
 * listeners, while two registry wrappers keep attempt counts, timestamps and versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.Vision.Utils.Logging;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// One instance holds the state of one update session. DisplayList and DeviceCollection are
    /// filled only while they are empty, so later calls reuse what the first load produced, and
    /// flags such as AnyOutOfDate are set by the checks but not cleared again here.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class FirmwareAPI
    {
        #region init

        /// <summary>
        /// Starts true, and LoadFirmwareDLLs replaces it with the loader's haveStage once the
        /// firmware DLLs have loaded.
        /// </summary>
        private bool canOffline = true;
        private bool canClose;
        private bool canInstallAll;
        private bool anyOutOfDate;
        private bool canOfflineVisible;
        /// <summary>
        /// bUpdateNow and bUpdateOffline back the two radio properties, which keep them as
        /// complements (true/false or both null). DoInstall reads only bUpdateOffline, and a null
        /// there counts as false.
        /// </summary>
        private Nullable<bool> bUpdateNow = true;
        private Nullable<bool> bUpdateOffline = false;
        /// <summary>
        /// A null here is treated as false at every place it is read: CanInstall,
        /// CheckPackageFirmware and DoInstall.
        /// </summary>
        private Nullable<bool> force = false;
        private bool bfactoryModeInstall;
        /// <summary>
        /// Starts true. Within this class only DetermineInstallState clears it, when any display's
        /// installed version differs from its packaged version, and SetAndVerifyPackageVersion
        /// writes the package version only while it is still true.
        /// </summary>
        private bool allSameVersion = true;
        private bool packageVersionOutOfDate;
        private bool forceAllowed;
        private string status;
        private string title;
        private string warningMsg;
        private string warningMsg2;
        private string packageVersion;
        private string installedPackageVersion;
        private bool canUpdateAutoShutDown = false;
        private bool canUpdateClose = false;
        /// <summary>
        /// DoInstall sets this when a firmware is staged for a shutdown update, and it then picks
        /// the final status text. Nothing in this class clears it again.
        /// </summary>
        private bool remainUserToShutDownUpdate = false;
        /// <summary>
        /// Raises PropertyChanged for every notifying property below. The instance can be swapped
        /// through PropEvent.
        /// </summary>
        private PropertyChangedSrv PropEventSrv;
        /// <summary>
        /// Filled once by LoadDeviceDLL. Only element 0 is ever called for device operations, so
        /// the order of DeviceDlls in the configuration decides which device that is.
        /// </summary>
        private List<IDevice> DeviceCollection { get; } = new List<IDevice>();

        #region Loggers
        /// <summary>
        /// LogOut writes the messages, and its events are forwarded to logEventSndr so that outside
        /// listeners see every result, notice, error, warning and percentage update.
        /// </summary>
        private ILogger LogOut;
        private LoggerEventSvc logEventSndr = null;
        #endregion

        public FirmwareAPI()
        {
            this.LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.FirmwareAPI");
            // The forwarding handlers read logEventSndr each time an event is raised, so replacing
            // LogEventSender later sends further log events to the new receiver.
            this.logEventSndr = new LoggerEventSvc();
            //register the events
            this.LogOut.EventSender.Result += new LoggerEventHandler(OnResult);
            this.LogOut.EventSender.Notify += new LoggerEventHandler(OnNotify);
            this.LogOut.EventSender.Error += new LoggerEventHandler(OnError);
            this.LogOut.EventSender.Warning += new LoggerEventHandler(OnWarning);
            this.LogOut.EventSender.PercentageUpdate += new LoggerEventHandler(OnPercentageUpdate);

            this.PropEventSrv = new PropertyChangedSrv();
            this.DisplayList = new List<FirmwareDisplay>();// List of FirmwareDisplays
            // Both registry wrappers start without a subkey. LoadConfiguration points both at the
            // package name, and CheckForDevice then moves WinRegistryWithSerial to the connected
            // device's serial number.
            this.WinRegistry = new HPFirmwareWinRegistry();

            //create the registry instance with serial number
            this.WinRegistryWithSerial = new HPFirmwareWinRegistry();
        }

        #endregion init

        #region events

        #region ResultEvent
        /// <summary>
        /// Each of these five handlers passes its LoggerEventArgs on unchanged to the matching
        /// method of the current logEventSndr.
        /// </summary>
        private void OnResult(object sender, LoggerEventArgs e)
        {
            this.logEventSndr.OnResult(e);
        }
        #endregion ResultEvent

        #region NotifyEvent
        private void OnNotify(object sender, LoggerEventArgs e)
        {
            this.logEventSndr.OnNotify(e);
        }
        #endregion NotifyEvent

        #region ErrorEvent
        private void OnError(object sender, LoggerEventArgs e)
        {
            this.logEventSndr.OnError(e);
        }
        #endregion ErrorEvent

        #region WarningEvent
        private void OnWarning(object sender, LoggerEventArgs e)
        {
            this.logEventSndr.OnWarning(e);
        }
        #endregion WarningEvent

        #region PercentageUpdateEvent
        private void OnPercentageUpdate(object sender, LoggerEventArgs e)
        {
            this.logEventSndr.OnPercentageUpdate(e);
        }
        #endregion PercentageUpdateEvent
        #endregion events

        #region additions for External Process Call

        #region RunExternalFlasher
        /// <summary>
        /// Runs the installer executable found in packagePath and blocks until it exits, writing
        /// each line of its standard output to the log. When the file is missing it logs a warning
        /// and returns without throwing. The exit code is only logged, so a caller cannot tell
        /// success from failure through this method.
        /// </summary>
        public void RunExternalFlasher(string packagePath)
        {
            string HPFirmwareInstaller = Path.Combine(packagePath, "HPFirmwareInstaller.exe");
            if (File.Exists(HPFirmwareInstaller))
            {
                this.LogOut.Notify(700000 + RtnCFWFlash.Code + 18, string.Format("Flashing FW: {0}", HPFirmwareInstaller), 0);

                Process _External_process = new Process();

                // The handler is attached before Start so that no early output line is lost.
                _External_process.OutputDataReceived += OnDataReceived;
                _External_process.StartInfo.FileName = HPFirmwareInstaller;
                _External_process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                // The output is redirected and read as it comes, so each line reaches the log.
                _External_process.StartInfo.UseShellExecute = false;
                _External_process.StartInfo.RedirectStandardOutput = true;
                _External_process.Start();
                // BeginOutputReadLine must come after Start. Lines then arrive on a worker thread
                // through OnDataReceived while this thread is blocked in WaitForExit.
                _External_process.BeginOutputReadLine();
                _External_process.WaitForExit();
                // ExitCode is read after WaitForExit and before Close, because it is no longer
                // available once the process object is closed.
                this.LogOut.Notify(700000 + RtnCFWFlash.Code + 19, string.Format("Flashing exit code: {0}", _External_process.ExitCode), 0);
                _External_process.Close();
                _External_process.Dispose();

            }
            else
            {
                this.LogOut.Warn(600000 + RtnCFWFlash.Code + 9, string.Format("{0} does not exist. Skip Flashing.", HPFirmwareInstaller), 0);
            }
        }
        #endregion RunExternalFlasher

        #region DataReceived
        /// <summary>
        /// Runs on a thread-pool thread for each line the external installer writes, so it can
        /// interleave with other logging.
        /// </summary>
        private void OnDataReceived(object sender, DataReceivedEventArgs drea)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering OnDataReceived()", 0);
            // drea.Data is null when the output stream closes, and that call logs nothing.
            if (drea.Data != null)
                this.LogOut.Normal(500000 + RtnCFWFlash.Code + 9, drea.Data, 0);
        }
        #endregion DataReceived

        #endregion additions for External Process Call

        #region propties

        /// <summary>
        /// Replacing this object redirects every event the constructor wired to LogOut, because the
        /// handlers look up the field each time they run.
        /// </summary>
        public LoggerEventSvc LogEventSender { get => logEventSndr; set => logEventSndr = value; }
        public PropertyChangedSrv PropEvent { get => PropEventSrv; set => PropEventSrv = value; }

        public ConfigReader Configuration { get; private set; }
        public HPFirmwareWinRegistry WinRegistry { get; private set; }
        public HPFirmwareWinRegistry WinRegistryWithSerial { get; private set; }
        #region properties

        #region NotifyPropertyChanged
        /// <summary>
        /// Raises a change event through PropEventSrv for the named property. Callers pass the
        /// exact property name as a string, so renaming a property requires renaming its string
        /// too.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            this.PropEventSrv.NotifyPropertyChanged(new PropertyChangedEventArgs(info));
        }
        #endregion NotifyPropertyChanged

        #region CanClose
        /// <summary>
        /// The check methods set this true while they run and set it back to false only when the
        /// check passes. CheckFirmware leaves it true once it finishes.
        /// </summary>
        public bool CanClose
        {
            get
            {
                return this.canClose;
            }
            protected set
            {
                // This setter and the other guarded setters raise a change notification only when
                // the value actually changes.
                if (value != this.canClose)
                {
                    this.canClose = value;
                    this.NotifyPropertyChanged("CanClose");
                }
            }
        }
        #endregion CanClose

        #region CanInstall
        /// <summary>
        /// Computed with no backing field, which is why the setters of Force, CanInstallAll and
        /// AnyOutOfDate also raise "CanInstall". For example, with CanInstallAll true, AnyOutOfDate
        /// false and Force null the result is false, and setting Force to true turns it true.
        /// </summary>
        public bool CanInstall
        {
            get
            {
                bool forceInstall = this.force.HasValue ? this.force.Value : false;
                return this.CanInstallAll && (this.AnyOutOfDate | forceInstall);
            }
        }
        #endregion CanInstall

        #region Force
        /// <summary>
        /// Besides CanInstall, the value is read by CheckPackageFirmware to mark a different
        /// package version as out of date and by DoInstall to install every installable firmware
        /// whatever its version.
        /// </summary>
        public Nullable<bool> Force
        {
            set
            {
                if (value != this.force)
                {
                    this.force = value;
                    this.NotifyPropertyChanged("Force");
                    this.NotifyPropertyChanged("CanInstall");
                }
            }
            get
            {
                return this.force;
            }
        }
        #endregion Force

        #region FactoryModeInstall
        /// <summary>
        /// Raises a notification even when the value is unchanged. While it is true, DoInstall
        /// installs each selected firmware directly and never stages it.
        /// </summary>
        public Boolean FactoryModeInstall
        {
            get
            {
                return this.bfactoryModeInstall;
            }
            set
            {
                this.bfactoryModeInstall = value;
                this.NotifyPropertyChanged("FactoryModeInstall");
            }
        }
        #endregion FactoryModeInstall

        #region CanInstallAll

        public bool CanInstallAll
        {
            get
            {
                return this.canInstallAll;
            }
            protected set
            {
                if (value != this.canInstallAll)
                {
                    this.canInstallAll = value;
                    this.NotifyPropertyChanged("CanInstallAll");
                    this.NotifyPropertyChanged("CanInstall");
                }
            }
        }
        #endregion CanInstallAll

        #region AllSameVersion
        /// <summary>
        /// This setter raises no change notification, unlike the neighbouring properties.
        /// </summary>
        public bool AllSameVersion
        {
            get
            {
                return this.allSameVersion;
            }
            set
            {
                this.allSameVersion = value;
            }
        }
        #endregion AllSameVersion

        #region AnyOutOfDate

        /// <summary>
        /// Set by DetermineInstallState when any display reports OutOfDate. Nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool AnyOutOfDate
        {
            get
            {
                return this.anyOutOfDate;
            }
            protected set
            {
                if (value != this.anyOutOfDate)
                {
                    this.anyOutOfDate = value;
                    this.NotifyPropertyChanged("AnyOutOfDate");
                    this.NotifyPropertyChanged("CanInstall");
                }
            }
        }
        #endregion AnyOutOfDate

        #region CanOffline
        public bool CanOffline
        {
            get
            {
                return this.canOffline;
            }
            set
            {
                if (value != this.canOffline)
                {
                    this.canOffline = value;
                    this.NotifyPropertyChanged("CanOffline");
                }
            }
        }
        #endregion CanOffline

        #region Radio_UpdateNow
        /// <summary>
        /// Setting either radio property sets the other to its negation and notifies both. For
        /// example, setting Radio_UpdateNow to false makes Radio_UpdateOffline true, and setting it
        /// to null clears both.
        /// </summary>
        public Nullable<bool> Radio_UpdateNow
        {
            get
            {
                return this.bUpdateNow;
            }
            set
            {
                if (value != this.bUpdateNow)
                {
                    this.bUpdateNow = value;
                    this.bUpdateOffline = value == null ? (bool?)null : !value;
                    this.NotifyPropertyChanged("Radio_UpdateNow");
                    this.NotifyPropertyChanged("Radio_UpdateOffline");
                }
            }
        }
        #endregion Radio_UpdateNow

        #region Radio_UpdateOffline
        /// <summary>
        /// The mirror of Radio_UpdateNow. DoInstall treats a true value as a request to stage each
        /// selected firmware instead of installing it.
        /// </summary>
        public Nullable<bool> Radio_UpdateOffline
        {
            get
            {
                return this.bUpdateOffline;
            }
            set
            {
                if (value != this.bUpdateOffline)
                {
                    this.bUpdateOffline = value;
                    this.bUpdateNow = value == null ? (bool?)null : !value;
                    this.NotifyPropertyChanged("Radio_UpdateNow");
                    this.NotifyPropertyChanged("Radio_UpdateOffline");
                }
            }
        }
        #endregion Radio_UpdateOffline

        #region PackageVersionOutOfDate

        /// <summary>
        /// Set by CheckPackageFirmware. CheckFirmware uses it as the status of every display whose
        /// installed version cannot be read.
        /// </summary>
        public bool PackageVersionOutOfDate
        {
            get
            {
                return this.packageVersionOutOfDate;
            }
            protected set
            {
                if (value != this.packageVersionOutOfDate)
                {
                    this.packageVersionOutOfDate = value;
                    this.NotifyPropertyChanged("PackageVersionOutOfDate");
                }
            }
        }
        #endregion PackageVersionOutOfDate

        #region Title

        /// <summary>
        /// Holds the package name from the configuration. LoadConfiguration also uses it as the
        /// registry subkey.
        /// </summary>
        public string Title
        {
            get
            {
                return this.title;
            }
            protected set
            {
                if (value != this.title)
                {
                    this.title = value;
                    this.NotifyPropertyChanged("Title");
                }
            }
        }
        #endregion Title

        #region WarningMsg

        /// <summary>
        /// LoadConfiguration fills WarningMsg and WarningMsg2 according to the package type. Types
        /// it does not list leave both unchanged.
        /// </summary>
        public string WarningMsg
        {
            get
            {
                return this.warningMsg;
            }
            protected set
            {
                if (value != this.warningMsg)
                {
                    this.warningMsg = value;
                    this.NotifyPropertyChanged("WarningMsg");
                }
            }
        }
        #endregion WarningMsg
        #region WarningMsg2

        public string WarningMsg2
        {
            get
            {
                return this.warningMsg2;
            }
            protected set
            {
                if (value != this.warningMsg2)
                {
                    this.warningMsg2 = value;
                    this.NotifyPropertyChanged("WarningMsg2");
                }
            }
        }
        #endregion WarningMsg2

        #region Status

        /// <summary>
        /// The user-facing progress text, overwritten at each step of loading, checking and
        /// installing.
        /// </summary>
        public string Status
        {
            get
            {
                return this.status;
            }
            protected set
            {
                if (value != this.status)
                {
                    this.status = value;
                    this.NotifyPropertyChanged("Status");
                }
            }
        }
        #endregion Status

        #region PackageVersion

        /// <summary>
        /// Holds the configured version formatted through a label resource, not the raw version
        /// string.
        /// </summary>
        public string PackageVersion
        {
            get
            {
                return this.packageVersion;
            }
            protected set
            {
                if (value != this.packageVersion)
                {
                    this.packageVersion = value;
                    this.NotifyPropertyChanged("PackageVersion");
                }
            }
        }
        #endregion PackageVersion

        #region InstalledPackageVersion

        /// <summary>
        /// Holds a formatted label: "reading" while the check runs, then the version read from the
        /// device, or "not applicable" when it cannot be read.
        /// </summary>
        public string InstalledPackageVersion
        {
            get
            {
                return this.installedPackageVersion;
            }
            protected set
            {
                if (value != this.installedPackageVersion)
                {
                    this.installedPackageVersion = value;
                    this.NotifyPropertyChanged("InstalledPackageVersion");
                }
            }
        }
        #endregion InstalledPackageVersion

        #region CanUpdateAutoShutDown

        /// <summary>
        /// A plain notifying flag that only outside callers set.
        /// </summary>
        public bool CanUpdateAutoShutDown
        {
            get
            {
                return this.canUpdateAutoShutDown;
            }
            set
            {
                if (value != this.canUpdateAutoShutDown)
                {
                    this.canUpdateAutoShutDown = value;
                    this.NotifyPropertyChanged("CanUpdateAutoShutDown");
                }
            }
        }
        #endregion CanUpdateAutoShutDown

        #region CanUpdateClose

        public bool CanUpdateClose
        {
            get
            {
                return this.canUpdateClose;
            }
            set
            {
                if (value != this.canUpdateClose)
                {
                    this.canUpdateClose = value;
                    this.NotifyPropertyChanged("CanUpdateClose");
                }
            }
        }
        #endregion CanUpdateClose

        #region RemainUserToShutDownUpdate

        /// <summary>
        /// Read-only from outside. DoInstall sets the field when it stages a firmware for a
        /// shutdown update.
        /// </summary>
        public bool RemainUserToShutDownUpdate
        {
            get
            {
                return this.remainUserToShutDownUpdate;
            }
        }
        #endregion RemainUserToShutDownUpdate
        #region DisplayList
        /// <summary>
        /// One FirmwareDisplay per firmware, in the loader's order. Most loops in this class walk
        /// it, and LoadFirmwareDLLs adds to it only while it is empty.
        /// </summary>
        public List<FirmwareDisplay> DisplayList { get; private set; }
        #endregion DisplayList




        #endregion properties

        #endregion propties

        #region operations

        #region LoadConfiguration
        /// <summary>
        /// Loads the configuration and derives Title, the registry subkeys, the version label and
        /// the warning texts from it. It returns false, leaving those untouched, when
        /// ConfigReader.Load fails. configPath must not be null, because its Length is read. An
        /// empty path is replaced by the folder of the running assembly, and if that lookup throws,
        /// the empty path is passed to Load as it is.
        /// </summary>
        public bool LoadConfiguration(string configPath, bool relaunch)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering LoadConfiguration()", 0);

            this.Configuration = new ConfigReader();

            if (configPath.Length == 0)
            {
                try
                {
                    // Going through Uri.LocalPath turns the assembly location into a plain
                    // file-system path before its directory is taken.
                    configPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().Location).LocalPath);
                }
                catch (Exception e)
                {
                    this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("Caught exception getting path of EXE. Will use relative path to executing assembly. : {0}", e.Message), 0);
                }
            }
            if (this.Configuration.Load(configPath, relaunch) == false)
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, "Could not load config file", 0);
                return false;
            }
            // Title has to be set before the two SwitchToSubKey calls, because the subkey name
            // comes from it.
            this.Title = this.Configuration.PackageName;
            this.WinRegistry.SwitchToSubKey(this.Title);
            this.WinRegistryWithSerial.SwitchToSubKey(this.Title);

            // The raw version string goes to the registry, while PackageVersion receives it
            // wrapped in a display label.
            string iversion = this.Configuration.PackageVersion.ToString();

            this.PackageVersion = string.Format(Strings.Label_NewPackageVersion, iversion);
            this.WinRegistryWithSerial.AvailablePackageVersion = iversion;

            // RPOS packages reuse the dock warnings. BATTERY sets only WarningMsg, so WarningMsg2
            // keeps whatever it held before, which is null on the first load.
            if (this.Configuration.PackageType == FW_TYPE.DOCK)
            {
                this.WarningMsg = Strings.Warning_Dock;
                this.WarningMsg2 = Strings.Warning_Dock2;
            }
            else if (this.Configuration.PackageType == FW_TYPE.BATTERY)
            {
                this.WarningMsg = Strings.Warning_Device;
            }
            else if (this.Configuration.PackageType == FW_TYPE.DISPLAY)
            {
                this.WarningMsg = Strings.Warning_Display;
                this.WarningMsg2 = Strings.Warning_Display2;
            }
            else if (this.Configuration.PackageType == FW_TYPE.RPOS)
            {
                this.WarningMsg = Strings.Warning_Dock;
                this.WarningMsg2 = Strings.Warning_Dock2;
            }

            return true;
        }
        #endregion LoadConfiguration

        #region LoadDeviceDLL
        /// <summary>
        /// Loads each device DLL listed in the configuration into DeviceCollection, but only while
        /// the collection is empty, so repeated calls do not add duplicates. DLLs that fail to load
        /// are skipped without a message. It returns true when at least one device is present,
        /// including one loaded by an earlier call. Configuration must already be loaded.
        /// </summary>
        public bool LoadDeviceDLL()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering LoadDeviceDLL()", 0);

            if (this.DeviceCollection.Count == 0)
            {
                // One Loader is reused, and its Device is read right after each successful
                // LoadDevice, before the next DLL replaces it.
                Loader l = new Loader();
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Loading device DLL...", 0);
                foreach (DeviceDll dev in this.Configuration.DeviceDlls)
                {
                    if (l.LoadDevice(dev))
                    {
                        DeviceCollection.Add(l.Device);
                    }
                }

            }

            if (DeviceCollection.Count == 0)
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, "Could not load specified device DLL.", 0);
                return false;
            }
            return true;
        }
        #endregion LoadDeviceDLL

        #region CheckUpdateCapacity

        /// <summary>
        /// Loads the device DLLs, then asks the first device for a version through a ref parameter
        /// and refuses two specific versions. For example, 1.101 shows a BIOS warning and 1.102
        /// shows "not supported", and both return false with CanClose left true. Any other version,
        /// an RPOS package or no loaded device returns true with CanClose false, and Status stays
        /// at "detecting device".
        /// </summary>
        public bool CheckUpdateCapacity()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering CheckUpdateCapacity()", 0);

            this.Status = Strings.Status_DetectingDevice;
            // The return value is ignored; an empty DeviceCollection simply skips the version
            // check below.
            this.LoadDeviceDLL();
            this.CanClose = true;

            if (DeviceCollection.Count != 0 && Configuration.PackageType != FW_TYPE.RPOS)
            {
                Version hobbitBIOSVersion = new Version();
                this.DeviceCollection[0].CheckUpdateCapacity(ref hobbitBIOSVersion);
                if (hobbitBIOSVersion.Major == 1 && hobbitBIOSVersion.Minor == 101)
                {
                    Status = "Warning! The BIOS version in your platform is not up to date. Please update BIOS first.";
                    return false;
                }
                else if (hobbitBIOSVersion.Major == 1 && hobbitBIOSVersion.Minor == 102)
                {
                    Status = Strings.Status_NotSupported;
                    return false;
                }
            }
            this.CanClose = false;
            return true;
        }
        #endregion

        #region CheckForDevice
        /// <summary>
        /// Scans the configured devices and returns true at the first one whose VID and PID are
        /// connected, after moving WinRegistryWithSerial to that device's serial number and storing
        /// the package version and MAC address there. If none is connected, it fails only when the
        /// configuration lists at least one VID; with an empty list it returns true with CanClose
        /// false.
        /// </summary>
        public bool CheckForDevice()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering CheckForDevice()", 0);


            foreach (DeviceDll dev in Configuration.DeviceDlls)
            {
                if (DeviceConnection.IsUSBDeviceConnected(dev.DeviceVID, dev.DevicePID, 30))
                {
                    this.WinRegistryWithSerial.SwitchToSubKey(dev.DeviceSerialNumber);
                    this.WinRegistryWithSerial.AvailablePackageVersion = Configuration.PackageVersion.ToString();
                    this.WinRegistryWithSerial.MACAddress = dev.DeviceMACAddress;
                    return true;
                }
            }


            // The same scan runs again here after Status and CanClose are set. A match on this
            // pass returns true with CanClose still true.
            this.Status = Strings.Status_DetectingDevice;
            this.CanClose = true;
            bool deviceDetected = false;

            foreach (DeviceDll dev in Configuration.DeviceDlls)
            {
                if (DeviceConnection.IsUSBDeviceConnected(dev.DeviceVID, dev.DevicePID, 30))
                {
                    this.WinRegistryWithSerial.SwitchToSubKey(dev.DeviceSerialNumber);
                    this.WinRegistryWithSerial.AvailablePackageVersion = Configuration.PackageVersion.ToString();
                    this.WinRegistryWithSerial.MACAddress = dev.DeviceMACAddress;
                    return true;
                }
            }

            // Reaching this line means no listed device answered either scan.
            if (!deviceDetected && Configuration.DeviceVID.Count > 0)
            {
                this.Status = Strings.Status_DeviceNotDetected;
                return false;
            }

            this.CanClose = false;

            return true;
        }
        #endregion CheckForDevice

        #region LoadFirmwareDLLs
        /// <summary>
        /// Loads the firmware plug-ins once and wraps each one in a FirmwareDisplay. It returns
        /// false when the configuration is missing, when any firmware DLL fails to load or when
        /// none is found; DisplayList stays empty in all of these cases, so a later call tries
        /// again. Once DisplayList is filled, later calls return true at once. CanOffline is set
        /// true before the checks and keeps that value on failure.
        /// </summary>
        public bool LoadFirmwareDLLs()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering LoadFirmwareDLLs()", 0);

            if (DisplayList.Count == 0)
            {
                this.CanOffline = true;
                this.Status = Strings.Status_Loading;
                if (this.Configuration == null)
                {
                    this.LogOut.Error(900000 + RtnCFWFlash.Code, "Configuration not loaded", 0);
                    return false;
                }
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Loading firmwares DLLs...", 0);
                Loader l = new Loader();
                if (l.LoadFirmwareCollection(this.Configuration.FirmwareDlls) == false)
                {
                    this.LogOut.Error(900000 + RtnCFWFlash.Code, "One of the firmware DLLs specified could not be loaded", 0);
                    return false;
                }
                // Offline installation is offered only when the loader reports haveStage.
                this.CanOffline = l.haveStage;
                if (l.FirmwareCollection.Count == 0)
                {
                    this.LogOut.Error(900000 + RtnCFWFlash.Code, "No firmware found", 0);
                    return false;
                }
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Loaded {0} firmwares", l.FirmwareCollection.Count), 0);
                foreach (IFirmware f in l.FirmwareCollection)
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Adding firmware from collection to display list.", 0);
                    this.DisplayList.Add(new FirmwareDisplay(f));
                }

                // Device DLLs are loaded after the firmware, and a failure there does not change
                // the result.
                this.LoadDeviceDLL();
            }

            return true;
        }
        #endregion LoadFirmwareDLLs

        #region GetCurrentFWVersions

        /// <summary>
        /// Reads the installed version of each display from the device and maps display name to
        /// version. Displays whose version is unavailable are left out, and when two displays share
        /// a name the first one wins. With no displays the dictionary is empty.
        /// </summary>
        public IDictionary<string, string> GetCurrentFWVersions()
        {
            IDictionary<string, string> fws = new Dictionary<string, string>();
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                display.ReadInstalledFirmwareInfo();
                if (HPFI_RESULT.VERSION_UNAVAILABLE != display.InstalledFirmwareInfo.Result)
                {
                    if (!fws.ContainsKey(display.Name))
                    {
                        fws.Add(display.Name, display.InstalledVersion);
                    }
                }
            }
            return fws;
        }
        #endregion GetCurrentFWVersions

        #region CheckFirmware
        /// <summary>
        /// Packaged versions are read first. CheckPackageFirmware then runs before the installed
        /// versions are read, because displays whose installed version is unavailable take their
        /// status from PackageVersionOutOfDate. DetermineInstallState then sets the install flags
        /// and status, and the parameter is passed on to it.
        /// </summary>
        public void CheckFirmware(bool IsautoLaunchAfterShutdownUpdate = false)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering CheckFirmware()", 0);

            this.Status = Strings.Status_ReadingPackaged;
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Reading packaged firmwares...", 0);
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                display.ReadPackagedFirmwareInfo();
            }

            this.Status = Strings.Status_ReadingInstalled;
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Reading installed firmwares...", 0);
            this.CheckPackageFirmware();
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                display.ReadInstalledFirmwareInfo();
                if (display.InstalledFirmwareInfo.Result == HPFI_RESULT.VERSION_UNAVAILABLE)
                {
                    // For example, a display that cannot report its version shows "out of date"
                    // when the device's package version is older than the configured one, and "up
                    // to date" otherwise.
                    display.Status = (this.PackageVersionOutOfDate) ? Strings.OutOfDate : Strings.UpToDate;
                }
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("{0}:", display.Name), 0);
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("  New Version: {0}:", display.PackagedVersion), 0);
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("  Current Version: {0}", display.InstalledVersion), 0);
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("  Status: {0}", display.Status), 0);
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("{0}:{1}", display.Name, display.InstalledVersion), 0);

            }

            this.DetermineInstallState(IsautoLaunchAfterShutdownUpdate);
            this.CanClose = true;
        }
        #endregion CheckFirmware

        #region SetPowerSensitivity
        /// <summary>
        /// Parses the text as an integer and writes it to the first device as the major part of a
        /// Version, so "3" becomes 3.0. Non-numeric text throws FormatException and a negative
        /// number throws ArgumentOutOfRangeException. It returns false only when a device is
        /// present and rejects the write; an RPOS package or no device returns true without writing
        /// anything.
        /// </summary>
        public bool SetPowerSensitivity(string powersensitivity)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering SetPowerSensitivity()", 0);

            Version sensitivity = new Version(Convert.ToInt32(powersensitivity), 0);
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Writing power sensitivity...", 0);

            if (Configuration.PackageType != FW_TYPE.RPOS && DeviceCollection.Count != 0 && !DeviceCollection[0].SetPowerSensitivity(sensitivity))
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, "Error writing power sensitivity to device.", 0);
                return false;
            }
            return true;
        }

        #endregion SetPowerSensitivity


        #region SetAndVerifyPackageVersion

        /// <summary>
        /// Runs only when the configuration allows setting the package version and the package is
        /// not RPOS. The configured version is written to the first device only while
        /// AllSameVersion holds. It then reads the version back, using "N/A" when the read fails,
        /// and logs it only when logcheck is true.
        /// </summary>
        public void SetAndVerifyPackageVersion(bool logcheck)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering SetAndVerifyPackageVersion()", 0);
            if (this.Configuration.SetPackageAllowed && Configuration.PackageType != FW_TYPE.RPOS)
            {
                if (this.AllSameVersion)
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Writing package version...", 0);
                    if (DeviceCollection.Count != 0 && !DeviceCollection[0].SetPackageVersion(Configuration.PackageVersion))
                    {
                        this.LogOut.Error(900000 + RtnCFWFlash.Code, "Error writing package version to device.", 0);
                    }
                    else
                    {
                        this.InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, Configuration.PackageVersion.ToString());
                    }
                }
                string versionStr = "N/A";
                Version ver = new Version();
                if (DeviceCollection.Count != 0 && DeviceCollection[0].GetPackageVersion(ref ver))
                {
                    versionStr = ver.ToString();
                }
                if (logcheck)
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Package Version:{0}", versionStr), 0);
                }
            }
        }

        #endregion SetAndVerifyPackageVersion

        #region CheckPackageFirmware
        /// <summary>
        /// Resets PackageVersionOutOfDate and then recomputes it. For non-RPOS packages it compares
        /// the configured package version with the one read from the first device. For RPOS
        /// packages it marks the flag when any installable display is out of date or already shows
        /// the out-of-date status. In every case it stamps LastChecked, and with
        /// displayNotConnected it finally overwrites Status with "not connected".
        /// </summary>
        public void CheckPackageFirmware(bool displayNotConnected = false)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering CheckPackageFirmware()", 0);

            this.PackageVersionOutOfDate = false;
            if (Configuration.PackageType != FW_TYPE.RPOS)
            {
                this.InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, Strings.Status_Reading);

                if (DeviceCollection.Count != 0)
                {
                    Version ver = new Version();
                    if (this.DeviceCollection[0].GetPackageVersion(ref ver))
                    {
                        string versionStr = ver.ToString();
                        this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Installed package version: {0}", versionStr), 0);


                        this.InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, versionStr);
                        this.WinRegistryWithSerial.InstalledPackageVersion = versionStr;
                        // Version comparison: configured 1.2 against installed 1.1 is out of date.
                        // Against installed 1.3 it is not, unless Force is true, in which case any
                        // difference, including this downgrade, counts.
                        if (this.Configuration.PackageVersion > ver || ((this.force.HasValue ? this.force.Value : false) && this.Configuration.PackageVersion != ver))
                        {
                            this.PackageVersionOutOfDate = true;
                        }
                    }
                    else
                    {
                        this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Could not retrieve package version from device. Assuming not connected or invalid device.", 0);
                        // When the device is present but its version cannot be read, the flag
                        // stays false, so nothing is reported out of date on account of the
                        // package.
                        this.InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, Strings.NotApplicable);
                    }
                }
                else
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, "No working device DLL", 0);
                    this.InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, Strings.NotApplicable);
                }
            }
            else
            {
                foreach (FirmwareDisplay display in this.DisplayList)
                {
                    if (display.CanInstall())
                    {
                        if (display.OutOfDate() || display.Status == Strings.OutOfDate)
                        {
                            PackageVersionOutOfDate = true;
                        }
                    }
                }
            }

            WinRegistryWithSerial.LastChecked = DateTime.Now;

            if (displayNotConnected)
            {
                this.Status = Strings.Status_NotConnected;
            }

        }
        #endregion CheckPackageFirmware

        #region Install

        /// <summary>
        /// Runs DoInstall and returns its result unchanged. When fromTrigger is true it also keeps
        /// the flash-attempt counter in WinRegistry and may remove the package's on-demand entry.
        /// On success, removal follows FlashDisableOnSuccess and a counter above zero is reset. On
        /// failure, the counter grows only when FlashDisableOnFail is set, and removal happens once
        /// it reaches the maximum.
        /// </summary>
        public bool Install(bool fromTrigger = false)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering Install()", 0);

            bool success = this.DoInstall();
            if (fromTrigger)   // ya.. i know public api.. but the application sections of the package should be using this
            {
                bool doRemove = false;
                // The counter is read once, after the install has run, and every later decision
                // uses this copy.
                int attemptCounter = this.WinRegistry.FlashAttemptCount;
                if (success)
                {
                    doRemove = this.WinRegistry.FlashDisableOnSuccess;
                    if (attemptCounter > 0)
                    {
                        this.WinRegistry.FlashAttemptCount = 0; // remove it if something partially flashed
                    }
                }
                else
                {   // failed
                    if (this.WinRegistry.FlashDisableOnFail)
                    {
                        int maxAttempts = this.WinRegistry.FlashAttemptMax;
                        // The registry maximum is clamped to the range 0 through 2, and values
                        // outside it fall back to the default of 2. For example, with a maximum
                        // of 2, a counter at 0 becomes 1 after one failure, and after a second
                        // failure it becomes 2 and the entry is removed. A maximum of 0 removes
                        // the entry on the first failure.
                        if (maxAttempts < 0 || maxAttempts > 2)
                        {
                            maxAttempts = FWConstants.FLASH_ATTEMPT_MAX_DEFAULT;
                        }
                        // A negative stored counter is treated as zero, so the first failure
                        // always records 1.
                        if (attemptCounter < 0)
                        {
                            attemptCounter = 0;
                        }
                        this.WinRegistry.FlashAttemptCount = ++attemptCounter;
                        doRemove = attemptCounter >= maxAttempts;
                    }
                }

                if (doRemove)
                {
                    // Removal is keyed by the configured package name, so Configuration must still
                    // be loaded.
                    OnDemand.Remove(this.Configuration.PackageName);
                }
            }

            return success;
        }
        #endregion Install

        #region DoInstall

        /// <summary>
        /// Installs or stages each selected firmware, records the outcome and sets the final
        /// status. The postpone counter is cleared first, even when nothing ends up being
        /// installed. It returns false when CanInstallAll is false or when any selected firmware
        /// fails. A successful run may write the package version to the device and reset it.
        /// </summary>
        private bool DoInstall()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering DoInstall()", 0);

            this.WinRegistry.PostponeCount = 0;
            if (!this.CanInstallAll)
            {
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Nothing to install.", 0);
                return false;
            }

            bool forceInstall = this.force.HasValue ? this.force.Value : false;
            bool bUpdateOffline = this.bUpdateOffline.HasValue ? this.bUpdateOffline.Value : false;
            if (forceInstall)
            {
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Force set, will install all that can be installed, regardless of version.", 0);
            }

            // The counting pass uses the same selection as the install pass below, so the "i of
            // instCount" status matches. Because | binds tighter than ||, the test reads
            // (OutOfDate or force) or status is out of date. For example, with Force false, a
            // display that is not out of date but whose status says so is still selected.
            int instCount = 0;
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                if (display.CanInstall())
                {
                    if (display.OutOfDate() | forceInstall || display.Status == Strings.OutOfDate)
                    {
                        instCount++;
                    }
                }
            }
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Total number of firmware to install: {0}", instCount), 0);
            int i = 1;
            bool failure = false;
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                if (display.CanInstall())
                {
                    if (display.OutOfDate() | forceInstall || display.Status == Strings.OutOfDate)
                    {
                        this.Status = string.Format(Strings.Status_InstallingCount, i, instCount);
                        this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Installing {0}...", display.Name), 0);

                        // The first matching branch decides how a firmware is applied: factory
                        // mode and platform detection install directly, the allowed-update mode
                        // stages shutdown-update firmware and installs the rest, and otherwise the
                        // offline radio chooses between staging and installing.
                        if (this.bfactoryModeInstall)
                        {
                            display.Install(forceInstall);
                        }
                        else if (this.Configuration.DetectPlatformForUpdateMode)
                        {
                            display.Install(forceInstall);
                        }
                        else if (this.Configuration.AllowedFirmwareUpdateMode)
                        {
                            bool isShutdownUpdate = display.ShutdownUpdate;
                            // Once any firmware is staged for a shutdown update, the local offline
                            // flag stays true, which later stops the package version from being
                            // written while that firmware is still pending.
                            bUpdateOffline = bUpdateOffline || isShutdownUpdate;
                            if (isShutdownUpdate)
                            {
                                display.Stage(forceInstall);
                                this.remainUserToShutDownUpdate = true;
                            }
                            else
                            {
                                display.Install(forceInstall);
                            }
                        }
                        else if (bUpdateOffline)
                        {
                            display.Stage(forceInstall);
                        }
                        else
                        {
                            display.Install(forceInstall);
                        }
                        i++;

                        // Any result other than the two success codes marks the run as failed, but
                        // the loop still carries on with the remaining firmware.
                        if (display.InstallResultFirmwareInfo.Result != HPFI_RESULT.SUCCESS &&
                            display.InstallResultFirmwareInfo.Result != HPFI_RESULT.SUCCESS_REBOOT)
                        {
                            failure = true;
                        }
                        this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("  Status: {0}:", display.Status), 0);
                        this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("  Installed Version: {0}:", display.InstalledFirmwareInfo.Version), 0);

                    }
                }
            }

            // With a device loaded and no failure so far, every display that still cannot be
            // installed blocks the package version write. The exception is an optional display
            // that reports device not connected.
            bool partialInstall = false;
            if (DeviceCollection.Count != 0 && !failure)
            {
                foreach (FirmwareDisplay chk in this.DisplayList)
                {
                    if (!chk.CanInstall())
                    {
                        if (chk.Optional && chk.InstalledFirmwareInfo.Result == HPFI_RESULT.DEVICE_NOT_CONNECTED)
                        {
                            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Not considering {0} a failure because it is optional and showed device not connected.", chk.Name), 0);
                        }
                        else
                        {
                            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Failed to install {0}. Will not write package version", chk.Name), 0);
                            partialInstall = true;
                        }
                    }
                }

                if (!partialInstall)
                {
                    // The package version is written only when the configuration allows it,
                    // nothing was staged for offline or shutdown update, and the package is not
                    // RPOS.
                    if (Configuration.SetPackageAllowed && !bUpdateOffline && Configuration.PackageType != FW_TYPE.RPOS)
                    {
                        this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Writing package version...", 0);
                        if (DeviceCollection.Count != 0 && !DeviceCollection[0].SetPackageVersion(Configuration.PackageVersion))
                        {
                            this.LogOut.Error(900000 + RtnCFWFlash.Code, "Error writing package version to device.", 0);
                        }
                        else
                        {
                            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Installed package version: {0}", Configuration.PackageVersion), 0);


                        }
                    }
                    // The version is read back from the device so that the InstalledPackageVersion
                    // label shows what the device actually holds.
                    if (DeviceCollection.Count != 0 && Configuration.PackageType != FW_TYPE.RPOS)
                    {
                        Version ver = new Version();
                        if (this.DeviceCollection[0].GetPackageVersion(ref ver))
                        {
                            string versionStr = ver.ToString();
                            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Installed package version: {0}", versionStr), 0);

                            this.InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, versionStr);
                        }
                    }
                }
                else
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Some firmware could not be installed, will not write new package version", 0);
                }
            }
            else
            {
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Some firmware could not be installed, will not write new package version", 0);
            }

            // LastInstalled is stamped whatever the outcome. The two event-log methods compare
            // event times against this value.
            WinRegistryWithSerial.LastInstalled = DateTime.Now;

            if (failure == true)
            {
                this.Status = Strings.Status_InstallFailed;
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Install Failed. One or more firmware packages failed to install.", 0);
                return false;
            }
            else
            {
                if (DeviceCollection.Count != 0 && Configuration.PackageType != FW_TYPE.RPOS)
                {
                    // A reset is requested only when at least one firmware was installed and the
                    // configuration allows it. If the reset fails, the method returns true with a
                    // "reconnect" status and skips the success log below.
                    if (instCount != 0)
                    {
                        if (this.Configuration.ResetAllowed)
                        {
                            this.Status = Strings.Status_Restarting;
                            if (!DeviceCollection[0].Reset())
                            {
                                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Unable to reset device. Power cycle may be needed for firmware changes to go into effect.", 0);
                                this.Status = Strings.Status_InstallCompleteReconnect;
                                return true;
                            }
                            else
                            {
                                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Device signaled to power cycle.", 0);

                            }
                        }
                    }
                }
            }
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Install SUCCESS", 0);
            // The final status depends on whether any firmware is still waiting for a shutdown
            // update.
            if (!this.remainUserToShutDownUpdate)
            {
                this.Status = Strings.Status_InstallComplete;
            }
            else
            {
                this.Status = Strings.Status_Install_Shutdown_Update;
            }
            return true;
        }
        #endregion DoInstall

        #region DetermineInstallState

        /// <summary>
        /// Walks DisplayList to set AllSameVersion, CanInstallAll and AnyOutOfDate, then picks a
        /// status. CanInstallAll becomes true at any installable display, while the first required
        /// display that cannot be installed sets it false and stops the loop, so later displays are
        /// not checked. For example, with [A installable, B optional and not installable, C
        /// required and not installable], the flag is true after A, unchanged by B, and false at C.
        /// An optional display that cannot be installed is still checked for being out of date.
        /// </summary>
        public void DetermineInstallState(bool IsautoLaunchAfterShutdownUpdate = false)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering DetermineInstallState()", 0);

            foreach (FirmwareDisplay display in this.DisplayList)
            {
                if (!display.InstalledVersion.Equals(display.PackagedVersion))
                { AllSameVersion = false; }

                if (display.CanInstall())
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("{0} can be installed, force install possible", display.InstalledFirmwareInfo.Name), 0);
                    this.CanInstallAll = true;
                }
                else if (!display.Optional)
                {
                    this.CanInstallAll = false;
                    break;
                }

                if (display.OutOfDate())
                {
                    this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("{0} is out of date, install possible", display.InstalledFirmwareInfo.Name), 0);
                    this.AnyOutOfDate = true;
                }
            }
            // A false CanInstallAll ends here with "no firmware", before any time estimate or
            // package version write.
            if (this.CanInstallAll == false)
            {
                this.Status = Strings.Status_NoFirmware;
                return;
            }
            if (this.AnyOutOfDate)
            {
                // When the tool was auto-launched after a shutdown update and the registry bit is
                // set, firmware that is still out of date shows the install-failed status instead
                // of a time estimate.
                if (IsautoLaunchAfterShutdownUpdate && (WinRegistry.UpdateFirmwareAutoShutdown & FWConstants.SHUTDOWN_UPDATE_BIT) == FWConstants.SHUTDOWN_UPDATE_BIT)
                {
                    this.Status = Strings.Status_InstallFailed;
                    return;
                }
                this.ShowApproximateTime();
                return;
            }
            else
            {
                // With nothing out of date, the same auto-launch condition reports the install as
                // complete; otherwise the status shows that nothing is out of date.
                if (IsautoLaunchAfterShutdownUpdate && (WinRegistry.UpdateFirmwareAutoShutdown & FWConstants.SHUTDOWN_UPDATE_BIT) == FWConstants.SHUTDOWN_UPDATE_BIT)
                {
                    this.Status = Strings.Status_InstallComplete;
                }
                else
                {
                    this.Status = Strings.Status_NoOutOfDate;
                }
                // When everything is current, the package version is written through
                // SetAndVerifyPackageVersion with read-back logging turned off.
                this.SetAndVerifyPackageVersion(false);

            }
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Nothing is out of date.", 0);

        }
        #endregion DetermineInstallState

        #region ShowApproximateTime
        /// <summary>
        /// InstallTimeMinutes is compared as a string. Exactly "1" selects the singular format, and
        /// any other value, such as "5", selects the plural one with that value filled in.
        /// </summary>
        public void ShowApproximateTime()
        {
            this.Status = String.Format(Configuration.InstallTimeMinutes == "1" ? Strings.Status_ApproxTimeOne : Strings.Status_ApproxTime, Configuration.InstallTimeMinutes);
        }
        #endregion ShowApproximateTime

        #region GetCurrentChassisType
        /// <summary>
        /// Queries the WMI Win32_SystemEnclosure class and returns the first chassis type between 1
        /// and 24, inclusive, from any enclosure, cast to ChassisTypes. Values outside that range
        /// are skipped, and it returns Unknown when none qualifies.
        /// </summary>
        public ChassisTypes GetCurrentChassisType()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering GetCurrentChassisType()", 0);

            foreach (ManagementObject queryObj in new ManagementClass("Win32_SystemEnclosure").GetInstances())
            {
                // WMI returns the property as a UInt16 array, and each element widens to int in
                // this loop.
                foreach (int chassisType in (UInt16[])queryObj["ChassisTypes"])
                {
                    if (chassisType > 0 && chassisType < 25)
                    {
                        return (ChassisTypes)chassisType;
                    }
                }
            }



            return ChassisTypes.Unknown;
        }
        #endregion

        #region UpdateShutdown

        /// <summary>
        /// Starts the Windows shutdown command with force, power-off and zero delay, waits for it
        /// and logs its exit code. The using declaration disposes the process object when the
        /// method returns.
        /// </summary>
        public void UpdateShutdown()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering UpdateShutdown()", 0);

            using Process p = Process.Start("shutdown", "-f -s -t 0");
            p.WaitForExit();
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("shutdown Exit Code:{0}", p.ExitCode), 0);
        }
        public void DoForceShutdown()
        {
            // Powers the machine off and forces hung applications to close.
            DoShutdown(DLLImports.EWX_SHUTDOWN | DLLImports.EWX_FORCE | DLLImports.EWX_POWEROFF);
        }

        /*
        EWX_FORCE	0x00000004	Forces processes to terminate when they do not respond to the WM_QUERYENDSESSION or WM_ENDSESSION message while trying to close running applications
        EWX_POWEROFF	0x00000008	Shuts down the system and turns off the power. The system must support the power-off feature.
        EWX_REBOOT	0x00000002	Shuts down the system and then restarts the system.
        EWX_RESTARTAPPS	0x00000040	Restarts all applications. This flag is ignored if the EWX_FORCE flag is set
        EWX_SHUTDOWN	0x00000001	Shuts down the system to a point at which it is safe to turn off the power. All file buffers have been flushed to disk, and all running processes have stopped.
        EWX_HYBRID_SHUTDOWN	0x00400000	Shuts down the computer to prepare for hibernation. For more information see Remarks.
        */

        public void DoShutdown(int flg)
        {
            // Enables the shutdown privilege on this process's token and then calls ExitWindowsEx
            // with the given flags. Each privilege step only logs its failure and the next step
            // runs anyway.
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering DoShutdown()", 0);

            bool retVal;
            //https://docs.microsoft.com/en-us/windows/win32/secauthz/enabling-and-disabling-privileges-in-c--
            TokPriv1Luid tp;
            IntPtr hproc = DLLImports.GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            retVal = DLLImports.OpenProcessToken(hproc, DLLImports.TOKEN_ADJUST_PRIVILEGES | DLLImports.TOKEN_QUERY, ref htok);
            // Failure of each token call is detected through the last Win32 error code, and the
            // call's returned flag is logged alongside it.
            if (Marshal.GetLastWin32Error() != 0)
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("OpenProcessToken fail GetLastWin32Error:{0}", Marshal.GetLastWin32Error()), 0);
                this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("OpenProcessToken fail :{0}", retVal), 0);
            }
            // The structure carries one privilege, marked enabled. Its Luid is filled in by
            // LookupPrivilegeValue below.
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = DLLImports.SE_PRIVILEGE_ENABLED;


            retVal = DLLImports.LookupPrivilegeValue(null, DLLImports.SE_SHUTDOWN_NAME, ref tp.Luid);
            if (Marshal.GetLastWin32Error() != 0)
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("LookupPrivilegeValue fail GetLastWin32Error:{0}", Marshal.GetLastWin32Error()), 0);
                this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("LookupPrivilegeValue fail :{0}", retVal), 0);
            }
            // Passing false for DisableAllPrivileges enables only the listed privilege, and the
            // zero length and null pointers ask for no previous state.
            retVal = DLLImports.AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            if (Marshal.GetLastWin32Error() != 0)
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("AdjustTokenPrivileges fail GetLastWin32Error :{0}", Marshal.GetLastWin32Error()), 0);
                this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("AdjustTokenPrivileges fail :{0}", retVal), 0);
            }
            // At most five attempts are made, with a 1000 ms pause after each failed one. For
            // example, two failures followed by a success take about two seconds, and five
            // failures end the method without throwing.
            for (int i = 5; i > 0; i--)
            {
                if (DLLImports.ExitWindowsEx(flg, DLLImports.SHTDN_REASON_FLAG_PLANNED))
                {
                    break;
                }
                else
                {
                    if (Marshal.GetLastWin32Error() != 0)
                    {
                        this.LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("ExitWindowsEx fail GetLastWin32Error :{0}", Marshal.GetLastWin32Error()), 0);
                    }
                    LogOut.Error(900000 + RtnCFWFlash.Code, string.Format("ExitWindowsEx fail return code :{0}", retVal), 0);
                }
                Thread.Sleep(1000);
            }
        }
        #endregion UpdateShutdown

        #region set openDevice's chassistype
        /// <summary>
        /// Writes the chassis type to the device, reads it back and logs both values. It returns
        /// false only when the write or the read call fails, and a read-back that differs from the
        /// requested value is only logged. With a null device both calls are skipped, getValue
        /// stays at -1, and the method returns true.
        /// </summary>
        public bool SetChassisType(IDevice device, int chassisType)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering SetChassisType()", 0);

            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Writing Chassis Type (HID: 0x09) value:{0}...", chassisType), 0);
            if ((device != null) && !device.SetChassisType(chassisType))
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, "Error writing Chassis Type to device.", 0);
                return false;
            }
            int getValue = -1;
            if ((device != null) && !device.GetChassisType(ref getValue))
            {
                this.LogOut.Error(900000 + RtnCFWFlash.Code, "Error writing Chassis Type to device.", 0);
                return false;
            }
            this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Get chassis Type from device value:{0}", getValue), 0);

            if (getValue != chassisType)
            {
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, "Set Chassis type fail...", 0);
            }

            return true;
        }
        #endregion


        #region SetUpdateShutDown


        /// <summary>
        /// Prepares a shutdown update: it sets the shutdown and silent bits in the registry,
        /// records the displays' PNP device IDs, registers the package's scheduler task, and, when
        /// Enable is true, forces the machine to power off. It always returns true.
        /// </summary>
        public bool SetUpdateShutDown(bool Enable)
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering SetUpdateShutDown()", 0);

            // DetermineInstallState reads the shutdown update bit of this value to tell that it was
            // auto-launched after a shutdown update.
            this.WinRegistry.UpdateFirmwareAutoShutdown = FWConstants.SHUTDOWN_UPDATE_BIT | FWConstants.SILENT_UPDATE_BIT;
            // Every ID is followed by a semicolon, so two displays give "A;B;", and an empty
            // DisplayList stores an empty string.
            string pnpIDStr = "";
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                pnpIDStr = pnpIDStr + display.PNPDeviceID + ";";
            }
            WinRegistry.InstalledDock = pnpIDStr;
            // The task is registered under the configured package name, so Configuration must
            // already be loaded.
            OnDemand.SetupSchedulerTask(this.Configuration.PackageName, true, true);

            if (Enable)
            {
                DoForceShutdown();
            }

            return true;
        }

        #endregion SetUpdateShutDown


        #region ReadEventsLogInfo

        /// <summary>
        /// Takes the newest entry of the System log from the Power-Troubleshooter source with
        /// instance id 1. It returns true only when that entry was generated at or after
        /// LastInstalled and its eleventh replacement string is "5" or "6". Having no such entry
        /// makes First throw, and that exception, like a short replacement-string array, is caught
        /// and logged, so the method returns false.
        /// </summary>
        public bool ReadPowerTroubleshooterEventLog()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering ReadPowerTroubleshooterEventLog()", 0);

            bool shouldInstall = false;
            using EventLog PowerEventLog = new EventLog("System");

            try
            {
                var events = (from EventLogEntry entry in PowerEventLog.Entries
                              where entry.Source == "Microsoft-Windows-Power-Troubleshooter" && entry.InstanceId == 1
                              orderby entry.TimeWritten descending
                              select entry).First();


                System.DateTime lastchktime = this.WinRegistryWithSerial.LastInstalled;

                // DateTime.Compare returns 0 or more when the event time equals or follows the
                // last install time, so an event at the very same instant still counts.
                if (DateTime.Compare(events.TimeGenerated, lastchktime) >= 0)
                {
                    if (events.ReplacementStrings[10] == "5" || events.ReplacementStrings[10] == "6")
                    {
                        shouldInstall = true;
                    }
                }
                // The decision is logged with the label "WakeFromHibernate" together with both
                // times and the string that was tested.
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Last Install time :{0}, EventLog Gernerated time :{1}, ReplacementStrings:{2} , WakeFromHibernate:{3}", lastchktime, events.TimeGenerated, events.ReplacementStrings[10], shouldInstall), 0);
            }
            catch (Exception e)
            {
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Can not find Microsoft-Windows-Power-Troubleshooter event log , exception{0}", e), 0);
            }


            return shouldInstall;
        }

        /// <summary>
        /// Works like ReadPowerTroubleshooterEventLog, but uses the newest Kernel-Power entry with
        /// instance id 109 and tests its first replacement string against "4" and "6". Any
        /// exception is caught and logged, and the method then returns false.
        /// </summary>
        public bool ReadKernelPowerEventLog()
        {
            this.LogOut.Dbg3(800000 + RtnCFWFlash.Code, "Entering ReadKernelPowerEventLog()", 0);

            bool shouldInstall = false;
            using EventLog PowerEventLog = new EventLog("System");

            try
            {
                var events = (from EventLogEntry entry in PowerEventLog.Entries
                              where entry.Source == "Microsoft-Windows-Kernel-Power" && entry.InstanceId == 109
                              orderby entry.TimeWritten descending
                              select entry).First();

                System.DateTime lastchktime = this.WinRegistryWithSerial.LastInstalled;

                if (DateTime.Compare(events.TimeGenerated, lastchktime) >= 0)
                {
                    if (events.ReplacementStrings[0] == "4" || events.ReplacementStrings[0] == "6")
                    {
                        shouldInstall = true;
                    }
                }
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Last Install time :{0}, EventLog Generated time :{1}, ReplacementStrings:{2} , WakeFromShutdown:{3}", lastchktime, events.TimeGenerated, events.ReplacementStrings[0], shouldInstall), 0);
            }
            catch (Exception e)
            {
                this.LogOut.Normal(500000 + RtnCFWFlash.Code, string.Format("Cannot find Microsoft-Windows-Kernel-Power event log , exception{0}", e), 0);
            }


            return shouldInstall;
        }
        #endregion ReadEventsLogInfo

        #endregion operations
    }
}
