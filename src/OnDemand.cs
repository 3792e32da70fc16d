/*
 * Writes the running program's full path, taken from its first command-line argument, under the
 * package name into the Run or RunOnce key of the machine or user hive. A second call with the
 * same name overwrites that value. Remove deletes the name from both keys in both hives, so it
 * undoes whichever combination SetupSchedulerTask chose.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Registers the running program to start again after the next logon, under the package's
    /// name, and removes that registration.
    /// </summary>
    public static class OnDemand
    {
        public static void SetupSchedulerTask(string packageName, bool runOnce, bool allUsers)
        {
            Global.Log.Dbg3(800000, "Entering SetupSchedulerTask()");
            RegistryKey hive = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            using (RegistryKey key = hive.CreateSubKey(runOnce ? FWConstants.START_UP_REGISTER_KEY_RUNONCE : FWConstants.START_UP_REGISTER_KEY_RUN))
            {
                key.SetValue(packageName, Path.GetFullPath(Environment.GetCommandLineArgs()[0]));
            }
        }

        public static void Remove(string packageName)
        {
            Global.Log.Dbg3(800000, "Entering Remove()");
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string path in new[] { FWConstants.START_UP_REGISTER_KEY_RUNONCE, FWConstants.START_UP_REGISTER_KEY_RUN })
                {
                    using (RegistryKey key = hive.OpenSubKey(path, true))
                    {
                        // A key that does not exist opens as null and is skipped, and the false
                        // argument keeps DeleteValue from throwing when the value is absent.
                        key?.DeleteValue(packageName, false);
                    }
                }
            }
        }
    }
}
