namespace IXVEVO.Vision.Utils.Logging
{
    public class Logger
    {
        /// <summary>
        /// Base codes of the log levels, as the callers pass them: Dbg3 800000, Normal 500000,
        /// Warn 600000, Error 900000.
        /// </summary>
        public enum LogError
        {
            Normal = 800000,
            Error_Details = 500000,
            Unexpected_Input = 600000,
            Source_Code_Error = 900000
        }
    }
}
