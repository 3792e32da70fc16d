using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Vision.Utils.FWFlash.Tests
{
    /// <summary>
    /// One test's world, in a folder of its own: the stand-in package's configuration under a
    /// name of its own (module paths made absolute), a copy of the device state with a serial of
    /// its own, the WMI instances, a local event log, stubs/ first on PATH, and the log captured.
    /// Dispose removes the folder and what the test left in the registry.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string RegKey = @"SOFTWARE\IXVEVO\IXVEVO Firmware Installer";
        public static readonly string Stubs = FindStubs();
        private static readonly ResourceManager Resources = new ResourceManager("IXVEVO.Vision.Utils.FWFlash.Data.Strings", typeof(FirmwareAPI).Assembly);

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fwflash-" + Guid.NewGuid().ToString("N"));
        public readonly string Name = "Stand-in " + Guid.NewGuid().ToString("N");
        public readonly string Serial = "T" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpperInvariant();
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter logWriter;
        private readonly TextWriterTraceListener listener;

        public StandIn(Action<XElement> editConfig = null)
        {
            Directory.CreateDirectory(Folder);
            XDocument config = XDocument.Load(Path.Combine(Stubs, "package", "HPFIConfig.xml"));
            config.Root.Element("Name").Value = Name;
            foreach (XElement path in config.Root.Descendants().Where(e => e.Name == "Path86" || e.Name == "Path64"))
            {
                path.Value = Path.Combine(Stubs, "package", path.Value);
            }
            editConfig?.Invoke(config.Root);
            config.Save(Path.Combine(Folder, "HPFIConfig.xml"));

            File.Copy(Path.Combine(Stubs, "device-state.txt"), StateFile);
            SetState("serial", Serial);
            File.Copy(Path.Combine(Stubs, "wmi-instances.txt"), WmiFile);
            Environment.SetEnvironmentVariable("HPFI_STUB_STATE", StateFile);
            Environment.SetEnvironmentVariable("WMI_STUB_INSTANCES", WmiFile);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
            string search = Environment.GetEnvironmentVariable("PATH");
            if (!search.StartsWith(Stubs + Path.PathSeparator))
            {
                Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + search);
            }
            logWriter = TextWriter.Synchronized(log);
            listener = new TextWriterTraceListener(logWriter);
            Trace.Listeners.Add(listener);
        }

        /// <summary>
        /// The log so far, read under the lock that the listener's writes take, since trace lines
        /// also come from other threads (a module's finalizer).
        /// </summary>
        public string Log
        {
            get { lock (logWriter) { return log.ToString(); } }
        }

        public string StateFile => Path.Combine(Folder, "device-state.txt");
        public string WmiFile => Path.Combine(Folder, "wmi-instances.txt");

        public static string Text(string name) => Resources.GetString(name);

        public string State(string key) =>
            File.ReadAllLines(StateFile).Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).FirstOrDefault();

        public void SetState(string key, string value)
        {
            var lines = File.ReadAllLines(StateFile).Where(l => !l.StartsWith(key + "=")).ToList();
            lines.Add(key + "=" + value);
            File.WriteAllLines(StateFile, lines);
        }

        /// <summary>
        /// A FirmwareAPI taken as the caller takes it: configuration, capacity, device, modules.
        /// </summary>
        public FirmwareAPI Checked(bool check = true)
        {
            FirmwareAPI api = new FirmwareAPI();
            Assert.True(api.LoadConfiguration(Folder, false));
            Assert.True(api.CheckUpdateCapacity());
            Assert.True(api.CheckForDevice());
            Assert.True(api.LoadFirmwareDLLs());
            if (check)
            {
                api.CheckFirmware();
            }
            return api;
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            Registry.LocalMachine.DeleteSubKeyTree(RegKey + "\\" + Name, false);
            Registry.LocalMachine.DeleteSubKeyTree(RegKey + "\\" + Serial, false);
            OnDemand.Remove(Name);
            Directory.Delete(Folder, true);
        }

        private static string FindStubs()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "package", "HPFIConfig.xml")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
