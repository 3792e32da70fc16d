using System;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// What a firmware module reports for a packaged read, an installed read or an install.
    /// </summary>
    public class FirmwareInfo
    {
        public string Name { get; set; }
        public HPFI_RESULT Result { get; set; }
        public FirmwareVersion Version { get; set; }
        public DateTime Date { get; set; }
        public string ErrorMsg { get; set; }
    }
}
