namespace IXVEVO.Vision.Utils.FWFlash
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.IO;
    using IXVEVO.Vision.Utils.Logging;
	
    internal class Global
    {
        #region Class Variables
        private static ILogger LogOut = null;
        #endregion
        #region Properties
        public static ILogger Log
        {
            get
            {
                return LogOut;
            }
        }
        #endregion
        
        #region Constructors/Destructors
        /// <summary>
        /// The static constructor runs once, on first use of Global, so startup details are logged
        /// once per process.
        /// </summary>
        static Global()
        {
            LogOut = new LoggerEngine("IXVEVO.Vision.Utils.FWFlash");
            InitializeLogging();
            LogStartupInfo();
        }
        #endregion // Constructors/Destructors

        #region private methods
        private static void InitializeLogging()
        {
            LogOut.Dbg3(800000, "Entering InitializeLogging", 0);
            LogOut.Normal(711112, "IXVEVO Firmware Installer", 0);
        }
        #endregion // private methods

        /// <summary>
        /// Efficiently log exception associated data to relieve call sites.
        /// </summary>
        /// <param name="ex">The exception to be logged.</param>
        public static void LogException(Exception ex)
        {
            // StackTrace is null for an exception that was never thrown. Source is null, and frame
            // 0 has no method, when the exception comes from a runtime wrapper (as under Mono, for
            // a module that cannot load), so those two are read null-safe.
            LogOut.Error(891111, "Exception: " + ex.Message.Trim(), 0);
            LogOut.Dbg2(891111, "Source: " + ex.Source?.Trim(), 0);
            LogOut.Dbg2(891111, "Stack Trace: " + ex.StackTrace.Trim(), 0);
            // Frame 0 of the exception's trace is the method that threw, and line and column are
            // only known when symbol files are present.
            StackTrace st = new StackTrace(ex, true);
            LogOut.Dbg2(891111, "Method: " + st.GetFrame(0).GetMethod()?.ReflectedType.FullName, 0);
            LogOut.Dbg2(891111, "Line: " + st.GetFrame(0).GetFileLineNumber().ToString(), 0);
            LogOut.Dbg2(891111, "Col: " + st.GetFrame(0).GetFileColumnNumber().ToString(), 0);
        }

        private static void LogStartupInfo()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            // < ensure clarity in logging.
            LogOut.Normal(711112, "---------------------------------------------------------------------------------------------------", 0);

            // Location is empty for an assembly loaded from bytes, and GetVersionInfo and FileInfo
            // then throw during static initialisation.
            LogOut.Normal(711112, "Assembly Location  : " + currentAssembly.Location, 0);
            LogOut.Normal(711112, "Assembly Version   : " + currentAssembly.GetName().Version, 0);
            LogOut.Normal(711112, "File Version       : " + FileVersionInfo.GetVersionInfo(currentAssembly.Location).FileVersion, 0);
            LogOut.Normal(711112, "Assembly Timestamp : " + new FileInfo(currentAssembly.Location).LastWriteTime, 0);

            // < ensure clarity in logging.
            LogOut.Normal(711112, "---------------------------------------------------------------------------------------------------", 0);
        }
        
    }
}
