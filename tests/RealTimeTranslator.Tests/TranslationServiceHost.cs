using Microsoft.AspNetCore.Builder;
using RealTimeTranslator.Core.Models;
using RealTimeTranslator.StandIn;

namespace RealTimeTranslator.Tests;

/// <summary>The stand-in translation service, started in-process on a free loopback port.</summary>
internal sealed class TranslationServiceHost : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; Settings reads the bound address back from Urls after
    /// start.
    /// </summary>
    private readonly WebApplication _app = TranslationStandIn.Build(["--urls", "http://127.0.0.1:0"]);

    public static async Task<TranslationServiceHost> StartAsync()
    {
        var host = new TranslationServiceHost();
        await host._app.StartAsync();
        return host;
    }

    /// <summary>
    /// With no reconnects allowed, a refused or closed connection ends the session at once.
    /// </summary>
    public OpenAIRealtimeSettings Settings(string apiKey = "test-key", string language = "en") => new()
    {
        ApiKey = apiKey,
        Endpoint = _app.Urls.First().Replace("http://", "ws://") + "/v1/realtime/translations",
        OutputLanguage = language,
        MaxReconnectAttempts = 0,
    };

    /// <summary>
    /// The shutdown gets 500 ms before it is cut short.
    /// </summary>
    public Task StopAsync() => _app.StopAsync(new CancellationTokenSource(500).Token);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
