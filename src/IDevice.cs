using System;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// A device reached through its vendor library. The hex vid, pid and the uid select the device
    /// again before each chassis type call.
    /// </summary>
    public abstract class IDevice
    {
        protected string uid;
        protected string vid;
        protected string pid;

        public abstract bool Reset();
        public abstract bool SetPackageVersion(Version v);
        public abstract bool GetPackageVersion(ref Version v);
        public abstract bool SetPowerSensitivity(Version v);
        public abstract bool CheckUpdateCapacity(ref Version v);
        public abstract bool SetChassisType(int chassistype);
        public abstract bool GetChassisType(ref int chassistype);
    }
}
