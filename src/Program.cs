/*
 * Process entry point that builds the generic host with web defaults and runs it, with Startup
 * configuring services and the request pipeline.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace test
{
    public class Program
    {
        public static void Main(string[] args)
        {
           
            // Run blocks until the host shuts down.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }
}
