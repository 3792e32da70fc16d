namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Options of a stand-alone firmware call: the device it targets, and whether to force or
    /// stage the install.
    /// </summary>
    public class FirmwareOption
    {
        public string PNPDeviceID { get; set; }
        public bool force;
        public bool stage;
    }
}
