/*
 * Formats each call as one timestamped Trace line with the level and the component name given at
 * construction. Warn, Error and Notify also raise the matching event on one static LoggerEventSvc
 * shared by every instance. One subscription therefore hears warnings, errors and notifications
 * from all components.
 */
using System;
using System.Diagnostics;

namespace IXVEVO.Vision.Utils.Logging
{
    /// <summary>
    /// Writes one line a call through System.Diagnostics.Trace: time, level, component name, code
    /// and message. All engines share one EventSender, so the caller hears every component.
    /// </summary>
    public class LoggerEngine : ILogger
    {
        #region Class Variables
        /// <summary>
        /// Static and created once per process, so a handler attached through any engine's
        /// EventSender gets events from every engine for the life of the process.
        /// </summary>
        private static readonly LoggerEventSvc SharedEventSender = new LoggerEventSvc();
        private readonly string name;
        #endregion

        #region Constructors/Destructors
        public LoggerEngine(string name)
        {
            this.name = name;
        }
        #endregion

        #region Properties
        public LoggerEventSvc EventSender
        {
            get
            {
                return SharedEventSender;
            }
        }
        #endregion

        #region public methods
        public void Dbg2(int code, string message, int x = 0)
        {
            Write("Dbg2", code, message);
        }

        public void Dbg3(int code, string message, int x = 0)
        {
            Write("Dbg3", code, message);
        }

        public void Normal(int code, string message, int x = 0)
        {
            Write("Normal", code, message);
        }

        public void Warn(int code, string message, int x = 0)
        {
            Write("Warn", code, message);
            // The line is written before the event is raised, so it is in the trace even if a
            // handler fails.
            SharedEventSender.OnWarning(new LoggerEventArgs(code, message));
        }

        public void Error(int code, string message, int x = 0)
        {
            Write("Error", code, message);
            SharedEventSender.OnError(new LoggerEventArgs(code, message));
        }

        public void Notify(int code, string message, int x = 0)
        {
            Write("Notify", code, message);
            SharedEventSender.OnNotify(new LoggerEventArgs(code, message));
        }
        #endregion // public methods

        #region private methods
        private void Write(string level, int code, string message)
        {
            // DateTime.Now gives local time to the millisecond. Trace.WriteLine sends the line to
            // the configured trace listeners, and the call is compiled away when the TRACE symbol
            // is not defined.
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, level, this.name, code, message));
        }
        #endregion // private methods
    }
}
