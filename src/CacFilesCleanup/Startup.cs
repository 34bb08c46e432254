/*
 * Configures the ASP.NET Core host. ConfigureServices binds the CustomConfig section and registers
 * MVC. Configure serves static files and MVC, and adds the developer exception page and browser
 * link only in Development.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CacFilesCleanup
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public static void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseBrowserLink();
            }
            app.UseStaticFiles();
            app.UseMvc();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            this.BuildConfig();
            services.AddMvc();
        }

        private void BuildConfig()
        {
            // Binds onto a new instance that is not kept; the cleanup code reads its settings
            // through CustomConfig's static properties.
            Configuration.GetSection("CustomConfig").Bind(new CustomConfig());
        }
    }
}
