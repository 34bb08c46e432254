using NLog;

namespace CacFilesCleanup
{

    /// <summary>
    /// Custom logger method.
    /// This class and the virtual method are used to mock the logger.
    /// </summary>
    public class CustomLogger : Logger
    {
        /// <summary>
        /// Prepare the parameter to pass down as diagnostic context to logger.
        /// </summary>
        /// <param name="name">Naming the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public virtual void SetValue(string name, string value)
        {
            // NLog MDC values belong to the calling thread and persist until overwritten; Log
            // resets every key before each write.
            NLog.MappedDiagnosticsContext.Set(name, value);
        }
    }

}
