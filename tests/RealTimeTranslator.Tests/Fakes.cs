using System.Buffers.Binary;
using RealTimeTranslator.Core.Interfaces;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Tests;

/// <summary>A microphone and output the test drives: frames are raised by the test.</summary>
internal sealed class FakeVoiceAudio : IVoiceAudioService
{
    /// <summary>
    /// Raised on every start so errors carry the session they belong to.
    /// </summary>
    public long SessionId { get; private set; }
    /// <summary>
    /// Guarded by locking the list itself, since the service may write from its own threads.
    /// </summary>
    public List<(byte[] Pcm, int Rate)> Written { get; } = [];
    public event Action<VoiceMicrophoneFrame>? MicrophoneFrame;
    public event Action<long, Exception>? ErrorReceived;
    public IReadOnlyList<VoiceAudioDevice> GetMicrophones() => [new("mic", "Mic", false)];
    public bool HasWaveLink { get; set; } = true;
    public IReadOnlyList<VoiceAudioDevice> GetOutputs() => HasWaveLink ? [new("aux", "Aux 1", true)] : [];

    public Task StartAsync(string? microphoneId, string? outputDeviceId, CancellationToken ct = default)
    {
        SessionId++;
        return Task.CompletedTask;
    }

    public void WriteOutput(byte[] pcm16, int sampleRate)
    {
        lock (Written) Written.Add((pcm16, sampleRate));
    }

    public void ClearOutput()
    {
    }

    public Task StopAsync() => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    /// <summary>
    /// Reports an error for the current session, as a failing device would.
    /// </summary>
    public void Fail(Exception error) => ErrorReceived?.Invoke(SessionId, error);

    /// <summary>Raises the samples as 20 ms frames at four times real time, so the service's 24-frame queue never fills.</summary>
    public async Task SpeakAsync(float[] samples, int sampleRate)
    {
        // 20 ms frames, e.g. 24000 / 50 = 480 samples; a tail shorter than a frame is never
        // raised.
        var frame = sampleRate / 50;
        for (var offset = 0; offset + frame <= samples.Length; offset += frame)
        {
            MicrophoneFrame?.Invoke(new VoiceMicrophoneFrame(samples[offset..(offset + frame)], sampleRate));
            await Task.Delay(5);
        }
        // Lets the service drain what it queued before the caller checks or stops it.
        await Task.Delay(200);
    }
}

/// <summary>A translation client that records what is sent and lets the test raise its events.</summary>
internal sealed class FakeTranslator : IRealtimeSpeechTranslator
{
    /// <summary>
    /// Bytes in arrival order, locked because SendAudio and SentSamples may run on different
    /// threads.
    /// </summary>
    public List<byte> Sent { get; } = [];
    public ConnectionState State { get; private set; }
    public long DroppedAudioChunkCount { get; set; }
    public int OutputSampleRate => 24000;
    public OpenAIRealtimeSettings? Settings { get; private set; }
    public event Action<string>? TranscriptDeltaReceived;
    public event Action<string>? TranscriptCompleted;
    public event Action<Exception>? ErrorReceived;
    public event Action<ConnectionState>? StateChanged;
    public event Action<byte[]>? TranslatedAudioReceived;

    /// <summary>
    /// Always succeeds and raises Connected, so a service can start with no network.
    /// </summary>
    public Task ConnectAsync(OpenAIRealtimeSettings settings, CancellationToken ct = default)
    {
        Settings = settings;
        State = ConnectionState.Connected;
        StateChanged?.Invoke(State);
        return Task.CompletedTask;
    }

    public void SendAudio(byte[] pcm16)
    {
        lock (Sent) Sent.AddRange(pcm16);
    }

    public void RaiseAudio(byte[] pcm16) => TranslatedAudioReceived?.Invoke(pcm16);
    public void RaiseTranscript(string delta) => TranscriptDeltaReceived?.Invoke(delta);
    public void RaiseError(Exception error) => ErrorReceived?.Invoke(error);

    public ValueTask DisposeAsync()
    {
        State = ConnectionState.Disconnected;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Decodes the bytes sent so far as little-endian 16-bit samples; an odd trailing byte is
    /// dropped.
    /// </summary>
    public short[] SentSamples()
    {
        lock (Sent)
        {
            var bytes = Sent.ToArray();
            var samples = new short[bytes.Length / 2];
            for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * 2));
            return samples;
        }
    }
}

/// <summary>A detector whose probability the test sets: speech when a frame's peak is over the level.</summary>
internal sealed class PeakDetector(float level) : IVoiceActivityDetector
{
    public int SampleRate => 16000;
    public int RequiredFrameSize => 512;
    /// <summary>
    /// Scores 1 if any sample is louder than the level and 0 otherwise, so any threshold between
    /// them decides alike.
    /// </summary>
    public float DetectSpeechProb(ReadOnlySpan<float> frame16kHz)
    {
        foreach (var sample in frame16kHz)
            if (Math.Abs(sample) > level) return 1f;
        return 0f;
    }

    public void Reset()
    {
    }

    public void Dispose()
    {
    }
}
