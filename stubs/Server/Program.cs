// Stand-in server for the outside services that the plug-ins call (not the real services): it listens on
// 127.0.0.1 and serves what a JSON data file holds, each service from its own part of the file.
//     dotnet StubServer.dll <port> <data file>
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(args[0])}");
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(args[1]))!;

app.MapGraph(data["graph"]);
app.MapGoogle(data["google"]);

app.Run();
