/*
 * ASP.NET Core startup for the web host. It registers logging, a CORS policy, MVC and SignalR with
 * the Newtonsoft JSON protocol, then builds the request pipeline that serves metrics and static
 * files and maps each hub to its URL path.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Prometheus;
using RenvoLin.SignalR.ChannelRing;
using RenvoLin.SignalR.Config;
using RenvoLin.SignalR.ExtremeSwitch;
using RenvoLin.SignalR.IpAddress;
using RenvoLin.SignalR.Panel;
using RenvoLin.SignalR.Program;
using RenvoLin.SignalR.Sources;
using SyreNia.SignalR.Help;

namespace RenvoLin.SignalR
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Removes the default logging providers and keeps only the debug provider, with the
            // Default, Microsoft and hosting lifetime categories limited to warnings and above.
            services.AddLogging(config =>
            {
                config.ClearProviders();
                config.AddFilter("Default", LogLevel.Warning); // Application
                config.AddFilter("Microsoft", LogLevel.Warning);
                config.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Warning);
                config.AddDebug();
            });

            services.AddCors(options =>
            {
                // Origins come from the CorsOrigins configuration array; when that section is
                // absent, the empty array allows no cross-origin callers. Credentials are allowed,
                // which ASP.NET Core permits only with named origins, not with any origin.
                options.AddPolicy("CorsPolicy",

                    builder => builder.AllowAnyHeader()
                        .AllowAnyMethod()
                        .WithOrigins(Configuration.GetSection("CorsOrigins").Get<string[]>() ?? new string[0])
                        .AllowCredentials());
            });
            services.AddMvc(options => options.EnableEndpointRouting = false);
            // Hub payloads are serialized with Newtonsoft.Json, the same library that produces the
            // JToken values the hubs return.
            services.AddSignalR().AddNewtonsoftJsonProtocol();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
       

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Exposes the Prometheus scrape endpoint, at /metrics by default, ahead of the file
            // middleware.
            app.UseMetricServer();
            // UseDefaultFiles must come before UseStaticFiles: it rewrites a folder request such
            // as / to its default file, which the static file middleware then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.UseCors("CorsPolicy");

            app.UseMvc();
            // Each hub is reachable at its own path; for example, a client connecting to /sources
            // talks to SourceConfig.
            app.UseRouting().UseEndpoints(options =>
            {
                options.MapHub<Version>("/version");
                options.MapHub<SignalR.ChannelRing.ChannelRing>("/channelring");
                options.MapHub<SignalR.Config.Config>("/config");
                options.MapHub<SignalR.ExtremeSwitch.SwitchControl>("/switch");
                options.MapHub<SyreNia.SignalR.Help.Help>("/help");
                options.MapHub<SignalR.IpAddress.Ipaddresses>("/ipaddresses");
                options.MapHub<PanelHub>("/panel");
                options.MapHub<SignalR.Program.Program>("/program");
                options.MapHub<SourceConfig>("/sources");
            });
        }
    }
}
