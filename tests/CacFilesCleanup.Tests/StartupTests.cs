using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace CacFilesCleanup.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ConsoleStartBindsCustomConfig()
        {
            var args = new[] { "--CustomConfig:FileWatchingLocation=/watched", "--CustomConfig:FileExpiryDays=12" };

            WebHost.CreateDefaultBuilder(args).UseStartup<Startup>().Build();

            Assert.Equal("/watched", CustomConfig.FileWatchingLocation);
            Assert.Equal(12, CustomConfig.FileExpiryDays);
        }
    }
}
