using BRIVOVIO.Common.Helpers;
using BRIVOVIO.Common.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVOVIO.Common.Infrastructure.Tests
{
    /// <summary>
    /// The test app, started once on 127.0.0.1 with 003's registrations as an app's Program.cs makes
    /// them, its settings from appsettings.json and its controllers from this assembly.
    /// </summary>
    public class AppHost : IAsyncLifetime
    {
        public WebApplication App { get; private set; }

        public string BaseAddress { get; private set; }

        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            App = await StartAsync(builder =>
            {
                new AppSettingHelper(builder.Configuration);
                builder.Services.AddControllers(o => o.Filters.Add(typeof(GlobalExceptionsFilter)))
                    .AddApplicationPart(typeof(AppHost).Assembly);
                builder.Services.ConfigureJwt();
                builder.Services.AddCorsPolicy();
                builder.Services.AddSwagger();
                builder.Services.AddAutoMapperAndMappings();
                builder.Services.AddCapMQ();
                builder.Services.AddIdGenerator();
                builder.Services.AddCache();
                builder.Services.AddDistributedMemoryCache();
                builder.Services.AddSession();
                builder.Services.AddHttpClient();
                builder.Services.AddHttpContextAccessor();
            }, app =>
            {
                app.UseCors("TestOrigins");
                app.UseSession();
                app.UseAuthentication();
                app.UseAuthorization();
                app.UseSwagger();
                app.MapControllers();
            });
            BaseAddress = App.Urls.First() + "/";
            // The gateway that JQWebApi asks for tokens is this app itself.
            App.Configuration["AppSettings:ApiGateway:Uri"] = BaseAddress;
            Client = new HttpClient { BaseAddress = new Uri(BaseAddress) };
        }

        public async Task DisposeAsync()
        {
            Client.Dispose();
            await App.DisposeAsync();
        }

        /// <summary>
        /// Builds and starts a host on a free port of 127.0.0.1.
        /// </summary>
        public static async Task<WebApplication> StartAsync(Action<WebApplicationBuilder> configureBuilder, Action<WebApplication> configureApp)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = "Production" });
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            configureBuilder(builder);
            var app = builder.Build();
            configureApp(app);
            await app.StartAsync();
            return app;
        }
    }

    [CollectionDefinition("AppHost")]
    public class AppHostCollection : ICollectionFixture<AppHost>
    {
    }
}
