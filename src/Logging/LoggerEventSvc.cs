/*
 * Raises five kinds of log event through one delegate type, whose arguments carry an integer code
 * and a message that are fixed at construction. Each On method invokes only its own event, with
 * this service as sender. Nothing happens when no handler is attached, and the handlers run in
 * turn on the calling thread before the method returns.
 */
using System;

namespace IXVEVO.Vision.Utils.Logging
{
    public delegate void LoggerEventHandler(object sender, LoggerEventArgs e);

    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(int code, string message)
        {
            Code = code;
            Message = message;
        }
        public int Code { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// Carries log events to whoever listens; each On method raises its event when it has
    /// subscribers.
    /// </summary>
    public class LoggerEventSvc
    {
        public event LoggerEventHandler Result;
        public event LoggerEventHandler Notify;
        public event LoggerEventHandler Error;
        public event LoggerEventHandler Warning;
        public event LoggerEventHandler PercentageUpdate;

        public void OnResult(LoggerEventArgs e)
        {
            // The ?. operator reads the event field once, so losing the last handler on another
            // thread between the null test and the call cannot throw.
            Result?.Invoke(this, e);
        }

        public void OnNotify(LoggerEventArgs e)
        {
            Notify?.Invoke(this, e);
        }

        public void OnError(LoggerEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        public void OnWarning(LoggerEventArgs e)
        {
            Warning?.Invoke(this, e);
        }

        public void OnPercentageUpdate(LoggerEventArgs e)
        {
            PercentageUpdate?.Invoke(this, e);
        }
    }
}
