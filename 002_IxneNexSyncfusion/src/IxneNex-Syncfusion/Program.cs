/*
 * Builds and starts the web host. It refuses to start when the sidecar key check fails, registers
 * MVC controllers with a global exception filter, an open CORS policy, gzip compression and
 * Swagger, then registers the Syncfusion license. It orders the middleware so that CORS runs
 * before the shared-key gate, followed by authorization and compression. It finally binds Kestrel
 * to the injected PORT when one is set.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.AspNetCore.ResponseCompression;
using ValreDor.Filters;
using ValreDor.Helpers;
using Syncfusion.Licensing;


namespace ValreDor;

public class Program
{
    public static void Main(string[] args)
    {
        var MyAllowSpecificOrigins = "AllowAllOrigins"; //name of the custom origins policy being defined

        var builder = WebApplication.CreateBuilder(args);

        var sidecarKey = builder.Configuration.GetValue<string>(SidecarKeyMiddleware.ConfigKey) ?? string.Empty;
        // This check runs before any service is registered, so a host without the key fails at
        // startup instead of serving requests; the message is written to stderr as well as thrown.
        if (SidecarKeyMiddleware.MustRefuseToStart(sidecarKey, Environment.GetEnvironmentVariable("SIDECAR_BIND_HOST"), builder.Environment.IsDevelopment()))
        {
            const string missingKeyMessage = "SIDECAR_KEY is not set. Outside Development this service listens on every interface and must not run without the key: set SIDECAR_KEY (Cloud Run: deploy-test.ps1 / deploy-prod.ps1 take it from env-test / env-production),or SIDECAR_BIND_HOST=127.0.0.1 for a local-only sidecar.";
            Console.Error.WriteLine("FATAL: " + missingKeyMessage);
            throw new InvalidOperationException(missingKeyMessage);
        }

        builder.Services.AddAuthorization();

        builder.Services.AddControllers(options =>
        {
            // Registered as an MVC filter, it applies to every controller action but not to
            // minimal endpoints such as /alive.
            options.Filters.Add<ApiExceptionFilter>();
        });

        builder.Services.AddMemoryCache();

        //allows for cross-origin requests by defining a policy that permits any origin, method, and header
        //will be applied via app.UseCors(MyAllowSpecificOrigins)
        builder.Services.AddCors(options =>
        {
            options.AddPolicy(name: MyAllowSpecificOrigins,
                                  policy =>
                                  {
                                      policy.AllowAnyOrigin()
                                            .AllowAnyMethod()
                                            .AllowAnyHeader();
                                  });
        });

        // Response GZip compression.
        builder.Services.Configure<GzipCompressionProviderOptions>(options =>
        {
            options.Level = CompressionLevel.Optimal;
        });

        builder.Services.AddResponseCompression(options =>
        {
            options.Providers.Add<GzipCompressionProvider>();
            options.EnableForHttps = true; // enable GZip for HTTPS connection too
        });

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        // A missing license key throws here, after Build but before Run, so the app never starts
        // listening.
        SyncfusionLicenseProvider.RegisterLicense(builder.Configuration.GetValue<string>("SyncfusionLicenseKey") ?? throw new InvalidOperationException("Syncfusion license key is not set in environment variables.")); //Register

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        else
        {
            app.UseHsts();
        }

        // HTTPS redirection is enabled only in Development, while HSTS applies only outside it.
        if (app.Environment.IsDevelopment())
        {
            app.UseHttpsRedirection();
        }

        // CORS runs ahead of the key middleware, so a preflight OPTIONS request is answered by the
        // CORS middleware and never reaches the key check.
        app.UseCors(MyAllowSpecificOrigins);

        //shared-secret gate: registered BEFORE the authorization middleware.
        app.UseMiddleware<SidecarKeyMiddleware>(sidecarKey);

        app.UseAuthorization();
        app.UseResponseCompression();

        app.MapGet("/alive", () => "IxneNex Syncfusion API is running");

        app.MapControllers();

        // Cloud Run (and most container hosts) inject PORT; Kestrel must listen on it.
        var portStr = Environment.GetEnvironmentVariable("PORT");
        // Without PORT, no URL is added and Kestrel keeps its configured default addresses.
        if (!string.IsNullOrEmpty(portStr))
        {
            var appListenHost = Environment.GetEnvironmentVariable("SIDECAR_BIND_HOST");
            if (string.IsNullOrEmpty(appListenHost))
            {
                appListenHost = "0.0.0.0";
            }

            app.Urls.Add($"http://{appListenHost}:{portStr}");
        }

        app.Run();
    }
}
