namespace LiveTranslate.StandIn;

/// <summary>Builds the stand-in server; tests start it in-process on a loopback port.</summary>
public static class StandInServer
{
    public static WebApplication Build(int port, string dataFolder)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        BackendStandIn.Map(app, dataFolder);
        RealtimeStandIn.Map(app);
        return app;
    }
}
