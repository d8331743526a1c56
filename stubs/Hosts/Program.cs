// Starts every stand-in on 127.0.0.1, each port a setting: dotnet run --project stubs/Hosts
// [--Ports:Mongo=27017] [--Ports:SqlServer=1433] [--Ports:Consul=8500] [--Ports:Zipkin=9411] [--Ports:Graylog=12201]
// [--Ports:Notification=8090]
using Stubs.Hosts;

var config = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Host"] = "127.0.0.1",
        ["Ports:Mongo"] = "27017",
        ["Ports:SqlServer"] = "1433",
        ["Ports:Consul"] = "8500",
        ["Ports:Zipkin"] = "9411",
        ["Ports:Graylog"] = "12201",
        ["Ports:Notification"] = "8090",
    })
    .AddCommandLine(args)
    .Build();
var host = config["Host"]!;
string Url(string name) => $"http://{host}:{config[$"Ports:{name}"]}";

using var mongo = new MongoStandIn(host, int.Parse(config["Ports:Mongo"]!)).Start();
using var sqlServer = new SqlServerStandIn(host, int.Parse(config["Ports:SqlServer"]!)).Start();
var apps = new[] { HttpStandIns.Consul(Url("Consul")), HttpStandIns.Zipkin(Url("Zipkin")), HttpStandIns.Notification(Url("Notification")) };
foreach (var app in apps) await app.StartAsync();
var graylog = GraylogStandIn.Listen(host, int.Parse(config["Ports:Graylog"]!), CancellationToken.None);
Console.WriteLine($"MongoDB {host}:{mongo.Port}, SQL Server {host}:{sqlServer.Port}, Consul {Url("Consul")}, Zipkin {Url("Zipkin")}, Notification {Url("Notification")}, Graylog udp {host}:{config["Ports:Graylog"]}");
await apps[0].WaitForShutdownAsync();
