/*
 * Holds four non-negative version parts, checked in the constructor. Every operator and Equals go
 * through the private Compare, and GetHashCode goes through ToString, so equality, ordering and
 * hashing agree.
 */
using System;

namespace IXVEVO.Vision.Utils.FWFlash
{
    /// <summary>
    /// A four part firmware version compared by value, part by part from Major to Revision.
    /// </summary>
    public class FirmwareVersion
    {
        public FirmwareVersion(int major, int minor, int build, int revision)
        {
            // Zero is allowed; only negative parts are rejected.
            if (major < 0 || minor < 0 || build < 0 || revision < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("Version parts must not be negative: {0}.{1}.{2}.{3}", major, minor, build, revision));
            }
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Build { get; private set; }
        public int Revision { get; private set; }

        #region Comparison
        /// <summary>
        /// Orders two versions; a null version comes before any other.
        /// </summary>
        private static int Compare(FirmwareVersion a, FirmwareVersion b)
        {
            // Two null references compare equal, so (v == null) is true only for a null v.
            if (ReferenceEquals(a, b)) return 0;
            if (ReferenceEquals(a, null)) return -1;
            if (ReferenceEquals(b, null)) return 1;
            if (a.Major != b.Major) return a.Major.CompareTo(b.Major);
            if (a.Minor != b.Minor) return a.Minor.CompareTo(b.Minor);
            if (a.Build != b.Build) return a.Build.CompareTo(b.Build);
            return a.Revision.CompareTo(b.Revision);
        }

        public static bool operator ==(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) == 0;
        }

        public static bool operator !=(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) != 0;
        }

        public static bool operator <(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >(FirmwareVersion a, FirmwareVersion b)
        {
            return Compare(a, b) > 0;
        }

        public override bool Equals(object obj)
        {
            // An obj of another type becomes null through as and compares unequal, since this is
            // never null here.
            return Compare(this, obj as FirmwareVersion) == 0;
        }

        public override int GetHashCode()
        {
            // Equal versions print the same text, so hashing the text keeps hash codes consistent
            // with Equals.
            return ToString().GetHashCode();
        }
        #endregion Comparison

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
        }
    }
}
