namespace IXVEVO.Vision.Utils.Logging
{
    /// <summary>
    /// Writes the component's log lines; Error, Warn and Notify also reach the caller through
    /// EventSender.
    /// </summary>
    public interface ILogger
    {
        LoggerEventSvc EventSender { get; }

        void Dbg2(int code, string message, int x = 0);
        void Dbg3(int code, string message, int x = 0);
        void Normal(int code, string message, int x = 0);
        void Warn(int code, string message, int x = 0);
        void Error(int code, string message, int x = 0);
        void Notify(int code, string message, int x = 0);
    }
}
