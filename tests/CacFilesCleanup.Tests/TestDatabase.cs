using System;
using System.IO;

namespace CacFilesCleanup.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once for all tests, and temporary folders.
    /// </summary>
    internal static class TestDatabase
    {
        internal static readonly string Folder = NewFolder();

        internal static readonly string ConnectionString = $"Server=127.0.0.1,{new SqlServerStandIn(Folder).Start(0)};Database=CacIntegration;User Id=cac;Password=cac;Encrypt=False";

        /// <summary>
        /// The rows that calls of CacIntegrationLog_Insert left.
        /// </summary>
        internal static string Rows()
        {
            return File.ReadAllText(Path.Combine(Folder, "CacIntegrationLog_Insert.tsv"));
        }

        /// <summary>
        /// Today's TSV log file of the given folder and name.
        /// </summary>
        internal static string LogFile(string filePath, string fileName)
        {
            return File.ReadAllText($"{filePath}{fileName}_{DateTime.Now:yyyy-MM-dd}.tsv");
        }

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
