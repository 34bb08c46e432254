/*
 * Runs as a Windows service that deletes aged files and empty folders on a schedule. OnStart
 * creates a repeating timer, and each tick that falls in the configured hour starts two background
 * tasks: one cleans the watched location and one cleans five log folders. Both go through
 * RunCleanup. It deletes every file in the tree whose age in days reaches the expiry setting, then
 * prunes empty, aged sub-directories of the watched location. Failures are logged through the Log
 * instance rather than thrown back to the timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;

namespace CacFilesCleanup
{
    public class CleanupService : ServiceBase, ICleanupService
    {
        /// <summary>
        /// Static, and replaced by a new timer each time OnStart runs.
        /// </summary>
        private static Timer fileDeleteTimer;
        private Log log;
        public CleanupService()
        {
            // Reads CustomConfig, so the settings must be bound before this object is created;
            // Program builds the host, which binds them, before constructing the service.
            log = new Log(CustomConfig.LogFilePath, CustomConfig.LogFileName, CustomConfig.DatabaseConnection);
            log.Message(ServiceMessages.InitializeService);
        }

        /// <summary>
        /// Shaped as a System.IO error handler: logs the exception carried by the event args, and
        /// if that throws, logs the second exception instead.
        /// </summary>
        public void OnError(object sender, ErrorEventArgs e)
        {
            try
            {
                Exception ex = e.GetException();
                log.Exception(ex.Message, ex.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                log.Exception(ex.Message, ex.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Get CAC Files for deletion
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetCACFilesForDeletion()
        {
            try
            {
                // Start Cleanup
                await RunCleanup(CustomConfig.FileWatchingLocation).ConfigureAwait(false);
                // True only when the whole run finishes; an exception that escapes RunCleanup,
                // such as a missing directory, is logged and gives false.
                return true;
            }
            catch (Exception e)
            {
                log.Exception(e.Message, e.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
                return false;
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                log.Message(ServiceMessages.ServiceStart);
                base.OnStart(args);
                // A failure here is logged and not rethrown, so the service still reports as
                // started.
                SetFileDeletionTimer();
            }
            catch (Exception e)
            {
                log.Exception(e.Message, e.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

        protected override void OnStop()
        {
            try
            {
                log.Message(ServiceMessages.ServiceStop);
                base.OnStop();
            }
            catch (Exception e)
            {
                log.Exception(e.Message, e.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Directory pruning always starts at the watched location, whatever path was scanned, so
        /// each log-folder run also prunes it.
        /// </summary>
        private async Task RunCleanup(string path)
        {
            // Ages are measured from midnight today, not from the current time.
            DateTime currentDate = DateTime.Now.Date;
            int ageInDays = 0;
            string lastModifiedDateString = string.Empty;
            string currentDateString = string.Empty;

            // For each file in directory, check file older than the expiry days, and delete file
            foreach (var file in Directory.GetFiles(path, "*.*", SearchOption.AllDirectories))
            {
                var lastModifiedDate = File.GetLastWriteTime(file);
                // Convert.ToInt16 rounds to the nearest whole day. A file written yesterday at
                // 10:00 is 0.58 days before midnight and counts as 1; one written at 20:00 counts
                // as 0. Future write times give negative ages. A gap beyond the Int16 range throws
                // OverflowException, which ends this run.
                ageInDays = Convert.ToInt16((currentDate - lastModifiedDate).TotalDays);
                lastModifiedDateString = lastModifiedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                currentDateString = currentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // With FileExpiryDays set to 0, every file with a non-negative age is deleted.
                if (ageInDays >= CustomConfig.FileExpiryDays)
                {
                    await DeleteFile(file).ConfigureAwait(false);
                    log.Message($"File Last Modified Date: {lastModifiedDateString}, File Deletion Date: {currentDateString}, File: {file}, Expiry Days {ageInDays}.");
                }
            }
            // For each empty sub-directory of the watched location, check directory older than the expiry days, and delete it
            await DeleteEmptyDirectory(CustomConfig.FileWatchingLocation).ConfigureAwait(false);
        }
        private void SetFileDeletionTimer()
        {
            fileDeleteTimer = new Timer(CustomConfig.FileDeletionTimerInterval);
            fileDeleteTimer.Elapsed += new ElapsedEventHandler(OnFileDeletionTimerElapsed);
            // Repeats every FileDeletionTimerInterval milliseconds until the timer is disabled.
            fileDeleteTimer.AutoReset = true;
            fileDeleteTimer.Enabled = true;
        }

        private void OnFileDeletionTimerElapsed(object source, ElapsedEventArgs e)
        {
            // The local hour is compared on every tick. An interval shorter than an hour gives
            // several runs within that hour, and a longer one can miss the hour on some days. The
            // two tasks are not awaited, so they run alongside each other and alongside later
            // ticks.
            if (DateTime.Now.Hour == CustomConfig.FileDeletionHour)
            {
                // Cac Files
                Task.Run(async () =>
                {
                    return await GetCACFilesForDeletion().ConfigureAwait(false);
                });
                // Log Files
                Task.Run(async () =>
                {
                    await GetLogFilesForDeletion().ConfigureAwait(false);
                });
            }
        }
        /// <summary>
        /// Folders are cleaned one after another. RunLogCleanup logs each folder's failure
        /// separately, so one missing folder does not stop the others.
        /// </summary>
        private async Task GetLogFilesForDeletion()
        {
            await RunLogCleanup(CustomConfig.LogFilePath).ConfigureAwait(false);
            await RunLogCleanup(CustomConfig.MessageProcessorLogPath).ConfigureAwait(false);
            await RunLogCleanup(CustomConfig.BatchFileProcessorLogPath).ConfigureAwait(false);
            await RunLogCleanup(CustomConfig.ResultProcessorLogPath).ConfigureAwait(false);
            await RunLogCleanup(CustomConfig.FileManagerLogPath).ConfigureAwait(false);
        }
        private async Task RunLogCleanup(string path)
        {
            try
            {
                await RunCleanup(path).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                log.Exception(e.Message, e.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }
        /// <summary>
        /// Recursive and depth-first; only descendants of startLocation are candidates, never
        /// startLocation itself.
        /// </summary>
        private async Task DeleteEmptyDirectory(string startLocation)
        {
            DateTime currentDate = DateTime.Now.Date;
            int ageInDays = 0;

            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                // The age is read before the children are processed, so changes caused by deleting
                // those children do not affect the age used in this pass.
                var lastModifiedDate = Directory.GetLastWriteTime(directory);
                ageInDays = Convert.ToInt16((currentDate - lastModifiedDate).TotalDays);

                // Children go first, so a directory emptied by their removal is seen as empty in
                // the check below.
                await DeleteEmptyDirectory(directory).ConfigureAwait(false);
                if (Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                {
                    try
                    {
                        if (ageInDays >= CustomConfig.FileExpiryDays)
                        {
                            // Non-recursive delete; a failure such as an access error is caught
                            // below and the loop continues.
                            Directory.Delete(directory, false);
                            log.Message($"Directory Deleted :{directory}");
                        }
                    }
                    catch (Exception e)
                    {
                        log.Exception(e.Message, e.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
                    }
                }
            }
            // No real asynchronous work is done; the method completes synchronously.
            await Task.CompletedTask.ConfigureAwait(false);
        }

        private async Task DeleteFile(string file)
        {
            try
            {
                // A locked or inaccessible file is logged, and the caller's loop goes on to the
                // next file.
                File.Delete(file);
                await Task.CompletedTask.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                log.Exception(e.Message, e.StackTrace, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

    }
}
