// Part of the small working replacement of the app's web API server: start-up.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ApiServer
{
    public static class Server
    {
        public static (WebApplication app, Store store) Start(string url, string dataPath)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            var store = Store.Load(dataPath);
            CoreEndpoints.Map(app, store);
            ShopEndpoints.Map(app, store);
            ReviewEndpoints.Map(app, store);
            CheckinEndpoints.Map(app, store);
            AccountEndpoints.Map(app, store);
            PromoEndpoints.Map(app, store);
            DealEndpoints.Map(app, store);
            app.StartAsync().GetAwaiter().GetResult();
            return (app, store);
        }

        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5000";
            string data = Path.Combine(AppContext.BaseDirectory, "data.json");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--urls")
                {
                    url = args[i + 1];
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
            }
            var (app, store) = Start(url, data);
            Console.WriteLine("API server listening on " + url + " (data " + data + ")");
            app.WaitForShutdownAsync().GetAwaiter().GetResult();
        }
    }
}
