// Stand-in for a vendor's managed firmware module: implements IFirmwareInstall22 on the device
// state file of the HPFI stand-in (environment variable HPFI_STUB_STATE), under its own keys
// managed.name, managed.packaged, managed.installed, managed.staged and managed.date, and the
// shared connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.Vision.Utils.FWFlash;

namespace FirmwareModule
{
    public class ManagedFirmware : IFirmwareInstall22
    {
        #region IFirmwareInstall
        public FirmwareInfo InstalledFirmwareInfo()
        {
            Dictionary<string, string> state = Load();
            if (Get(state, "connected") != "1")
            {
                return Answer(state, HPFI_RESULT.DEVICE_NOT_CONNECTED, null, "device not connected");
            }
            string installed = Get(state, "managed.installed");
            return installed.Length == 0
                ? Answer(state, HPFI_RESULT.VERSION_UNAVAILABLE, null, "")
                : Answer(state, HPFI_RESULT.SUCCESS, installed, "");
        }

        public FirmwareInfo PackagedFirmwareInfo()
        {
            Dictionary<string, string> state = Load();
            string packaged = Get(state, "managed.packaged");
            return packaged.Length == 0
                ? Answer(state, HPFI_RESULT.PACKAGED_FIRMWARE_MISSING, null, "no packaged firmware")
                : Answer(state, HPFI_RESULT.SUCCESS, packaged, "");
        }

        public FirmwareInfo Install()
        {
            return Put("managed.installed");
        }
        #endregion

        #region IFirmwareInstall20
        public FirmwareInfo Install(bool force)
        {
            return Put("managed.installed");
        }

        public FirmwareInfo Stage(bool force)
        {
            return Put("managed.staged");
        }
        #endregion

        #region IFirmwareInstall22
        public FirmwareInfo InstalledFirmwareInfo(FirmwareOption option)
        {
            return InstalledFirmwareInfo();
        }

        public FirmwareInfo PackagedFirmwareInfo(FirmwareOption option)
        {
            return PackagedFirmwareInfo();
        }

        public FirmwareInfo Install(FirmwareOption option)
        {
            return Put(option.stage ? "managed.staged" : "managed.installed");
        }
        #endregion

        #region State file
        /// <summary>
        /// Copies the packaged version to the key given (installed or staged).
        /// </summary>
        private static FirmwareInfo Put(string key)
        {
            Dictionary<string, string> state = Load();
            if (Get(state, "connected") != "1")
            {
                return Answer(state, HPFI_RESULT.DEVICE_NOT_CONNECTED, null, "device not connected");
            }
            string packaged = Get(state, "managed.packaged");
            if (packaged.Length == 0)
            {
                return Answer(state, HPFI_RESULT.PACKAGED_FIRMWARE_MISSING, null, "no packaged firmware");
            }
            state[key] = packaged;
            File.WriteAllLines(Environment.GetEnvironmentVariable("HPFI_STUB_STATE"), state.Select(kv => kv.Key + "=" + kv.Value));
            return Answer(state, HPFI_RESULT.SUCCESS, packaged, "");
        }

        private static FirmwareInfo Answer(Dictionary<string, string> state, HPFI_RESULT result, string version, string errorMsg)
        {
            Version v = version == null ? null : new Version(version);
            DateTime date;
            DateTime.TryParse(Get(state, "managed.date"), out date);
            return new FirmwareInfo
            {
                Name = Get(state, "managed.name"),
                Result = result,
                Version = v == null ? null : new FirmwareVersion(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)),
                Date = date,
                ErrorMsg = errorMsg
            };
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> state = new Dictionary<string, string>();
            string file = Environment.GetEnvironmentVariable("HPFI_STUB_STATE");
            if (file != null && File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file).Where(l => l.Contains("=") && !l.StartsWith("#")))
                {
                    state[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            return state;
        }

        private static string Get(Dictionary<string, string> state, string key)
        {
            string value;
            return state.TryGetValue(key, out value) ? value : "";
        }
        #endregion
    }
}
