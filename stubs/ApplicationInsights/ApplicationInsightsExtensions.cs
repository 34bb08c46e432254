// Stand-in for Microsoft.ApplicationInsights.AspNetCore, the cloud telemetry service, whose package
// does not restore for net48 here. It only lets Program's UseApplicationInsights() call run: no telemetry is sent.
namespace Microsoft.AspNetCore.Hosting
{
    /// <summary>
    /// Stand-in for the Application Insights extension of the web host builder.
    /// </summary>
    public static class ApplicationInsightsExtensions
    {
        /// <summary>
        /// Returns the builder unchanged: telemetry is not collected.
        /// </summary>
        /// <param name="webHostBuilder">The web host builder.</param>
        /// <returns>The same builder.</returns>
        public static IWebHostBuilder UseApplicationInsights(this IWebHostBuilder webHostBuilder)
        {
            return webHostBuilder;
        }
    }
}
