/*
 * Drives FirmwareAPI through its public members, each test inside a StandIn that is disposed at
 * the end of the test. The StandIn supplies the folder passed to LoadConfiguration, device state
 * read and changed through State and SetState, and the log text as s.Log, and its constructor
 * takes an action that edits the package XML. Most tests take their API from s.Checked(). The
 * others call LoadConfiguration, then LoadDeviceDLL or CheckUpdateCapacity, then LoadFirmwareDLLs,
 * in that order, before checking or installing. Expected texts go through Text with a resource
 * key, and registry results are read back through HPFirmwareWinRegistry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IXVEVO.Vision.Utils.Logging;
using Microsoft.Win32;
using Xunit;
using static IXVEVO.Vision.Utils.FWFlash.Tests.StandIn;

namespace IXVEVO.Vision.Utils.FWFlash.Tests
{
    /// <summary>
    /// What the library does through FirmwareAPI, on the stand-in device, modules, Windows API
    /// and WMI.
    /// </summary>
    public class FirmwareAPITests
    {
        /// <summary>
        /// Builds a package edit that replaces the text of one child element; for example,
        /// Set("Type", "BATTERY") makes the Type element read BATTERY before the API loads the
        /// package.
        /// </summary>
        private static Action<XElement> Set(string element, string value) => package => package.Element(element).Value = value;

        /// <summary>
        /// Positions the registry store on a sub key. Tests pass s.Name to read what was recorded
        /// per package and s.Serial to read what was recorded per device.
        /// </summary>
        private static HPFirmwareWinRegistry Registry(string subKey)
        {
            HPFirmwareWinRegistry registry = new HPFirmwareWinRegistry();
            registry.SwitchToSubKey(subKey);
            return registry;
        }

        #region configuration
        [Fact]
        public void LoadConfiguration_ReadsTitleVersionAndWarnings()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                Assert.True(api.LoadConfiguration(s.Folder, false));
                Assert.Equal(s.Name, api.Title);
                Assert.Equal(string.Format(Text("Label_NewPackageVersion"), "1.2.0.0"), api.PackageVersion);
                Assert.Equal(Text("Warning_Dock"), api.WarningMsg);
                Assert.Equal(Text("Warning_Dock2"), api.WarningMsg2);
                // Loading the configuration also records the available package version under the
                // sub key named after the package.
                Assert.Equal("1.2.0.0", Registry(s.Name).AvailablePackageVersion);

                // A path LoadConfiguration cannot load from gives false rather than an exception.
                Assert.False(new FirmwareAPI().LoadConfiguration(Path.Combine(s.Folder, "eventlog"), false));
            }
        }

        /// <summary>
        /// Each row gives the package Type, the expected WarningMsg key and the expected
        /// WarningMsg2 key. A null second key, as for BATTERY, means WarningMsg2 must stay null.
        /// </summary>
        [Theory]
        [InlineData("BATTERY", "Warning_Device", null)]
        [InlineData("DISPLAY", "Warning_Display", "Warning_Display2")]
        [InlineData("RPOS", "Warning_Dock", "Warning_Dock2")]
        public void LoadConfiguration_WarnsByPackageType(string type, string warning, string warning2)
        {
            using (StandIn s = new StandIn(Set("Type", type)))
            {
                FirmwareAPI api = new FirmwareAPI();
                Assert.True(api.LoadConfiguration(s.Folder, false));
                Assert.Equal(Text(warning), api.WarningMsg);
                Assert.Equal(warning2 == null ? null : Text(warning2), api.WarningMsg2);
            }
        }
        #endregion

        #region device library and update capacity
        [Theory]
        [InlineData("0.0.0.0", true, null)]
        [InlineData("1.101.0.0", false, "Warning! The BIOS version in your platform is not up to date. Please update BIOS first.")]
        [InlineData("1.102.0.0", false, "Status_NotSupported")]
        public void CheckUpdateCapacity_AnswersByBiosVersion(string capacity, bool capable, string status)
        {
            using (StandIn s = new StandIn())
            {
                s.SetState("capacity", capacity);
                FirmwareAPI api = new FirmwareAPI();
                api.LoadConfiguration(s.Folder, false);
                // CheckUpdateCapacity is asked only after LoadConfiguration and LoadDeviceDLL,
                // which is the order these calls keep throughout the file.
                Assert.True(api.LoadDeviceDLL());
                Assert.Equal(capable, api.CheckUpdateCapacity());
                Assert.Equal(!capable, api.CanClose);
                // When Text has no entry for its argument and gives null, ?? falls back to the
                // argument itself, which lets the second row expect its literal sentence.
                Assert.Equal(status == null ? Text("Status_DetectingDevice") : Text(status) ?? status, api.Status);
            }
        }
        #endregion

        #region device detection
        [Fact]
        public void CheckForDevice_RecordsSerialVersionAndMac()
        {
            using (StandIn s = new StandIn())
            {
                // Even with check: false, the device's available package version and its MAC
                // address, in colon-separated form, end up under its serial sub key.
                s.Checked(check: false);
                Assert.Equal("1.2.0.0", Registry(s.Serial).AvailablePackageVersion);
                Assert.Equal("00:12:34:56:78:9A", Registry(s.Serial).MACAddress);
            }
        }

        [Fact]
        public void DeviceConnection_FindsOnlyListedDevices()
        {
            using (new StandIn())
            {
                // Only the vendor and product pair ABCD and 1234 is found. An ID containing a
                // quote gives false instead of an exception.
                Assert.True(DeviceConnection.IsUSBDeviceConnected("ABCD", "1234"));
                Assert.False(DeviceConnection.IsUSBDeviceConnected("ABCD", "9999"));
                Assert.False(DeviceConnection.IsUSBDeviceConnected("AB'D", "1234"));
                // GetUSBDevices(true) lists the same device, identified by the VID and PID pair
                // inside its PnpDeviceID.
                Assert.Contains(DeviceConnection.GetUSBDevices(true), d => d.PnpDeviceID.Contains("VID_ABCD&PID_1234"));
            }
        }
        #endregion

        #region firmware modules
        [Fact]
        public void LoadFirmwareDLLs_LoadsNativeAndManagedModules()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = s.Checked(check: false);
                // Dock Controller sits at index 0 and Dock Hub at index 1;
                // Install_WithOptionsStagesWhenAsked uses index 1 as the module that keeps the
                // managed.* state keys.
                Assert.Equal(new[] { "Dock Controller", "Dock Hub" }, api.DisplayList.Select(d => d.Name));
                // CanOffline is true with these two modules; the next test shows that adding one
                // first-contract module, which has no Stage, turns it false.
                Assert.True(api.CanOffline);
            }
        }

        [Fact]
        public void LoadFirmwareDLLs_FirstContractModuleCannotStage()
        {
            // The added optional Firmware element points both paths at this test assembly, names
            // the class IFirmwareInstall and gives version 3.0, so the module loaded is
            // FirstContractFirmware.
            using (StandIn s = new StandIn(package => package.Element("Firmwares").Add(new XElement("Firmware",
                new XElement("DisplayName", "First contract"), new XElement("Path86", typeof(FirstContractFirmware).Assembly.Location),
                new XElement("Path64", typeof(FirstContractFirmware).Assembly.Location), new XElement("Optional", "true"),
                new XElement("Class", "IFirmwareInstall"), new XElement("Version", "3.0")))))
            {
                FirmwareAPI api = s.Checked();
                Assert.Equal(3, api.DisplayList.Count);
                Assert.False(api.CanOffline);
                Assert.Equal("3.0.0.0", api.DisplayList[2].InstalledVersion);
            }
        }

        [Fact]
        public void LoadFirmwareDLLs_FailsOnAModuleThatCannotLoad()
        {
            // Only Path64 of the last Firmware element is changed, to a file that does not exist.
            using (StandIn s = new StandIn(package => package.Element("Firmwares").Elements().Last().Element("Path64").Value = "missing.dll"))
            {
                FirmwareAPI api = new FirmwareAPI();
                api.LoadConfiguration(s.Folder, false);
                Assert.False(api.LoadFirmwareDLLs());
                // One module that fails to load leaves DisplayList empty, not partly filled with
                // the modules that did load.
                Assert.Empty(api.DisplayList);
            }
        }
        #endregion

        #region check
        [Fact]
        public void CheckFirmware_ReportsOutOfDateFirmware()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = s.Checked();
                Assert.All(api.DisplayList, d => Assert.Equal(Text("OutOfDate"), d.Status));
                Assert.True(api.AnyOutOfDate);
                Assert.True(api.CanInstall);
                Assert.True(api.PackageVersionOutOfDate);
                // The status is the Status_ApproxTime text with 3 put in its placeholder.
                Assert.Equal(string.Format(Text("Status_ApproxTime"), "3"), api.Status);
                Assert.Equal(string.Format(Text("Label_ExistingPackageVersion"), "1.0.0.0"), api.InstalledPackageVersion);
                Assert.Equal("1.0.0.0", Registry(s.Serial).InstalledPackageVersion);
                // GetCurrentFWVersions maps each display name to the version its module reports as
                // installed.
                Assert.Equal(new Dictionary<string, string> { { "Dock Controller", "1.0.0.0" }, { "Dock Hub", "2.0.0.0" } }, api.GetCurrentFWVersions());
            }
        }

        [Fact]
        public void UpToDateFirmware_IsReinstalledOnlyWhenForced()
        {
            using (StandIn s = new StandIn())
            {
                // Setting both modules and the device package version to their packaged values
                // leaves nothing out of date, so CanInstall is false.
                s.SetState("firmware.installed", "1.2.0.0");
                s.SetState("managed.installed", "2.1.0.0");
                s.SetState("package_version", "1.2.0.0");
                FirmwareAPI api = s.Checked();
                Assert.All(api.DisplayList, d => Assert.Equal(Text("UpToDate"), d.Status));
                Assert.False(api.CanInstall);
                Assert.Equal(Text("Status_NoOutOfDate"), api.Status);

                // Setting Force alone turns CanInstall true, and Install then reinstalls every
                // module and marks each one Installed.
                api.Force = true;
                Assert.True(api.CanInstall);
                Assert.True(api.Install());
                Assert.All(api.DisplayList, d => Assert.Equal(Text("Installed"), d.Status));
            }
        }

        [Fact]
        public void CheckFirmware_UnreadableVersionFollowsThePackageVersion()
        {
            using (StandIn s = new StandIn())
            {
                s.SetState("firmware.installed", "");
                s.SetState("managed.installed", "2.1.0.0");
                FirmwareAPI api = s.Checked();
                Assert.Equal(Text("VersionUnavailable"), api.DisplayList[0].InstalledVersion);
                Assert.Equal(Text("OutOfDate"), api.DisplayList[0].Status);
                Assert.DoesNotContain("Dock Controller", api.GetCurrentFWVersions().Keys);
            }
        }
        #endregion

        #region install
        [Fact]
        public void Install_InstallsOutOfDateFirmwareAndWritesThePackageVersion()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = s.Checked();
                // After a full install both modules read their packaged versions, and the device's
                // package version becomes 1.2.0.0.
                Assert.True(api.Install());
                Assert.All(api.DisplayList, d => Assert.Equal(Text("Installed"), d.Status));
                Assert.Equal(new[] { "1.2.0.0", "2.1.0.0" }, api.DisplayList.Select(d => d.InstalledVersion));
                Assert.Equal("1.2.0.0", s.State("firmware.installed"));
                Assert.Equal("2.1.0.0", s.State("managed.installed"));
                Assert.Equal("1.2.0.0", s.State("package_version"));
                Assert.Equal(string.Format(Text("Label_ExistingPackageVersion"), "1.2.0.0"), api.InstalledPackageVersion);
                Assert.Equal(Text("Status_InstallComplete"), api.Status);
                // LastInstalled must fall within the minute before the assertion runs.
                Assert.InRange(Registry(s.Serial).LastInstalled, DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
        }

        [Theory]
        [InlineData(false, "1.0.0.0")]
        [InlineData(true, "1.2.0.0")]
        public void Install_OfflineStagesUntilTheDeviceResets(bool resetAllowed, string installed)
        {
            using (StandIn s = new StandIn(Set("ResetAllowed", resetAllowed ? "true" : "false")))
            {
                FirmwareAPI api = s.Checked();
                api.Radio_UpdateOffline = true;
                Assert.True(api.Install());
                Assert.Equal(resetAllowed ? "" : "1.2.0.0", s.State("firmware.staged"));
                Assert.Equal(installed, s.State("firmware.installed"));
                Assert.Equal(installed == "1.0.0.0" ? "2.0.0.0" : "2.1.0.0", s.State("managed.installed"));
                Assert.Equal("1.0.0.0", s.State("package_version"));
                Assert.Equal("1.0.0.0", api.DisplayList[0].InstalledVersion);
                Assert.Equal(Text("Status_InstallComplete"), api.Status);
            }
        }

        [Theory]
        [InlineData(false, "", "Status_Install_Shutdown_Update")]
        [InlineData(true, "1.2.0.0", "Status_InstallComplete")]
        public void Install_ShutdownUpdateModeStagesUnlessFactoryMode(bool factoryMode, string installed, string status)
        {
            using (StandIn s = new StandIn(package => { Set("AllowedFirmwareUpdateMode", "true")(package); Set("ResetAllowed", "false")(package); }))
            {
                FirmwareAPI api = s.Checked();
                api.FactoryModeInstall = factoryMode;
                Assert.True(api.Install());
                Assert.Equal(factoryMode ? "" : "1.2.0.0", s.State("firmware.staged"));
                // An empty expected value in the data row stands for the unchanged 1.0.0.0.
                Assert.Equal(installed == "" ? "1.0.0.0" : installed, s.State("firmware.installed"));
                Assert.Equal("2.1.0.0", s.State("managed.installed"));
                Assert.Equal(!factoryMode, api.RemainUserToShutDownUpdate);
                Assert.Equal(Text(status), api.Status);
            }
        }

        [Fact]
        public void Install_WithOptionsStagesWhenAsked()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareDisplay managed = s.Checked().DisplayList[1];
                managed.Install(new FirmwareOption { stage = true });
                Assert.Equal("2.1.0.0", s.State("managed.staged"));
                Assert.Equal("2.0.0.0", s.State("managed.installed"));
                Assert.Equal("2.0.0.0", managed.InstalledVersion);
                Assert.Equal(Text("Installed"), managed.Status);
            }
        }

        [Fact]
        public void Install_FromTriggerCountsFailedAttempts()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = s.Checked();
                api.WinRegistry.FlashDisableOnFail = true;
                api.WinRegistry.FlashDisableOnSuccess = true;
                // Registers the relaunch in the machine-wide RunOnce key (runOnce and allUsers
                // both true). The device is then disconnected so the first install fails.
                OnDemand.SetupSchedulerTask(s.Name, true, true);
                s.SetState("connected", "0");

                // Install(true) fails on the disconnected device and counts one attempt. With the
                // attempt limit not reached, the relaunch value stays.
                Assert.False(api.Install(true));
                Assert.Equal(Text("Status_InstallFailed"), api.Status);
                Assert.Equal(1, api.WinRegistry.FlashAttemptCount);
                Assert.NotNull(RunOnce(s.Name));

                s.SetState("connected", "1");
                // Once the device is reconnected, a successful install resets the count to 0. With
                // FlashDisableOnSuccess set, it also removes the relaunch value.
                Assert.True(api.Install(true));
                Assert.Equal(0, api.WinRegistry.FlashAttemptCount);
                Assert.Null(RunOnce(s.Name));
            }
        }

        [Fact]
        public void Install_FromTriggerRemovesTheRelaunchAtTheAttemptLimit()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = s.Checked();
                api.WinRegistry.FlashDisableOnFail = true;
                // With FlashAttemptMax at 0, the first failed attempt already removes the relaunch
                // value.
                api.WinRegistry.FlashAttemptMax = 0;
                OnDemand.SetupSchedulerTask(s.Name, true, true);
                s.SetState("connected", "0");

                Assert.False(api.Install(true));
                Assert.Null(RunOnce(s.Name));
            }
        }

        /// <summary>
        /// Reads the value named after the package in the machine-wide RunOnce key, where
        /// SetupSchedulerTask(name, true, true) writes, as the assertion at the end of
        /// SetUpdateShutDown_RecordsTheUpdateAndRegistersTheRelaunch confirms. It gives null when
        /// the key or the value is absent.
        /// </summary>
        private static object RunOnce(string name)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"))
            {
                return key?.GetValue(name);
            }
        }
        #endregion

        #region package version, power sensitivity, chassis type
        [Fact]
        public void DeviceSettings_ReachTheDevice()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                api.LoadConfiguration(s.Folder, false);
                api.LoadDeviceDLL();
                api.SetAndVerifyPackageVersion(true);
                Assert.Equal("1.2.0.0", s.State("package_version"));
                Assert.Equal(string.Format(Text("Label_ExistingPackageVersion"), "1.2.0.0"), api.InstalledPackageVersion);
                Assert.Contains("Package Version:1.2.0.0", s.Log);

                Assert.True(api.SetPowerSensitivity("3"));
                Assert.Equal("3", s.State("power_sensitivity"));

                // SetChassisType takes a loaded device object, so a separate Loader loads the
                // device library with vendor ABCD and product 1234.
                Loader loader = new Loader();
                Assert.True(loader.LoadDevice(new DeviceDll(Path.Combine(Stubs, "package", "libhpfi.so"), "ABCD", "1234", "")));
                Assert.True(api.SetChassisType(loader.Device, 10));
                Assert.Equal("10", s.State("chassis_type"));
                Assert.Contains("Get chassis Type from device value:10", s.Log);

                // Once the device is disconnected, both setters report failure through false.
                s.SetState("connected", "0");
                Assert.False(api.SetChassisType(loader.Device, 9));
                Assert.False(api.SetPowerSensitivity("2"));
            }
        }

        [Fact]
        public void GetCurrentChassisType_AnswersFromTheEnclosure()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                // Notebook is read from the enclosure instance the StandIn lists. Writing an empty
                // file to s.WmiFile leaves no instances, which gives Unknown.
                Assert.Equal(ChassisTypes.Notebook, api.GetCurrentChassisType());
                File.WriteAllText(s.WmiFile, "");
                Assert.Equal(ChassisTypes.Unknown, api.GetCurrentChassisType());
            }
        }
        #endregion

        #region shutdown update
        [Fact]
        public void SetUpdateShutDown_RecordsTheUpdateAndRegistersTheRelaunch()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = s.Checked();
                // Passing false records the update in the registry, with
                // UpdateFirmwareAutoShutdown 3 and InstalledDock ";;". It also registers the full
                // path of the running program for relaunch in RunOnce.
                Assert.True(api.SetUpdateShutDown(false));
                Assert.Equal(3, api.WinRegistry.UpdateFirmwareAutoShutdown);
                Assert.Equal(";;", api.WinRegistry.InstalledDock);
                Assert.Equal(Path.GetFullPath(Environment.GetCommandLineArgs()[0]), RunOnce(s.Name));
            }
        }

        [Fact]
        public void SetUpdateShutDown_ShutsDownThroughTheWindowsApi()
        {
            using (StandIn s = new StandIn())
            {
                // The Windows API stand-in sits beside the library, so ExitWindowsEx only prints.
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(FirmwareAPI).Assembly.Location), "libwinapi.so")));
                FirmwareAPI api = s.Checked();
                List<string> errors = new List<string>();
                // Any Error event raised during the shutdown call lands in errors, which must stay
                // empty.
                api.LogEventSender.Error += (sender, e) => errors.Add(e.Message);
                Assert.True(api.SetUpdateShutDown(true));
                Assert.Empty(errors);
                Assert.Contains("Entering DoShutdown()", s.Log);
            }
        }

        [Fact]
        public void UpdateShutdown_RunsTheShutdownCommand()
        {
            using (StandIn s = new StandIn())
            {
                // Never the machine's own shutdown: the stand-in must be the first found on PATH.
                Assert.Equal(Stubs, Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)[0]);
                Assert.True(File.Exists(Path.Combine(Stubs, "shutdown")));
                new FirmwareAPI().UpdateShutdown();
                // The logged exit code shows the command was started and ran to the end.
                Assert.Contains("shutdown Exit Code:0", s.Log);
            }
        }

        [Theory]
        [InlineData(true, "Status_InstallComplete")]
        [InlineData(false, "Status_InstallFailed")]
        public void CheckFirmware_AfterShutdownUpdateReportsTheOutcome(bool stagedApplies, string status)
        {
            // Installs in shutdown-update mode, so the first module is only staged, then records
            // the shutdown update before a fresh API checks again.
            using (StandIn s = new StandIn(package => { Set("AllowedFirmwareUpdateMode", "true")(package); Set("ResetAllowed", "false")(package); }))
            {
                FirmwareAPI api = s.Checked();
                Assert.True(api.Install());
                Assert.True(api.SetUpdateShutDown(false));
                if (!stagedApplies)
                {
                    // The false row clears what was staged. The relaunched check then reports
                    // Status_InstallFailed instead of Status_InstallComplete.
                    s.SetState("firmware.staged", "");
                }

                FirmwareAPI relaunched = s.Checked(check: false);
                // CheckFirmware(true) is called on an API that Checked gave with check: false.
                relaunched.CheckFirmware(true);
                Assert.Equal(Text(status), relaunched.Status);
            }
        }
        #endregion

        #region power event logs
        /// <summary>
        /// Creates the source in the System log only when it is absent, because CreateEventSource
        /// throws for a source that already exists. It then writes the event with category 0 and
        /// the given insertion strings.
        /// </summary>
        private static void WriteEvent(string source, long id, params object[] strings)
        {
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(new EventSourceCreationData(source, "System"));
            }
            EventLog.WriteEvent(source, new EventInstance(id, 0), strings);
        }

        [Fact]
        public void ReadPowerTroubleshooterEventLog_FindsAWakeSinceTheLastInstall()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                api.LoadConfiguration(s.Folder, false);
                Assert.False(api.ReadPowerTroubleshooterEventLog());

                // Writes event 1 with eleven insertion strings. The event counts only when it is
                // newer than LastInstalled: a minute before it gives true, and a minute in the
                // future gives false.
                WriteEvent("Microsoft-Windows-Power-Troubleshooter", 1, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "5");
                api.WinRegistryWithSerial.LastInstalled = DateTime.Now.AddMinutes(-1);
                Assert.True(api.ReadPowerTroubleshooterEventLog());
                api.WinRegistryWithSerial.LastInstalled = DateTime.Now.AddMinutes(1);
                Assert.False(api.ReadPowerTroubleshooterEventLog());
            }
        }

        /// <summary>
        /// With the event written after LastInstalled, reason 6 makes ReadKernelPowerEventLog
        /// answer true and reason 1 makes it answer false.
        /// </summary>
        [Theory]
        [InlineData("6", true)]
        [InlineData("1", false)]
        public void ReadKernelPowerEventLog_ReadsTheShutdownReason(string reason, bool shouldInstall)
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                api.LoadConfiguration(s.Folder, false);
                WriteEvent("Microsoft-Windows-Kernel-Power", 109, reason);
                api.WinRegistryWithSerial.LastInstalled = DateTime.Now.AddMinutes(-1);
                Assert.Equal(shouldInstall, api.ReadKernelPowerEventLog());
            }
        }
        #endregion

        #region external flasher
        [Fact]
        public void RunExternalFlasher_RunsThePackageInstaller()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                List<string> heard = new List<string>();
                api.LogEventSender.Notify += (sender, e) => heard.Add(e.Message);
                api.LogEventSender.Warning += (sender, e) => heard.Add(e.Message);
                // The package folder makes the flasher run and report exit code 3. With s.Folder,
                // the message heard ends in "does not exist. Skip Flashing." instead of an
                // exception being thrown.
                api.RunExternalFlasher(Path.Combine(Stubs, "package"));
                Assert.Contains("Flashing exit code: 3", heard);
                api.RunExternalFlasher(s.Folder);
                Assert.Contains(heard, m => m.EndsWith("does not exist. Skip Flashing."));
            }
        }
        #endregion

        #region caller notifications
        [Fact]
        public void Caller_HearsPropertyChangesAndLogEvents()
        {
            using (StandIn s = new StandIn())
            {
                FirmwareAPI api = new FirmwareAPI();
                List<string> changed = new List<string>();
                List<LoggerEventArgs> errors = new List<LoggerEventArgs>();
                api.PropEvent.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
                api.LogEventSender.Error += (sender, e) => errors.Add(e);

                // A failed load raises Error with the message "Could not load config file" and
                // code 927000. A successful load then reports Title and PackageVersion through
                // PropEvent.
                Assert.False(api.LoadConfiguration(Path.Combine(s.Folder, "none"), false));
                Assert.Contains(errors, e => e.Message == "Could not load config file" && e.Code == 927000);
                api.LoadConfiguration(s.Folder, false);
                Assert.Contains("Title", changed);
                Assert.Contains("PackageVersion", changed);

                api.CheckUpdateCapacity();
                api.LoadFirmwareDLLs();
                List<string> displayChanged = new List<string>();
                // Each FirmwareDisplay raises its own PropertyChanged, so this handler sees Status
                // and InstalledFirmwareInfo change while CheckFirmware runs.
                api.DisplayList[0].PropertyChanged += (sender, e) => displayChanged.Add(e.PropertyName);
                api.CheckFirmware();
                Assert.Contains("Status", displayChanged);
                Assert.Contains("InstalledFirmwareInfo", displayChanged);
            }
        }
        #endregion
    }

    /// <summary>
    /// A managed module of the first contract, which cannot stage; loaded by Loader from this
    /// assembly.
    /// </summary>
    public class FirstContractFirmware : IFirmwareInstall
    {
        private static FirmwareInfo Info() => new FirmwareInfo { Name = "First contract", Result = HPFI_RESULT.SUCCESS, Version = new FirmwareVersion(3, 0, 0, 0) };
        public FirmwareInfo InstalledFirmwareInfo() => Info();
        public FirmwareInfo PackagedFirmwareInfo() => Info();
        public FirmwareInfo Install() => Info();
    }
}
