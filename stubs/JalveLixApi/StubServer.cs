// A stand-in for the JalveLix site API and its Battle.net sign-in, for tests and local runs.
// It keeps its state in memory, issues its own ids and tokens, and answers from what the
// clients send. Start it in-process with StubServer.StartAsync, or as a process:
//   dotnet run --project stubs/JalveLixApi -- --urls http://127.0.0.1:5080 [--addon-folder addon/DalsaVik] [--part-size 1048576]
namespace JalveLix.Stubs;

public sealed class StubOptions
{
    /// <summary>Uploads larger than this go up in parts of this size.</summary>
    public int PartSize { get; init; } = 16 * 1024 * 1024;

    /// <summary>The DalsaVik folder the addon feed serves, or null for no feed.</summary>
    public string? AddonFolder { get; init; }

    public TimeSpan TokenLifetime { get; init; } = TimeSpan.FromHours(1);
}

/// <summary>A stand-in started in-process: the app, the address it listens on, and its state.</summary>
public sealed record RunningStub(WebApplication App, Uri Address, StubState State) : IAsyncDisposable
{
    public ValueTask DisposeAsync() => App.DisposeAsync();
}

public static class StubServer
{
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var options = new StubOptions
        {
            AddonFolder = builder.Configuration["addon-folder"],
            PartSize = builder.Configuration.GetValue("part-size", 16 * 1024 * 1024),
        };
        await Build(builder, options).RunAsync();
    }

    public static async Task<RunningStub> StartAsync(StubOptions? options = null, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = Build(builder, options ?? new StubOptions());
        await app.StartAsync();
        return new RunningStub(app, new Uri(app.Urls.First()), app.Services.GetRequiredService<StubState>());
    }

    private static WebApplication Build(WebApplicationBuilder builder, StubOptions options)
    {
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(new StubState(options));
        var app = builder.Build();
        SignInEndpoints.Map(app);
        ApiEndpoints.Map(app);
        VideoEndpoints.Map(app);
        DataEndpoints.Map(app);
        return app;
    }

    /// <summary>The site's error shape, which the clients parse: {"error": code, "message": text}.</summary>
    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, statusCode: status);
}
