namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// The contract a managed firmware module implements; FirmwareCSharp wraps it.
    /// </summary>
    public interface IFirmwareInstall
    {
        FirmwareInfo InstalledFirmwareInfo();
        FirmwareInfo PackagedFirmwareInfo();
        FirmwareInfo Install();
    }

    /// <summary>
    /// Version 20 of the contract: install with a force flag, and staging; FirmwareCSharp20 wraps it.
    /// </summary>
    public interface IFirmwareInstall20 : IFirmwareInstall
    {
        FirmwareInfo Install(bool force);
        FirmwareInfo Stage(bool force);
    }

    /// <summary>
    /// Version 22 of the contract: the reads and the install take firmware options;
    /// FirmwareCSharp22 wraps it.
    /// </summary>
    public interface IFirmwareInstall22 : IFirmwareInstall20
    {
        FirmwareInfo InstalledFirmwareInfo(FirmwareOption option);
        FirmwareInfo PackagedFirmwareInfo(FirmwareOption option);
        FirmwareInfo Install(FirmwareOption option);
    }
}
