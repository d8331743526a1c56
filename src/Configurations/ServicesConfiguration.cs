/*
 * These extension methods set up a service host in two phases. AddTelvenorBase registers services:
 * the database context, the NoSQL store, CORS, data protection, controllers, Swagger, and
 * optionally gRPC and Zipkin tracing. UseTelvenorBase then builds the request pipeline that uses
 * them. AddCORS registers a CORS policy that UseTelvenorBase applies by the same enum-derived
 * name. Bearer validation comes from AddJWT, which AddTelvenorBase does not call, so a host must
 * call it separately. Flags such as LogError, Log and Zipkin:Active parse with a "false" fallback,
 * so a missing or non-boolean value turns the feature off.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi.Models;
using Telvenor.Helper.Attribute.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ConfigurationModel;
using Telvenor.Helper.Enums;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Telvenor.Helper.ServiceDiscovery;
using Telvenor.Helper.Middleware;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using zipkin4net;
using zipkin4net.Middleware;
using zipkin4net.Tracers.Zipkin;
using zipkin4net.Transport.Http;
using Telvenor.Helper.Filters;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Telvenor.Helper.DistributedTracing;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Telvenor.Model.General;

namespace Telvenor.Helper.Configurations
{
    public static class ServicesConfiguration
    {
        /// <summary>
        /// TContext is registered as scoped against the MSSQLConnection connection string. apiName
        /// and modelName choose the XML documentation files that Swagger loads, and swaggerTitle is
        /// prefixed to the document's title and description.
        /// </summary>
        public static IServiceCollection AddTelvenorBase<TContext>(this IServiceCollection services, IConfiguration configuration, string apiName, string modelName, string swaggerTitle, bool setPropertyNamingPolicy = true, bool grpcEnable = false) where TContext : DbContext
        {
            if (grpcEnable)
                services.AddGrpc();

            // A missing key becomes "false". A value that isn't a boolean also leaves logerror
            // false, because TryParse sets its out value to false when it fails.
            bool.TryParse(configuration["LogError"] ?? "false", out var logerror);
            if (logerror)
            {
                // ErrorLoggingFilter is added as a global MVC filter only when LogError parses as
                // true.
                services.AddControllersWithViews(options =>
                {
                    options.Filters.Add(typeof(ErrorLoggingFilter));
                });
            }
            services.AddScoped<INoSqlService, NoSqlService>();
            var connection = configuration.GetConnectionString("MSSQLConnection");
            services.AddDbContext<TContext>(options =>
                options.UseSqlServer(connection), ServiceLifetime.Scoped);

            services.AddHealthChecks();

            services.AddHttpClientFactoryBaseAddress(configuration);
            // Passing an empty origin makes AddCORS register the global policy with any origin
            // allowed.
            services.AddCORS(ECorsPolicy.MaxyGlobalCorsPolicy, "");

            services.AddConsulConfig(configuration);

            // Data protection payloads are encrypted with AES-256-CBC and authenticated with
            // HMAC-SHA256.
            services.AddDataProtection().UseCryptographicAlgorithms(
                new AuthenticatedEncryptorConfiguration()
                {
                    EncryptionAlgorithm = EncryptionAlgorithm.AES_256_CBC,
                    ValidationAlgorithm = ValidationAlgorithm.HMACSHA256,
                });
            // A null naming policy makes System.Text.Json keep property names exactly as declared
            // instead of camel-casing them.
            if (setPropertyNamingPolicy)
            {
                services.AddControllers()
                    .AddJsonOptions(opts => opts.JsonSerializerOptions.PropertyNamingPolicy = null);
            }


            services.AddControllers();

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = swaggerTitle + " Servisleri", Version = "v1", Description = swaggerTitle + " işlemleri için kullanılan servisler" });
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    In = ParameterLocation.Header,
                    Description = "JWT Authorization header using the Bearer scheme. \r\n\r\n Enter 'Bearer' [space] and then your token in the text input below.\r\n\r\nExample: \"Bearer 12345abcdef\"",
                });
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                    {
                        {
                            new OpenApiSecurityScheme
                            {
                                Reference = new OpenApiReference
                                {
                                    Type = ReferenceType.SecurityScheme,
                                    Id = "Bearer",
                                },
                            },
                            Array.Empty<string>()
                        },
                    });
                // Each XML file is loaded only if it exists in the base directory, so a missing
                // file silently drops its descriptions from Swagger.
                var filePath = $"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}{apiName}.xml";
                if (File.Exists(filePath))
                {
                    c.IncludeXmlComments(filePath);
                }
                var modelFilePath = $"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}{modelName}.xml";
                if (File.Exists(modelFilePath))
                {
                    c.IncludeXmlComments(modelFilePath);
                }
                filePath = $"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}Telvenor.Data.xml";
                if (File.Exists(filePath))
                {
                    c.IncludeXmlComments(filePath);
                }
            });

            // Any exception while registering tracing is swallowed, so startup continues without
            // the Tracer client and IDistributedTracingService.
            try
            {
                bool.TryParse(configuration["Zipkin:Active"] ?? "false", out var zipkinactive);
                if (zipkinactive)
                {
                    // The named Tracer client's handler reports ApplicationIp as its service name.
                    services.AddHttpClient("Tracer").AddHttpMessageHandler(provider => TracingHandler.WithoutInnerHandler(serviceName: configuration["ApplicationIp"]));
                    services.AddTransient<IDistributedTracingService, DistributedTracingService>();
                }
            }
            catch (Exception) { }
            return services;
        }

        /// <summary>
        /// The pipeline order below matters. Routing comes before CORS, authentication and
        /// authorization so that they see the matched endpoint, and endpoints are mapped last. T is
        /// the gRPC service type mapped when grpcEnable is true.
        /// </summary>
        public static IApplicationBuilder UseTelvenorBase<T>(
            this IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, Microsoft.Extensions.Configuration.IConfiguration configuration, string swaggerTitle,
            ILoggerFactory loggerFactory = null, bool grpcEnable = false
        ) where T : class
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            try
            {
                bool.TryParse(configuration["Zipkin:Active"] ?? "false", out var zipkinactive);
                if (zipkinactive)
                {
                    // The tracer starts only when the host raises ApplicationStarted and stops on
                    // ApplicationStopped. Without a lifetime service, neither the tracer nor
                    // UseTracing is set up.
                    var lifetime = app.ApplicationServices.GetService<IHostApplicationLifetime>();
                    if (lifetime != null)
                    {
                        lifetime.ApplicationStarted.Register(() =>
                        {
                            // A sampling rate of 1.0 records a trace for every request.
                            TraceManager.SamplingRate = 1.0f;
                            var loggerTracer = new TracingLogger(loggerFactory, "zipkin4net");
                            var httpSender = new HttpZipkinSender(configuration["Zipkin:Url"], "application/json");
                            var tracer = new ZipkinTracer(httpSender, new JSONSpanSerializer());
                            TraceManager.RegisterTracer(tracer);
                            TraceManager.Start(loggerTracer);
                        });
                        lifetime.ApplicationStopped.Register(() => TraceManager.Stop());
                        app.UseTracing(configuration["ApplicationIp"]);
                    }
                }
            }
            catch (Exception) { }

            // Health checks registered by AddHealthChecks answer at this fixed path.
            app.UseHealthChecks("/api/v1/consulcheck");

            // Consul registration runs only in Production, and only when ConsulConfig:Active
            // parses as true. A missing key fails TryParse and skips it.
            if (env.IsProduction() && bool.TryParse(configuration["ConsulConfig:Active"], out var val) && val) app.UseConsul(configuration);

            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", swaggerTitle);
            });

            app.UseStaticFiles();

            app.UseRouting();
            app.UseMiddleware<AlphaMiddleware>();
            // CORS comes before authentication, so a preflight is answered without a token.
            app.UseCors(ECorsPolicy.MaxyGlobalCorsPolicy.ToString());

            app.UseAuthentication();

            app.UseAuthorization();


            bool.TryParse(configuration["Log"] ?? "false", out var log);
            if (log)
            {
                // Because this sits after authorization, requests refused there never reach the
                // logger.
                app.UseMiddleware<RequestLoggingMiddleware>();
            }
            if (grpcEnable)
                app.UseGrpcWeb();
            app.UseEndpoints(endpoints =>
            {
                // The gRPC service gets its own CORS policy allowing any origin, header and
                // method, separate from the named global policy.
                if (grpcEnable)
                    endpoints.MapGrpcService<T>().EnableGrpcWeb().RequireCors(cors => cors
                                .AllowAnyHeader()
                                .AllowAnyMethod()
                                .AllowAnyOrigin());

                endpoints.MapControllers();
            });
            return app;
        }

        /// <summary>
        /// Not called by AddTelvenorBase; a service must call it itself to get memory and response
        /// caching.
        /// </summary>
        public static IServiceCollection AddCaching(this IServiceCollection services)
        {
            services.AddMemoryCache();
            services.AddResponseCaching();
            return services;
        }

        public static IServiceCollection AddCORS(this IServiceCollection services, ECorsPolicy corsPolicy, string origin)
        {
            // AddTelvenorBase passes an empty origin, so its policy allows any origin. A non-empty
            // value, such as one site URL, restricts the policy to that origin. Both branches
            // allow any method and header.
            if (string.IsNullOrWhiteSpace(origin))
            {
                // Only MaxyGlobalCorsPolicy registers a policy; any other value leaves CORS
                // untouched. The policy name is the enum's ToString, which matches the name
                // UseCors applies in UseTelvenorBase.
                switch (corsPolicy)
                {
                    case ECorsPolicy.MaxyGlobalCorsPolicy:
                        services.AddCors(options =>
                        {
                            options.AddPolicy(corsPolicy.ToString(), builder =>
                                builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
                        });
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (corsPolicy)
                {
                    case ECorsPolicy.MaxyGlobalCorsPolicy:
                        services.AddCors(options =>
                        {
                            options.AddPolicy(corsPolicy.ToString(), builder =>
                                builder.WithOrigins(origin).AllowAnyMethod().AllowAnyHeader());
                        });
                        break;
                    default:
                        break;
                }
            }
            return services;
        }

        /// <summary>
        /// A non-empty key argument wins over TokensJwt:Key; when both are empty it throws.
        /// </summary>
        public static IServiceCollection AddJWT(this IServiceCollection services, IConfiguration configuration, string jwtSecretKeyBilgisi = "", string defaultAuthenticateScheme = "TelvenorGateWayKey")
        {
            // The configured key is used only when the argument is empty. A non-empty argument is
            // kept even if configuration also has a key.
            if (!string.IsNullOrEmpty(configuration["TokensJwt:Key"]) && string.IsNullOrEmpty(jwtSecretKeyBilgisi))
            {
                jwtSecretKeyBilgisi = configuration["TokensJwt:Key"];
            }
            if (string.IsNullOrEmpty(jwtSecretKeyBilgisi))
                throw new Exception($"{HelperErrorCodes.JWT_CONFIG_NOTFOUND}: AppSetting.json üzerinde TokensJwt:Key parametresi eklenmelidir");
            // The secret string's UTF-8 bytes form the symmetric key that checks token signatures.
            var symmetricSecurityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSecretKeyBilgisi));
            // Only the signature and lifetime decide acceptance. Issuer and audience checks are
            // off, so their values and localhost fallbacks reject nothing. A zero ClockSkew
            // rejects a token the moment it expires, and tokens without an expiry are refused.
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = symmetricSecurityKey,
                ValidateIssuer = false,//No need coz no matter where the token comes from.I just need token-key pair to validate requests to the specific resource
                ValidIssuer = configuration["TokensJwt:Issuer"] ?? "http://localhost:9097",
                ValidateAudience = false,
                ValidAudience = configuration["TokensJwt:Audience"] ?? "http://localhost:9097",
                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero,
                RequireExpirationTime = true
            };
            // The same name is used as the default authenticate scheme and as the JWT bearer
            // handler's scheme, so requests are authenticated by this handler by default.
            services.AddAuthentication(x => { x.DefaultAuthenticateScheme = defaultAuthenticateScheme; }).AddJwtBearer(defaultAuthenticateScheme, x => { x.RequireHttpsMetadata = false; x.TokenValidationParameters = tokenValidationParameters; });

            return services;
        }

        public static IServiceCollection AddHttpClientFactoryBaseAddress(this IServiceCollection services, IConfiguration configuration)
        {
            // The gateway host comes from the maxyserverip environment variable, not from
            // configuration, and the port is fixed at 9097.
            var maxyserverip = Environment.GetEnvironmentVariable("maxyserverip");
            // The client is registered under the name "Gateway", and its BaseAddress lambda runs
            // whenever such a client is created. If the variable is unset, the host part of the
            // address is empty.
            services.AddHttpClient(EHttpClientBaseAddress.Gateway.ToString(), c => { c.BaseAddress = new Uri($"http://{maxyserverip}:9097"); });
            return services;
        }
    }
}
