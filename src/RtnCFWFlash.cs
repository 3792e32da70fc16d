/*
 * Exposes a fixed return code, 27000, through a read-only static property.
 */
namespace IXVEVO.Vision.Utils.FWFlash
{
    public static class RtnCFWFlash
    {
        public static int Code => 27000;
    }
}
