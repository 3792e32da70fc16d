using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.Vision.Utils.Logging;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Loads the device library and the firmware modules a configuration names: native modules
    /// through FirmwareC, managed ones through the FirmwareCSharp wrapper that fits their contract.
    /// </summary>
    public class Loader
    {
        private ILogger LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash.Loader");

        /// <summary>
        /// Starts true and is cleared by any loaded firmware that cannot stage.
        /// </summary>
        public bool haveStage = true;

        public IDevice Device { get; private set; }
        public List<IFirmware> FirmwareCollection { get; } = new List<IFirmware>();

        #region LoadDevice
        public bool LoadDevice(DeviceDll dll)
        {
            LogOut.Dbg3(800000, "Entering LoadDevice()");
            try
            {
                DeviceC device = new DeviceC();
                if (!device.Load(dll))
                {
                    return false;
                }
                Device = device;
                return true;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                return false;
            }
        }
        #endregion LoadDevice

        #region LoadFirmwareCollection
        public bool LoadFirmwareCollection(List<FirmwareDll> dlls)
        {
            LogOut.Dbg3(800000, "Entering LoadFirmwareCollection()");
            try
            {
                foreach (FirmwareDll dll in dlls)
                {
                    if (dll.ClassName == FWConstants.VENDOR_INTERFACE_NODE)
                    {
                        FirmwareC firmware = new FirmwareC(dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate);
                        if (!firmware.Load(dll.Path))
                        {
                            return false;
                        }
                        haveStage = haveStage && firmware.haveStage;
                        FirmwareCollection.Add(firmware);
                    }
                    else
                    {
                        FirmwareCollection.Add(LoadManaged(dll));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                return false;
            }
        }
        #endregion LoadFirmwareCollection

        #region private methods
        /// <summary>
        /// Creates the module's type that implements the interface ClassName names, and wraps it
        /// for the newest contract it implements.
        /// </summary>
        private IFirmware LoadManaged(FirmwareDll dll)
        {
            LogOut.Normal(500000, "Loading managed firmware " + dll.Path);
            Type type = Assembly.LoadFrom(dll.Path).GetTypes().First(t => t.IsClass && !t.IsAbstract
                && t.GetInterfaces().Any(i => i.Name == dll.ClassName || i.FullName == dll.ClassName));
            object module = Activator.CreateInstance(type);
            if (module is IFirmwareInstall22)
            {
                return new FirmwareCSharp22((IFirmwareInstall22)module, dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate, dll.PNPDeviceID);
            }
            if (module is IFirmwareInstall20)
            {
                return new FirmwareCSharp20((IFirmwareInstall20)module, dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate, dll.PNPDeviceID);
            }
            // The first contract has no Stage, so this package cannot be staged.
            haveStage = false;
            return new FirmwareCSharp((IFirmwareInstall)module, dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate, dll.PNPDeviceID);
        }
        #endregion // private methods
    }
}
