// Stand-in server for the outside services that the plug-ins call (not the real services): it listens on
// 127.0.0.1 and serves what a JSON data file holds, each service from its own part of the file.
//     dotnet StubServer.dll <port> <data file> [<https port>]
// HTTPS (for the services that need it) uses the ASP.NET Core development certificate: `dotnet dev-certs https --trust`.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls([$"http://127.0.0.1:{int.Parse(args[0])}", .. args.Skip(2).Select(port => $"https://127.0.0.1:{int.Parse(port)}")]);
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(args[1]))!;

app.MapGraph(data["graph"]);
app.MapEws(data["ews"]);
app.MapGoogle(data["google"]);

app.Run();
