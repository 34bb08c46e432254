using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CacFilesCleanup.Tests
{
    public class LogTests
    {
        [Fact]
        public void FileLogWritesEachLevelWithContext()
        {
            string folder = TestDatabase.NewFolder() + Path.DirectorySeparatorChar;
            var log = new Log(folder, "file");

            log.Message("plain message");
            log.Transaction("transaction message", "p1", "c1", "i1", "corr1");
            log.Warning("warning message", "p2", "c2", "i2", "corr2");
            log.Exception("exception message", "at Cleanup()", "p3", "c3", "i3", "corr3");

            string text = TestDatabase.LogFile(folder, "file");
            Assert.Matches(@"\nInfo\t[^\t\n]+\t\t\t\tplain message\n", text);
            Assert.Matches(@"\nInfo\t[^\t\n]+\tc1\ti1\tp1\ttransaction message\n", text);
            Assert.Matches(@"\nWarn\t[^\t\n]+\tc2\ti2\tp2\twarning message\n", text);
            Assert.Matches(@"\nError\t[^\t\n]+\tc3\ti3\tp3\texception message\nat Cleanup\(\)", text);
        }

        [Fact]
        public void DatabaseLogInsertsTransactionRow()
        {
            var log = new Log(TestDatabase.ConnectionString);

            log.Transaction("database transaction", "p4", "c4", "i4", "corr4");

            Assert.Matches(@"(^|\n)corr4\tc4\ti4\tp4\t[^\t\n]*\tInfo\tdatabase transaction\t", TestDatabase.Rows());
        }

        [Fact]
        public void FileAndDatabaseLogStripStackTraceLineBreaks()
        {
            string folder = TestDatabase.NewFolder() + Path.DirectorySeparatorChar;
            var log = new Log(folder, "both", TestDatabase.ConnectionString);

            log.Exception("both exception", "  at A()\r\n\tat B()\n", "p5", "c5", "i5", "corr5");

            Assert.Matches(@"\nError\t[^\t\n]+\tc5\ti5\tp5\tboth exception\n  at A\(\)at B\(\)", TestDatabase.LogFile(folder, "both"));
            Assert.Matches(@"(^|\n)corr5\tc5\ti5\tp5\t[^\t\n]*\tError\tboth exception\t[^\t\n]*\t  at A\(\)at B\(\)\n", TestDatabase.Rows());
        }
    }
}
