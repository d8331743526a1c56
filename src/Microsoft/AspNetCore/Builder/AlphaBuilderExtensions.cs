/*
 * Adds AlphaMiddleware to the ASP.NET Core pipeline under the UseSwaggerUI name. The options are
 * either passed in directly or read from configuration and then adjusted by an optional callback.
 */
using Telvenor.Helper.Middleware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Microsoft.AspNetCore.Builder;

public static class AlphaBuilderExtensions
{
    public static IApplicationBuilder UseSwaggerUI(
    this IApplicationBuilder app,
    AlphaBuilderOptions options)
        => app.UseMiddleware<AlphaMiddleware>(options);

    /// <summary>
    /// IOptionsSnapshot is scoped, so it is resolved inside a temporary scope. The setup callback
    /// changes that same instance before the scope is disposed.
    /// </summary>
    public static IApplicationBuilder UseSwaggerUI(
      this IApplicationBuilder app,
      Action<AlphaBuilderOptions>? setupAction = null)
    {
        AlphaBuilderOptions options;

        using (var scope = app.ApplicationServices.CreateScope())
        {
            options = scope.ServiceProvider
                .GetRequiredService<IOptionsSnapshot<AlphaBuilderOptions>>()
                .Value;

            setupAction?.Invoke(options);
        }

        // When configuration supplied no option URLs, a single entry named Options pointing at
        // v1/Options is filled in before delegating to the overload that takes explicit options.
        if (options.ConfigObject.OptionUrls == null)
        {
            options.ConfigObject.OptionUrls = new[]
            {
                new UrlDescriptor
                {
                    Name = "Options",
                    Url = "v1/Options"
                }
            };
        }

        return app.UseSwaggerUI(options);
    }

}
