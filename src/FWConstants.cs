/*
 * Holds the fixed names and numbers used across the firmware flashing code: native library names
 * for platform invoke, element names in the two XML configuration files, registry paths and value
 * names, and Windows flag values for tokens, sessions and shutdown. The class has no state and no
 * methods, and every member is a compile-time constant, so its value is copied into each place
 * that uses it when that code is built.
 */
namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Declared with no access modifier, so the class is internal and only code in this assembly
    /// can use these constants.
    /// </summary>
    class FWConstants
    {
        public const string KERNEL32 = "kernel32.dll";
        public const string ADVAPI32 = "advapi32.dll";
        public const string USER32 = "user32.dll";

        public const string WTSAPI32 = "wtsapi32.dll";

        public const int INTERFACE_VERSION = 1;

        /// <summary>
        /// Standard Windows access-mask bits, typed uint to match the unsigned 32-bit DWORD masks
        /// that native calls take.
        /// </summary>
        public const uint MAXIMUM_ALLOWED = 0x02000000;
        public const uint GENERIC_ALL_ACCESS = 0x10000000;

        /// <summary>
        /// All 32 bits are set; the same bits read as a signed int give -1.
        /// </summary>
        public const uint SESSION_ID_INVALID = 0xFFFFFFFF;

        /// <summary>
        /// Zero stands for the local server in the Remote Desktop Services calls exported by
        /// wtsapi32.dll.
        /// </summary>
        public const int WTS_CURRENT_SERVER_HANDLE = 0;


        public const int FLASH_ATTEMPT_MAX_DEFAULT = 2;

        /// <summary>
        /// Both configuration names are bare file names with no directory part.
        /// </summary>
        public const string CONFIG_FILE_NAME = "HPFIConfig.xml";
        public const string SECOND_CONFIG_FILE_NAME = "HPFIDevice.xml";
        

        /// <summary>
        /// XML element names are case-sensitive and these strings are matched exactly as written,
        /// so each one must keep the configuration file's spelling.
        /// </summary>
        public const string TOPLEVEL_NODE = "FirmwareCollectionPackage";
        public const string NAME_NODE = "Name";
        public const string TYPE_NODE = "Type";
        public const string FIRMWARELIST_NODE = "Firmwares";
        public const string FIRMWARE_NODE = "Firmware";
        public const string PATH86_NODE = "Path86";
        public const string PATH64_NODE = "Path64";
        public const string OPTIONAL_NODE = "Optional";
        public const string REQUIREVID_NODE = "RequireVID";
        public const string REQUIREPID_NODE = "RequirePID";
        public const string DISPLAYNAME_NODE = "DisplayName";
        public const string CLASS_NODE = "Class";
        public const string DEVICELIST_NODE = "Devices";
        public const string DEVICE_NODE = "Device";
        public const string PACKAGEVERSION_NODE = "PackageVersion";
        public const string FIRMWAREVERSION_NODE = "Version";


        public const string FIRMWAREUPDATE_SHUTDOWN_UPDATE_NODE = "ShutdownUpdate";
        public const string FIRMWAREUPDATE_UPDATE_VIA_STAGE_NODE = "UpdateViaStage";

        public const string PID_NODE = "PID";
        public const string VID_NODE = "VID";
        public const string UPGRADE_CODE_NODE = "UpgradeCode";
        public const string INSTALL_TIME_NODE = "InstallTime";
        public const string FORCE_ALLOWED_NODE = "ForceAllowed";

        public const string RESET_ALLOWED_NODE = "ResetAllowed";

        public const string SET_PACKAGE_ALLOWED_NODE = "SetPackageAllowed";

        public const string HIDE_STAGE_RADIO_NODE = "HideStageRadio";
        public const string POPUP_ALLOWED_NODE = "PopupAllowed";
        public const string POPUP_MESSAGE_NODE = "PopupMessage";

        public const string POWERBUTTONSENSITIVITY_NODE = "PowerButtonSensitivity";
        public const string DMCDISPLAYNAME_NODE = "DMCDisplayName";
        public const string DMCVERSION_NODE = "DMCVersion";


        public const string ALLOWEDVALUE_NODE = "AllowedValue";

        public const string ALLOW_FIRMWARE_UPDATE_MODE_NODE = "AllowedFirmwareUpdateMode";

        public const string DETECT_PLATFORM_FOR_UPDATE_MODE = "DetectPlatformForUpdateMode";
        public const string VENDOR_INTERFACE_NODE = "Vendor Interface";

        //AccessToken
        public const int SE_PRIVILEGE_ENABLED = 0x00000002;
        public const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        public const int TOKEN_ASSIGN_PRIMARY = 0x00000001;
        public const int TOKEN_DUPLICATE = 0x00000002;
        public const int TOKEN_IMPERSONATE = 0x00000004;
        public const int TOKEN_QUERY = 0x00000008;
        public const int TOKEN_QUERY_SOURCE = 0x00000010;
        public const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const int TOKEN_ADJUST_GROUPS = 0x00000040;
        public const int TOKEN_ADJUST_DEFAULT = 0x00000080;
        public const int TOKEN_ADJUST_SESSIONID = 0x00000100;
        /// <summary>
        /// Worked value: 0x000F0000 OR'd with the eight bits 0x01 through 0x80 gives 0x000F00FF;
        /// TOKEN_ADJUST_SESSIONID (0x100) is not part of this combination.
        /// </summary>
        public const int TOKEN_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | TOKEN_ASSIGN_PRIMARY |
            TOKEN_DUPLICATE | TOKEN_IMPERSONATE | TOKEN_QUERY | TOKEN_QUERY_SOURCE |
            TOKEN_ADJUST_PRIVILEGES | TOKEN_ADJUST_GROUPS | TOKEN_ADJUST_DEFAULT);
        /// <summary>
        /// Windows looks this privilege up by its exact name, and a process must hold and enable it
        /// before it can shut down or restart the system.
        /// </summary>
        public const string SE_SHUTDOWN_NAME = ("SeShutdownPrivilege");

        /// <summary>
        /// EWX values are bit flags meant to be OR'd together; for example EWX_REBOOT | EWX_FORCE
        /// gives 0x06. EWX_LOGOFF is zero, so it adds no bit.
        /// </summary>
        public const int EWX_LOGOFF = 0x00000000;
        public const int EWX_SHUTDOWN = 0x00000001;

        public const int EWX_REBOOT = 0x00000002;

        public const int EWX_FORCE = 0x00000004;

        public const int EWX_POWEROFF = 0x00000008;

        public const int EWX_FORCEIFHUNG = 0x00000010;

        /// <summary>
        /// With the high bit set this exceeds int.MaxValue, so it is typed uint; the flag marks a
        /// shutdown reason as planned.
        /// </summary>
        public const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;

        /// <summary>
        /// Run entries start at every logon, while Windows deletes a RunOnce entry once it has run.
        /// </summary>
        public const string START_UP_REGISTER_KEY_RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string START_UP_REGISTER_KEY_RUNONCE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// Registry path and value names are matched literally, so changing a string here makes
        /// data already stored under the old spelling unreachable.
        /// </summary>
        public const string REG_KEY = @"SOFTWARE\IXVEVO\IXVEVO Firmware Installer";
        public const string AVAILABLE_PACKAGE_VERSION = "AvailablePackageVersion";
        public const string INSTALLED_PACKAGE_VERSION = "InstalledPackageVersion";
        public const string LAST_INSTALLED              ="LastInstalled";
        public const string LAST_CHECKED                ="LastChecked";
        public const string POSTPONE_COUNTDOWN = "PostponeCountdown";
        public const string POSTPONE_TIME = "PostponeTime";
        public const string POSTPONE_COUNT = "PostponeCount";
        public const string POSTPONE_MAX = "PostponeMax";

        public const string FLASH_ATTEMPT_COUNT = "FlashAttemptCount";
        public const string FLASH_ATTEMPT_MAX = "FlashAttemptMax";

        public const string FLASH_DISABLE_ON_SUCCESS = "FlashDisableOnSuccess";
        public const string FLASH_DISABLE_ON_FAIL = "FlashDisableOnFail";

        public const string ERROR_CODE = "ErrorCode";

        public const string Status = "Status";
        public const string FORCE = "Force";

        public const string LOG_FILE_LOCATION = "InstallLogPath";
        public const string UPDATE_FIRMWARE_AUTO_SHUTDOWN = "UpateFirmWareAutoShutDown";
        public const string INSTALLED_DOCK = "InstalledDock";

        /// <summary>
        /// Separate bits, so both fit in one integer: 0x01 | 0x02 = 0x03 means both are set, and
        /// each is tested with a bitwise AND.
        /// </summary>
        public const int SHUTDOWN_UPDATE_BIT = 0x01;
        public const int SILENT_UPDATE_BIT = 0x02;
    }

}
