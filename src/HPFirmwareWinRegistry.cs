/*
 * Reads and writes a fixed set of named values under one HKEY_LOCAL_MACHINE key, opening the key
 * anew for each access. Read opens it read-only and yields null when key or value is absent, and
 * the typed readers turn that into their defaults. Write creates the key when needed and so needs
 * write rights there. Strings are stored as REG_SZ, counts and flags as DWORD and times as
 * round-trip text. SwitchToSubKey changes the path for every later access on this instance.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Install, postpone and attempt state under HKLM FWConstants.REG_KEY, or under a subkey of it
    /// once SwitchToSubKey has named one. Absent values read as 0, false or DateTime.MinValue.
    /// </summary>
    public class HPFirmwareWinRegistry
    {
        private const string MAC_ADDRESS = "MACAddress";
        /// <summary>
        /// SwitchToSubKey replaces this path rather than extending it, so calling it twice points
        /// at REG_KEY\second, not a nested key.
        /// </summary>
        private string keyPath = FWConstants.REG_KEY;

        public void SwitchToSubKey(string name)
        {
            keyPath = FWConstants.REG_KEY + "\\" + name;
        }

        #region Values
        public string AvailablePackageVersion
        {
            // The cast expects a REG_SZ; a value stored as another kind, such as a DWORD, makes it
            // throw InvalidCastException.
            get { return (string)Read(FWConstants.AVAILABLE_PACKAGE_VERSION); }
            set { Write(FWConstants.AVAILABLE_PACKAGE_VERSION, value, RegistryValueKind.String); }
        }

        public string InstalledPackageVersion
        {
            get { return (string)Read(FWConstants.INSTALLED_PACKAGE_VERSION); }
            set { Write(FWConstants.INSTALLED_PACKAGE_VERSION, value, RegistryValueKind.String); }
        }

        public string MACAddress
        {
            get { return (string)Read(MAC_ADDRESS); }
            set { Write(MAC_ADDRESS, value, RegistryValueKind.String); }
        }

        public string InstalledDock
        {
            get { return (string)Read(FWConstants.INSTALLED_DOCK); }
            set { Write(FWConstants.INSTALLED_DOCK, value, RegistryValueKind.String); }
        }

        public DateTime LastInstalled
        {
            get { return ReadTime(FWConstants.LAST_INSTALLED); }
            set { WriteTime(FWConstants.LAST_INSTALLED, value); }
        }

        public DateTime LastChecked
        {
            get { return ReadTime(FWConstants.LAST_CHECKED); }
            set { WriteTime(FWConstants.LAST_CHECKED, value); }
        }

        public int PostponeCount
        {
            get { return ReadInt(FWConstants.POSTPONE_COUNT, 0); }
            set { Write(FWConstants.POSTPONE_COUNT, value, RegistryValueKind.DWord); }
        }

        public int FlashAttemptCount
        {
            get { return ReadInt(FWConstants.FLASH_ATTEMPT_COUNT, 0); }
            set { Write(FWConstants.FLASH_ATTEMPT_COUNT, value, RegistryValueKind.DWord); }
        }

        public int FlashAttemptMax
        {
            // An absent value falls back to FLASH_ATTEMPT_MAX_DEFAULT, not 0.
            get { return ReadInt(FWConstants.FLASH_ATTEMPT_MAX, FWConstants.FLASH_ATTEMPT_MAX_DEFAULT); }
            set { Write(FWConstants.FLASH_ATTEMPT_MAX, value, RegistryValueKind.DWord); }
        }

        public bool FlashDisableOnSuccess
        {
            // Any non-zero DWORD reads as true, while writing stores only 1 or 0.
            get { return ReadInt(FWConstants.FLASH_DISABLE_ON_SUCCESS, 0) != 0; }
            set { Write(FWConstants.FLASH_DISABLE_ON_SUCCESS, value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public bool FlashDisableOnFail
        {
            get { return ReadInt(FWConstants.FLASH_DISABLE_ON_FAIL, 0) != 0; }
            set { Write(FWConstants.FLASH_DISABLE_ON_FAIL, value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public int UpdateFirmwareAutoShutdown
        {
            get { return ReadInt(FWConstants.UPDATE_FIRMWARE_AUTO_SHUTDOWN, 0); }
            set { Write(FWConstants.UPDATE_FIRMWARE_AUTO_SHUTDOWN, value, RegistryValueKind.DWord); }
        }
        #endregion Values

        #region private methods
        private object Read(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                // Null when the key does not exist yet, as on a machine where nothing has been
                // written.
                return key == null ? null : key.GetValue(name);
            }
        }

        private void Write(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // Null can come only from the string properties; it is stored as an empty REG_SZ
                // and so reads back as empty, not null.
                key.SetValue(name, value ?? string.Empty, kind);
            }
        }

        private int ReadInt(string name, int absent)
        {
            object value = Read(name);
            // Convert.ToInt32 takes the boxed int a DWORD returns; a string value would be parsed
            // as a number and throw if not numeric.
            return value == null ? absent : Convert.ToInt32(value);
        }

        private DateTime ReadTime(string name)
        {
            string value = (string)Read(name);
            // RoundtripKind keeps the DateTimeKind the stored text records, so a UTC time reads
            // back as UTC instead of being shifted to local.
            return value == null ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private void WriteTime(string name, DateTime value)
        {
            // The "o" format with the invariant culture gives culture-independent text with
            // fractional seconds and kind, which ReadTime parses back to the same value.
            Write(name, value.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
        #endregion // private methods
    }
}
