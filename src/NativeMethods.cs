using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Loads vendor modules at run time. SetLastError is on, so a failing call can be followed by
    /// Marshal.GetLastWin32Error.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport(FWConstants.KERNEL32, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport(FWConstants.KERNEL32, SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport(FWConstants.KERNEL32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
