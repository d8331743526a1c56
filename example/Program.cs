/*
 * Starts the example: a default host with the library's Graylog logging and Startup as web
 * startup, run until shutdown.
 */
using Telvenor.Helper.LogManagement;

namespace Example;

public class Program
{
    public static void Main(string[] args)
    {
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureLoggingGraylog()
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
}
