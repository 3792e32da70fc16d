using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// Token privilege entry for AdjustTokenPrivileges: one LUID with its attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TokPriv1Luid
    {
        public int Count;
        public long Luid;
        public int Attr;
    }

    /// <summary>
    /// The Windows calls that shut the machine down; the token and flag values come from
    /// FWConstants.
    /// </summary>
    internal class DLLImports : FWConstants
    {
        [DllImport(KERNEL32, ExactSpelling = true)]
        public static extern IntPtr GetCurrentProcess();

        [DllImport(ADVAPI32, ExactSpelling = true, SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport(ADVAPI32, SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport(ADVAPI32, ExactSpelling = true, SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport(USER32, ExactSpelling = true, SetLastError = true)]
        public static extern bool ExitWindowsEx(int flg, uint rea);
    }
}
