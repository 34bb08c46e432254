using System.Threading.Tasks;

namespace CacFilesCleanup
{
    /// <summary>
    /// Lets cleanup run without the service timer. A false result means the error was already
    /// logged.
    /// </summary>
    public interface ICleanupService
    {
        /// <summary>
        /// Get CAC files for deletion
        /// </summary>
        /// <returns></returns>
        Task<bool> GetCACFilesForDeletion();
    }
}
