/*
 * Base for classes that wrap another IFirmware. The constructor passes the wrapped object's
 * expected version, optional flag, display name, shutdown flag and device ID to the base
 * constructor and subscribes to its PropertyChanged. Every info property and operation here hands
 * straight through to that object. A subclass overrides only the members it changes and can call
 * base to reach the wrapped object.
 */
namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Wraps an IFirmware: takes over its expected version, optional flag, display name, shutdown
    /// flag and device ID, forwards the info properties and every operation to it, and passes its
    /// property changes on.
    /// </summary>
    public abstract class IFirmwareDecorator : IFirmware
    {
        /// <summary>
        /// Readonly keeps a subclass from swapping it, which would leave the event subscription on
        /// the old object.
        /// </summary>
        private readonly IFirmware firmware;

        /// <summary>
        /// A null f throws NullReferenceException while the base arguments are read, before the
        /// body runs.
        /// </summary>
        protected IFirmwareDecorator(IFirmware f)
            : base(f.ExpectedVersion, f.Optional, f.DisplayName, f.ShutdownUpdate, f.PNPDeviceID)
        {
            firmware = f;
            // Re-raises each change under the same property name through this object, so listeners
            // on the wrapper see the wrapped object's updates; the handler is never removed, so
            // the wrapped object keeps the wrapper reachable.
            firmware.PropertyChanged += (sender, e) => NotifyPropertyChanged(e.PropertyName);
        }

        #region Forwarded properties
        public override FirmwareInfo PackagedFirmwareInfo
        {
            get { return firmware.PackagedFirmwareInfo; }
        }

        public override FirmwareInfo InstalledFirmwareInfo
        {
            get { return firmware.InstalledFirmwareInfo; }
        }

        public override FirmwareInfo InstallResultFirmwareInfo
        {
            get { return firmware.InstallResultFirmwareInfo; }
        }
        #endregion

        #region Forwarded operations
        public override bool CanInstall()
        {
            return firmware.CanInstall();
        }

        public override bool OutOfDate()
        {
            return firmware.OutOfDate();
        }

        public override void ReadInstalledFirmwareInfo()
        {
            firmware.ReadInstalledFirmwareInfo();
        }

        public override void ReadPackagedFirmwareInfo()
        {
            firmware.ReadPackagedFirmwareInfo();
        }

        public override void Stage(bool bForce)
        {
            firmware.Stage(bForce);
        }

        public override void Install(bool bForce)
        {
            firmware.Install(bForce);
        }

        public override void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            firmware.ReadInstalledFirmwareInfo(option);
        }

        public override void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            firmware.ReadPackagedFirmwareInfo(option);
        }

        public override void Install(FirmwareOption option)
        {
            firmware.Install(option);
        }
        #endregion
    }
}
