// Stand-in server for what the App reaches over the network and can't be had here: the sign-in
// service, the product's backend with its file storage and update feed (BackendStandIn), and the
// OpenAI and Gemini realtime services (RealtimeStandIn). It listens on 127.0.0.1 only.
// Usage: dotnet run --project stubs/LiveTranslate.StandIn -- <port> [data folder]
using LiveTranslate.StandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "livetranslate-standin");
var app = StandInServer.Build(port, dataFolder);
app.Run();
