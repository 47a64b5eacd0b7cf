// Stands in for the backend that Port.Api (src/Port) talks to: ASP.NET Core on 127.0.0.1, state in memory.
// It answers from what it was sent and what it stores; content changes made through REST go out over MQTT
// (Debian's mosquitto is the broker) in the topics the SDK's Mqtt.Router reads.
// Usage: dotnet Server.dll --urls http://127.0.0.1:PORT [--mqtt 127.0.0.1:1883] [--channel p]
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace StandIn.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
            var cfg = builder.Configuration;
            string mqtt = cfg["mqtt"] ?? Environment.GetEnvironmentVariable("PORT_StandInMqtt") ?? "127.0.0.1:1883";
            var store = new Store(cfg["channel"] ?? "p", mqtt);
            var app = builder.Build();
            app.UseWebSockets();
            store.bus = new Bus(store, mqtt);
            store.bus.Start();
            var rest = new Rest(store);
            app.Map("/{**path}", (HttpContext ctx) => rest.Handle(ctx));
            app.Lifetime.ApplicationStopping.Register(() => store.bus.Stop());
            app.Run();
        }
    }
}
