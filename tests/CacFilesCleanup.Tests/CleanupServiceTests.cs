using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CacFilesCleanup.Tests
{
    public class CleanupServiceTests
    {
        private readonly string folder = TestDatabase.NewFolder();

        public CleanupServiceTests()
        {
            CustomConfig.LogFilePath = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName + Path.DirectorySeparatorChar;
            CustomConfig.LogFileName = "cleanup";
            CustomConfig.DatabaseConnection = TestDatabase.ConnectionString;
            CustomConfig.FileWatchingLocation = Directory.CreateDirectory(Path.Combine(folder, "watched")).FullName;
            CustomConfig.MessageProcessorLogPath = Directory.CreateDirectory(Path.Combine(folder, "message")).FullName;
            CustomConfig.BatchFileProcessorLogPath = Directory.CreateDirectory(Path.Combine(folder, "batch")).FullName;
            CustomConfig.ResultProcessorLogPath = Directory.CreateDirectory(Path.Combine(folder, "result")).FullName;
            CustomConfig.FileManagerLogPath = Directory.CreateDirectory(Path.Combine(folder, "manager")).FullName;
            CustomConfig.FileDeletionTimerInterval = 500;
            CustomConfig.FileExpiryDays = 10;
            CustomConfig.FileDeletionHour = (DateTime.Now.Hour + 1) % 24;
        }

        [Fact]
        public async Task DeletesExpiredFilesAndEmptyFolders()
        {
            string watched = CustomConfig.FileWatchingLocation;
            string oldFile = NewFile(Path.Combine(watched, "old.txt"), 20);
            string oldNestedFile = NewFile(Path.Combine(watched, "sub", "old.txt"), 20);
            string newFile = NewFile(Path.Combine(watched, "new.txt"), 0);
            string fullFolder = Path.GetDirectoryName(NewFile(Path.Combine(watched, "full", "new.txt"), 0));
            string newEmptyFolder = Directory.CreateDirectory(Path.Combine(watched, "newEmpty")).FullName;
            string oldEmptyFolder = Directory.CreateDirectory(Path.Combine(watched, "oldEmpty")).FullName;
            Directory.SetLastWriteTime(oldEmptyFolder, DateTime.Now.AddDays(-20));
            ICleanupService service = new CleanupService();

            Assert.True(await service.GetCACFilesForDeletion());

            Assert.False(File.Exists(oldFile));
            Assert.False(File.Exists(oldNestedFile));
            Assert.True(File.Exists(newFile));
            Assert.False(Directory.Exists(oldEmptyFolder));
            Assert.True(Directory.Exists(fullFolder));
            Assert.True(Directory.Exists(newEmptyFolder));
            string log = TestDatabase.LogFile(CustomConfig.LogFilePath, "cleanup");
            Assert.Contains($"File: {oldFile},", log);
            Assert.Contains($"File: {oldNestedFile},", log);
            Assert.Contains($"Directory Deleted :{oldEmptyFolder}", log);
            Assert.Contains($"File: {oldFile},", TestDatabase.Rows());
        }

        [Fact]
        public async Task MissingWatchedFolderReturnsFalseAndLogsException()
        {
            CustomConfig.FileWatchingLocation = Path.Combine(folder, "missing");
            ICleanupService service = new CleanupService();

            Assert.False(await service.GetCACFilesForDeletion());

            Assert.Matches(@"\nError\t[^\n]*missing", TestDatabase.LogFile(CustomConfig.LogFilePath, "cleanup"));
        }

        [Fact]
        public void TimerCleansOnlyInDeletionHour()
        {
            var files = new[]
            {
                CustomConfig.FileWatchingLocation, CustomConfig.LogFilePath, CustomConfig.MessageProcessorLogPath,
                CustomConfig.BatchFileProcessorLogPath, CustomConfig.ResultProcessorLogPath, CustomConfig.FileManagerLogPath,
            }.Select(path => NewFile(Path.Combine(path, "old.log"), 20)).ToArray();
            var service = new StartableCleanupService();
            try
            {
                service.RunOnStart();
                Thread.Sleep(2000);
                Assert.All(files, file => Assert.True(File.Exists(file)));

                CustomConfig.FileDeletionHour = DateTime.Now.Hour;
                for (int wait = 0; wait < 100 && files.Any(File.Exists); wait++)
                {
                    Thread.Sleep(100);
                }
                Assert.All(files, file => Assert.False(File.Exists(file)));
            }
            finally
            {
                CustomConfig.FileDeletionHour = (DateTime.Now.Hour + 1) % 24;
            }

            service.RunOnStop();
            Assert.Matches(@"\nInfo\t[^\n]*\tservice is stopping\.\.\.\n", TestDatabase.LogFile(CustomConfig.LogFilePath, "cleanup"));
        }

        [Fact]
        public void TimerGoesOnPastMissingLogFolderAndLogsException()
        {
            CustomConfig.MessageProcessorLogPath = Path.Combine(folder, "missing");
            string lastFolderFile = NewFile(Path.Combine(CustomConfig.FileManagerLogPath, "old.log"), 20);
            var service = new StartableCleanupService();
            try
            {
                CustomConfig.FileDeletionHour = DateTime.Now.Hour;
                service.RunOnStart();
                for (int wait = 0; wait < 100 && File.Exists(lastFolderFile); wait++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                CustomConfig.FileDeletionHour = (DateTime.Now.Hour + 1) % 24;
            }

            Assert.False(File.Exists(lastFolderFile));
            Assert.Matches(@"\nError\t[^\n]*missing", TestDatabase.LogFile(CustomConfig.LogFilePath, "cleanup"));
        }

        [Fact]
        public void OnErrorLogsException()
        {
            var service = new CleanupService();

            service.OnError(this, new ErrorEventArgs(new IOException("watcher buffer overflow")));

            Assert.Matches(@"\nError\t[^\n]*\twatcher buffer overflow\n", TestDatabase.LogFile(CustomConfig.LogFilePath, "cleanup"));
        }

        private static string NewFile(string path, int daysOld)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "content");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        private class StartableCleanupService : CleanupService
        {
            public void RunOnStart()
            {
                OnStart(new string[0]);
            }

            public void RunOnStop()
            {
                OnStop();
            }
        }
    }
}
