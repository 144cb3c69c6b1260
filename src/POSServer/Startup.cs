/*
 * Configures the ASP.NET Core host. ConfigureServices registers CORS, the scales hosted service,
 * one TCP socket server, MVC with camelCase Newtonsoft JSON, and Swagger generation. Configure
 * then builds the request pipeline and starts that socket server in the background. The runtime
 * calls ConfigureServices before Configure, so the server created in one can be started in the
 * other through a shared field.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Sentry;
using Serilog;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Filters;
using POSServer.Swagger;
using System.Net.Sockets;
using POSServer.Controllers;
using POSServer.ScalesServer;
using POSServer.TcpSocketServer;

namespace POSServer
{
    internal class Startup
    {
        /// <summary>
        /// Created in ConfigureServices and registered as a singleton, so anything resolving
        /// TcpSocketServer gets the same instance that Configure starts.
        /// </summary>
        private TcpSocketServer.TcpSocketServer tcpSocketServer;

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        private readonly string _title = "Checkbox DeviceManager API";
        private readonly string _version = "v1";
        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
            {
                options.AllowSynchronousIO = true;
            });

            services.AddRouting(options => options.LowercaseUrls = true);

            services.AddCors(options =>
            {
                options.AddDefaultPolicy(builder =>
                {
                    builder.WithOrigins($"http://*:{Program.POSConfig.port}")
                           .AllowAnyOrigin()
                           .AllowAnyHeader()
                           .AllowAnyMethod();
                });
            });

            services.AddHostedService<ScalesService>();

            tcpSocketServer = new TcpSocketServer.TcpSocketServer("0.0.0.0", Program.POSConfig.TcpSocketPort, Program.devices);
            services.AddSingleton(tcpSocketServer);

            services.AddMvc(options =>
                            {
                                options.EnableEndpointRouting = true;
                                // int.MinValue is the lowest possible order, so this filter runs
                                // before any MVC filter with a higher order.
                                options.Filters.Add<ValidationFilterAttribute>(int.MinValue);
                            })
                    .SetCompatibilityVersion(Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_2_2)
                    .AddNewtonsoftJson(options => {

                        // Enums are written and read as camelCase strings instead of numbers, e.g.
                        // a member named Ready becomes "ready".
                        options.SerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter
                        {
                            CamelCaseText = true
                        });


                        // Property names are camelCased as well, so a member TcpSocketPort appears
                        // as tcpSocketPort in JSON.
                        options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
                    });

            services.AddOptions();

            // The XML documentation file is expected beside the binaries under the assembly name,
            // e.g. an assembly MyApp gives MyApp.xml.
            string xmlFilename = Assembly.GetExecutingAssembly().GetName().Name + ".xml";

            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc(
                    _version ?? "",
                    new Microsoft.OpenApi.Models.OpenApiInfo()
                    {
                        Version = _version ?? "",
                        Title = _title ?? "",
                        Description = $"{_title} ({_version})"
                    }
                );

                // Set the comments path for the Swagger JSON and UI.
                options.IncludeXmlComments(
                    Path.Combine(AppContext.BaseDirectory, xmlFilename)
                );

                // Polymorphic types are described with oneOf in the generated schema.
                options.UseOneOfForPolymorphism();

                options.SchemaFilter<EnumFilter>();
                options.SchemaFilter<JsonConnectParamsSchemaFilter>();

                options.DocumentFilter<RemoveSchemaFilter>();

                options.OperationFilter<SwaggerRequestBodyWithModelAttributeFilter>();

                options.ExampleFilters();
            });

            // Scans the assembly containing Program for the example providers that ExampleFilters
            // above uses.
            services.AddSwaggerExamplesFromAssemblyOf<Program>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            app.UseCors();
            app.UseStaticFiles();
            app.UseRouting();
            // It is placed after UseRouting, so the logging middleware runs once an endpoint has
            // been selected for the request.
            app.UseMiddleware<ControllerLogMiddleware>();

            // Detailed error pages appear only in the Development environment. Elsewhere, failures
            // are re-executed against the /Error path.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            } else
            {
                app.UseExceptionHandler("/Error");
            }

            // Must be added before the endpoints, or upgrade requests reach MVC before WebSockets can
            // accept them.
            app.UseWebSockets(new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(60),
                ReceiveBufferSize = 10240
            });
            // Fire-and-forget: the pipeline setup does not wait for the socket server; an
            // exception StartAsync throws (its port already in use) is logged.
            Task.Run(() => tcpSocketServer.StartAsync()).ContinueWith(t => Log.Fatal(t.Exception, "TCP server is not started"), TaskContinuationOptions.OnlyOnFaulted);

            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                // The UI loads the document generated above from /swagger/v1/swagger.json, because
                // _version is v1.
                c.SwaggerEndpoint($"/swagger/{_version}/swagger.json", $"{_title} ({_version})");
            });
            // Controllers are mapped last, after CORS, logging, WebSockets and Swagger have run.
            app.UseEndpoints(e => e.MapControllers());
        }
    }
}
