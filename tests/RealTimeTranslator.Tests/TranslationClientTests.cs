using System.Collections.Concurrent;
using RealTimeTranslator.Core.Models;
using RealTimeTranslator.Core.Services;

namespace RealTimeTranslator.Tests;

/// <summary>
/// Runs the real client against the translation service hosted in-process on loopback.
/// </summary>
public sealed class TranslationClientTests
{
    [Fact]
    public async Task ClientSendsAudioAndReceivesTheTranslatedVoiceAndTranscriptInTheChosenLanguage()
    {
        await using var host = await TranslationServiceHost.StartAsync();
        await using var client = new OpenAIRealtimeTranslationClient();
        var audio = new ConcurrentQueue<byte[]>();
        var transcript = new TaskCompletionSource<string>();
        client.TranslatedAudioReceived += audio.Enqueue;
        client.TranscriptDeltaReceived += delta => transcript.TrySetResult(delta);

        await client.ConnectAsync(host.Settings(language: "fr"), TestContext.Current.CancellationToken);
        Assert.Equal(ConnectionState.Connected, client.State);
        // 0.5 s of sound, then 0.5 s of silence, in 20 ms chunks of 24 kHz PCM16.
        var pcm = AudioFormatConverter.Float32ToPcm16(StandInDevices.Tone(24000, 0.5, 0.5f).Concat(new float[12000]).ToArray());
        // 960 bytes are 480 samples, 20 ms at 24 kHz.
        pcm.Chunk(960).ToList().ForEach(client.SendAudio);

        // The transcript names the language and the length of sound heard, so the chosen language
        // reached the service.
        Assert.Equal("[fr] 0.5 s", await transcript.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
        // Lets the last echoed frames arrive after the transcript.
        await Task.Delay(200, TestContext.Current.CancellationToken);
        // Five 200 ms frames echo the one second sent.
        Assert.Equal(5, audio.Count);
        // The echo matches byte for byte, so no chunk was dropped or reordered.
        Assert.Equal(pcm, audio.SelectMany(frame => frame));
        Assert.Equal(0, client.DroppedAudioChunkCount);

        // Closing sends what is still queued first, so its echo arrives before the session ends.
        pcm.Chunk(200).ToList().ForEach(client.SendAudio);
        await client.DisposeAsync();
        Assert.Equal(pcm.Concat(pcm), audio.SelectMany(frame => frame));
    }

    [Fact]
    public async Task ConnectFailsWhenTheServiceRefusesTheKey()
    {
        await using var host = await TranslationServiceHost.StartAsync();
        await using var client = new OpenAIRealtimeTranslationClient();

        // An empty key is rejected with 401, and connect fails with an IOException.
        var error = await Assert.ThrowsAsync<IOException>(() => client.ConnectAsync(host.Settings(apiKey: ""), TestContext.Current.CancellationToken));
        Assert.Contains("401", error.Message);
        Assert.Equal(ConnectionState.Disconnected, client.State);
    }

    [Fact]
    public async Task ServerSideCloseEndsDisconnectedWithAnError()
    {
        // No using here: the test stops and disposes the host itself while the client is still
        // open.
        var host = await TranslationServiceHost.StartAsync();
        await using var client = new OpenAIRealtimeTranslationClient();
        var states = new ConcurrentQueue<ConnectionState>();
        var error = new TaskCompletionSource<Exception>();
        client.StateChanged += states.Enqueue;
        client.ErrorReceived += ex => error.TrySetResult(ex);
        await client.ConnectAsync(host.Settings(), TestContext.Current.CancellationToken);

        // Stopping the host closes the socket from the server side.
        await host.StopAsync();
        await host.DisposeAsync();

        Assert.IsType<IOException>(await error.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
        // Only one Disconnected follows, since the settings allow no reconnect attempts.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnected], states);
    }
}
