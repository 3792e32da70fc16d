using System.ComponentModel;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Passes FirmwareAPI's property changes on to the caller, with this service as the sender.
    /// </summary>
    public class PropertyChangedSrv
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
