/*
 * Starts the web host with Startup's services and pipeline. It appends environment variables as a
 * configuration source and sets the configuration base path to the content root.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace ListaWebApi
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>().ConfigureAppConfiguration((hostingContext, builder) =>
                    {
                        // Sources added here come after the default ones, so their values win for
                        // the same key.
                        builder
                            .AddEnvironmentVariables()
                            .SetBasePath(hostingContext.HostingEnvironment.ContentRootPath);
                    });
                });
    }
}
