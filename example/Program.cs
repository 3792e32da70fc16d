/*
 * Loads a package folder's configuration into one FirmwareAPI, then runs the update-capacity,
 * device and firmware-library checks in that order, compares packaged with installed firmware and
 * prints the result. The install runs only when "install" is among the arguments, with Force and
 * Radio_UpdateOffline taken from the other words. It returns 0 on success and 1 when the
 * arguments, any check or the install fail.
 */
using System;
using System.Linq;
using IXVEVO.Vision.Utils.FWFlash;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe PACKAGE_FOLDER [install] [force] [offline]
    /// Checks the package's firmware against the device and prints it; with install, installs it
    /// (forced, or staged offline, when asked) and prints again.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            FirmwareAPI api = new FirmwareAPI();
            // args.Length is tested first, so args[0] is read only when at least one argument
            // exists.
            if (args.Length == 0 || !api.LoadConfiguration(args[0], false))
            {
                Console.WriteLine("Usage: Example.exe PACKAGE_FOLDER [install] [force] [offline]; the folder must hold HPFIConfig.xml");
                return 1;
            }
            // The || chain stops at the first failed check, so later checks are skipped, yet Print
            // still shows whatever state the API reached.
            if (!api.CheckUpdateCapacity() || !api.CheckForDevice() || !api.LoadFirmwareDLLs())
            {
                Print(api);
                return 1;
            }
            api.CheckFirmware();
            Print(api);
            if (args.Contains("install"))
            {
                // The words are matched anywhere in args, args[0] included, and both flags are set
                // before Install is called.
                api.Force = args.Contains("force");
                api.Radio_UpdateOffline = args.Contains("offline");
                bool installed = api.Install();
                Print(api);
                return installed ? 0 : 1;
            }
            return 0;
        }

        private static void Print(FirmwareAPI api)
        {
            Console.WriteLine(api.Title);
            Console.WriteLine(api.PackageVersion);
            Console.WriteLine(api.InstalledPackageVersion);
            foreach (FirmwareDisplay display in api.DisplayList)
            {
                Console.WriteLine("  {0}: packaged {1}, installed {2}, {3}", display.Name, display.PackagedVersion, display.InstalledVersion, display.Status);
            }
            Console.WriteLine("Status: {0}", api.Status);
        }
    }
}
