namespace CacFilesCleanup
{
    /// <summary>
    /// Startup.BuildConfig binds the CustomConfig section against an instance of this class.
    /// LogFilePath is joined to LogFileName without a separator, FileDeletionTimerInterval is in
    /// milliseconds, FileDeletionHour is compared with the local hour (0 to 23), and FileExpiryDays
    /// is compared with &gt;=.
    /// </summary>
    public sealed class CustomConfig
    {

        /// <summary>
        /// Store log files path
        /// </summary>
        public static string LogFilePath { get; set; }

        /// <summary>
        /// Store log file name
        /// </summary>
        public static string LogFileName { get; set; }

        /// <summary>
        /// Database Connection for all teams
        /// </summary>
        public static string DatabaseConnection { get; set; }

        /// <summary>
        /// Where files have to be deleted
        /// </summary>
        public static string FileWatchingLocation { get; set; }

        /// <summary>
        /// Message Processor Log Path
        /// </summary>
        public static string MessageProcessorLogPath { get; set; }

        /// <summary>
        /// BatchFile Processor Log Path
        /// </summary>

        public static string BatchFileProcessorLogPath { get; set; }

        /// <summary>
        /// Result Processor log Path
        /// </summary>

        public static string ResultProcessorLogPath { get; set; }

        /// <summary>
        /// File manager log path
        /// </summary>
        public static string FileManagerLogPath { get; set; }

        /// <summary>
        /// How frequently timer should trigger
        /// </summary>
        public static int FileDeletionTimerInterval { get; set; }

        /// <summary>
        /// Expiry Days
        /// </summary>
        public static int FileExpiryDays { get; set; }

        /// <summary>
        /// File Deletion Hour
        /// </summary>
        public static int FileDeletionHour { get; set; }
    }
}
