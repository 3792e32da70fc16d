/*
 * Tests the firmware rules without a device. FakeFirmware is a stub IFirmware whose reads and
 * installs copy FirmwareInfo values that the test supplies. FirmwareDisplay status text,
 * CanInstall and OutOfDate are checked against those values. Expected strings come from the
 * product's string resources through StandIn.Text, so the tests follow wording changes.
 * Configuration, registry and relaunch tests work in a StandIn's own folder and under its own
 * registry names, which its Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static IXVEVO.Vision.Utils.FWFlash.Tests.StandIn;

namespace IXVEVO.Vision.Utils.FWFlash.Tests
{
    /// <summary>
    /// The rules FirmwareAPI rests on: firmware statuses, install and out-of-date rules, versions,
    /// configuration, registry and relaunch registration.
    /// </summary>
    public class RuleTests
    {
        private static FirmwareVersion V(string text)
        {
            Version v = new Version(text);
            return new FirmwareVersion(v.Major, v.Minor, v.Build, v.Revision);
        }

        /// <summary>
        /// A null version stays null instead of being parsed. Rows with no readable version, such
        /// as DEVICE_NOT_CONNECTED, need that.
        /// </summary>
        private static FirmwareInfo Info(HPFI_RESULT result, string version = null, string errorMsg = "") =>
            new FirmwareInfo { Name = "Fake", Result = result, Version = version == null ? null : V(version), ErrorMsg = errorMsg };

        /// <summary>
        /// A firmware whose reads and install answer what the test gives.
        /// </summary>
        private class FakeFirmware : IFirmware
        {
            /// <summary>
            /// These are what the packaged read, the installed read and an install hand back. If no
            /// result is given, an install leaves InstallResultFirmwareInfo null.
            /// </summary>
            private readonly FirmwareInfo packaged, installed, result;

            public FakeFirmware(FirmwareVersion expected, bool optional, FirmwareInfo packaged, FirmwareInfo installed, FirmwareInfo result = null)
                : base(expected, optional, "Fake")
            {
                this.packaged = packaged;
                this.installed = installed;
                this.result = result;
            }

            public override void ReadPackagedFirmwareInfo() => PackagedFirmwareInfo = packaged;
            public override void ReadInstalledFirmwareInfo() => InstalledFirmwareInfo = installed;
            public override void Install(bool bForce) => InstallResultFirmwareInfo = result;
            /// <summary>
            /// Staging gives the same outcome as installing here.
            /// </summary>
            public override void Stage(bool bForce) => InstallResultFirmwareInfo = result;
            /// <summary>
            /// The option overloads forward to the plain ones, so both call paths give the same
            /// results.
            /// </summary>
            public override void ReadPackagedFirmwareInfo(FirmwareOption option) => ReadPackagedFirmwareInfo();
            public override void ReadInstalledFirmwareInfo(FirmwareOption option) => ReadInstalledFirmwareInfo();
            public override void Install(FirmwareOption option) => Install(option.force);
        }

        [Theory]
        [InlineData("1.2.0.0", HPFI_RESULT.SUCCESS, "1.2.0.0", false, "UpToDate")]
        [InlineData("1.2.0.0", HPFI_RESULT.SUCCESS, "1.0.0.0", false, "OutOfDate")]
        [InlineData("1.2.0.0", HPFI_RESULT.SUCCESS, "1.3.0.0", false, "Newer")]
        [InlineData("1.2.0.0", HPFI_RESULT.VERSION_UNAVAILABLE, null, false, "Status_Reading")]
        [InlineData("1.2.0.0", HPFI_RESULT.DEVICE_NOT_CONNECTED, null, true, "Error_NotDetected")]
        [InlineData("1.2.0.0", HPFI_RESULT.DEVICE_NOT_CONNECTED, null, false, "Error_NotConnected")]
        [InlineData("1.1.0.0", HPFI_RESULT.SUCCESS, "1.0.0.0", false, "Error_UnexpectedVersion")]
        [InlineData(null, HPFI_RESULT.SUCCESS, "1.0.0.0", false, "Error_ReadPackaged_FirmwareMissing")]
        public void FirmwareDisplay_StatusAfterReads(string packaged, HPFI_RESULT installedResult, string installed, bool optional, string status)
        {
            // Both infos carry "detail" as their error message, so the test can check which error
            // statuses append it.
            FirmwareDisplay display = new FirmwareDisplay(new FakeFirmware(V("1.2.0.0"), optional,
                Info(packaged == null ? HPFI_RESULT.PACKAGED_FIRMWARE_MISSING : HPFI_RESULT.SUCCESS, packaged, "detail"), Info(installedResult, installed, "detail")));
            // Packaged is read before installed, as a caller would do.
            display.ReadPackagedFirmwareInfo();
            display.ReadInstalledFirmwareInfo();

            string expected = Text(status);
            // Read failures and NotConnected end with a newline and the error message. The
            // optional NotDetected row shows its text alone.
            if (status.StartsWith("Error_Read") || status == "Error_NotConnected") expected += "\ndetail";
            // The UnexpectedVersion text is a format string that is filled with the expected
            // version, 1.2.0.0.
            if (status == "Error_UnexpectedVersion") expected = string.Format(expected, "1.2.0.0");
            Assert.Equal(expected, display.Status);
            // An optional firmware's name gets the Tag_Optional text and a space in front of it.
            Assert.Equal(optional ? Text("Tag_Optional") + " Fake" : "Fake", display.Name);
            // With no installed version, the display shows the VersionUnavailable text for
            // VERSION_UNAVAILABLE and the NotApplicable text for any other result.
            Assert.Equal(installed ?? (installedResult == HPFI_RESULT.VERSION_UNAVAILABLE ? Text("VersionUnavailable") : Text("NotApplicable")), display.InstalledVersion);
        }

        [Theory]
        [InlineData(HPFI_RESULT.SUCCESS, "Installed")]
        [InlineData(HPFI_RESULT.FAILED, "Error_Install_Failed")]
        [InlineData(HPFI_RESULT.TIMEOUT, "Error_Timeout")]
        public void FirmwareDisplay_StatusAfterInstall(HPFI_RESULT result, string status)
        {
            FirmwareDisplay display = new FirmwareDisplay(new FakeFirmware(V("1.2.0.0"), false,
                Info(HPFI_RESULT.SUCCESS, "1.2.0.0"), Info(HPFI_RESULT.SUCCESS, "1.0.0.0"), Info(result, "1.2.0.0", "code 5")));
            display.ReadInstalledFirmwareInfo();
            display.Install(false);
            Assert.Equal(result == HPFI_RESULT.SUCCESS ? Text(status) : Text(status) + "\ncode 5", display.Status);
            Assert.Equal(result == HPFI_RESULT.SUCCESS ? "1.2.0.0" : "1.0.0.0", display.InstalledVersion);
        }

        /// <summary>
        /// An installed VERSION_UNAVAILABLE still allows an install but is not counted out of date.
        /// A disconnected device, or missing packaged firmware, allows neither.
        /// </summary>
        [Theory]
        [InlineData(HPFI_RESULT.SUCCESS, "1.2.0.0", HPFI_RESULT.SUCCESS, "1.0.0.0", true, true)]
        [InlineData(HPFI_RESULT.SUCCESS, "1.2.0.0", HPFI_RESULT.SUCCESS, "1.2.0.0", true, false)]
        [InlineData(HPFI_RESULT.SUCCESS, "1.2.0.0", HPFI_RESULT.VERSION_UNAVAILABLE, null, true, false)]
        [InlineData(HPFI_RESULT.SUCCESS, "1.2.0.0", HPFI_RESULT.DEVICE_NOT_CONNECTED, null, false, false)]
        [InlineData(HPFI_RESULT.PACKAGED_FIRMWARE_MISSING, null, HPFI_RESULT.SUCCESS, "1.0.0.0", false, false)]
        public void IFirmware_CanInstallAndOutOfDate(HPFI_RESULT packagedResult, string packaged, HPFI_RESULT installedResult, string installed, bool canInstall, bool outOfDate)
        {
            FakeFirmware firmware = new FakeFirmware(V("1.2.0.0"), false, Info(packagedResult, packaged), Info(installedResult, installed));
            // Neither answer can be true until both reads have run: CanInstall is false before any
            // read, and OutOfDate is false after the packaged read alone.
            Assert.False(firmware.CanInstall());
            firmware.ReadPackagedFirmwareInfo();
            Assert.False(firmware.OutOfDate());
            firmware.ReadInstalledFirmwareInfo();
            Assert.Equal(canInstall, firmware.CanInstall());
            Assert.Equal(outOfDate, firmware.OutOfDate());
        }

        [Fact]
        public void FirmwareVersion_ComparesPartByPart()
        {
            Assert.True(V("1.2.0.0") == V("1.2.0.0"));
            Assert.True(V("1.10.0.0") > V("1.9.9.9"));
            Assert.True(V("1.2.0.1") > V("1.2.0.0"));
            Assert.True(V("1.2.0.0") < V("2.0.0.0"));
            Assert.True(V("1.2.0.0") != null);
            Assert.Equal("1.10.3.4", V("1.10.3.4").ToString());
            Assert.Throws<ArgumentOutOfRangeException>(() => new FirmwareVersion(1, -1, 0, 0));
        }

        [Fact]
        public void ConfigReader_ReadsAPackageFolder()
        {
            // This reads the shared stub package in place, so the test must not change it.
            string package = Path.Combine(Stubs, "package");
            ConfigReader config = new ConfigReader();
            Assert.True(config.Load(package, false));
            Assert.Equal("Stand-in Dock Firmware", config.PackageName);
            Assert.Equal(FW_TYPE.DOCK, config.PackageType);
            Assert.Equal(new Version(1, 2, 0, 0), config.PackageVersion);
            Assert.Equal("3", config.InstallTimeMinutes);
            Assert.True(config.ResetAllowed && config.SetPackageAllowed);
            Assert.False(config.AllowedFirmwareUpdateMode || config.DetectPlatformForUpdateMode);
            // The modules come back in configuration order, and the first is the native one
            // checked below.
            Assert.Equal(new[] { "Vendor Interface", "IFirmwareInstall22" }, config.FirmwareDlls.Select(f => f.ClassName));
            FirmwareDll native = config.FirmwareDlls[0];
            // The module path is resolved against the package folder.
            Assert.Equal(Path.Combine(package, "libhpfi.so"), native.Path);
            Assert.Equal(V("1.2.0.0"), native.Version);
            Assert.True(native.ShutdownUpdate && !native.Optional);
            Assert.Equal("Dock Controller", native.DisplayName);
            DeviceDll device = config.DeviceDlls.Single();
            Assert.Equal(new[] { "ABCD", "1234" }, new[] { device.DeviceVID, device.DevicePID });
            // DeviceVID gathers the vendor IDs of the device modules.
            Assert.Equal(new[] { "ABCD" }, config.DeviceVID);
        }

        [Fact]
        public void ConfigReader_RefusesAMissingOrUnreadableFile()
        {
            using (StandIn s = new StandIn())
            {
                // Nothing creates this path, so Load meets a folder without a configuration file
                // and returns false instead of throwing.
                Assert.False(new ConfigReader().Load(Path.Combine(s.Folder, "eventlog"), false));
                // The XML is cut short with the root left unclosed, so the file cannot be parsed.
                File.WriteAllText(Path.Combine(s.Folder, "HPFIConfig.xml"), "<FirmwareCollectionPackage><Name>x</Name>");
                Assert.False(new ConfigReader().Load(s.Folder, false));
            }
        }

        [Fact]
        public void HPFirmwareWinRegistry_RoundTripsAndDefaults()
        {
            using (StandIn s = new StandIn())
            {
                HPFirmwareWinRegistry registry = new HPFirmwareWinRegistry();
                // Using the StandIn's name as the subkey keeps this test's values apart and lets
                // Dispose delete them.
                registry.SwitchToSubKey(s.Name);
                // These are the answers when no values have been written yet.
                Assert.Equal(2, registry.FlashAttemptMax);
                Assert.Equal(0, registry.FlashAttemptCount);
                Assert.False(registry.FlashDisableOnFail);
                Assert.Equal(DateTime.MinValue, registry.LastInstalled);
                Assert.Null(registry.MACAddress);

                DateTime now = DateTime.Now;
                registry.LastInstalled = now;
                registry.FlashAttemptMax = 1;
                registry.FlashDisableOnFail = true;
                registry.MACAddress = "00:12:34:56:78:9A";
                // A fresh instance has to read the values back from the registry, which shows that
                // each setter writes through.
                HPFirmwareWinRegistry again = new HPFirmwareWinRegistry();
                again.SwitchToSubKey(s.Name);
                // The stored time compares equal to the exact DateTime written, ticks included.
                Assert.Equal(now, again.LastInstalled);
                Assert.Equal(1, again.FlashAttemptMax);
                Assert.True(again.FlashDisableOnFail);
                Assert.Equal("00:12:34:56:78:9A", again.MACAddress);
                // The value is stored as an integer under HKLM at RegKey followed by the StandIn
                // name.
                Assert.Equal(1, Registry.LocalMachine.OpenSubKey(RegKey + "\\" + s.Name).GetValue("FlashAttemptMax"));
            }
        }

        [Fact]
        public void OnDemand_RegistersAndRemovesTheRelaunch()
        {
            using (StandIn s = new StandIn())
            {
                OnDemand.SetupSchedulerTask(s.Name, true, true);
                // A later call with both flags false does not remove the entries the first call
                // made, as the asserts below show.
                OnDemand.SetupSchedulerTask(s.Name, false, false);
                // Both entries must hold the full path of the running program.
                string program = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
                Assert.Equal(program, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce").GetValue(s.Name));
                Assert.Equal(program, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").GetValue(s.Name));
                // Remove clears the HKLM RunOnce value and the HKCU Run value that share this
                // name.
                OnDemand.Remove(s.Name);
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce").GetValue(s.Name));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").GetValue(s.Name));
            }
        }
    }
}
