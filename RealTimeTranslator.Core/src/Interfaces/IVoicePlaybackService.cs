/*
 * Playback-only contract. StartAsync opens an output device by id, Write sends PCM16 audio at its
 * sample rate, and Clear discards output. ErrorReceived passes a long value together with the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface IVoicePlaybackService : IAsyncDisposable
{
    long SessionId { get; }
    IReadOnlyList<VoiceAudioDevice> GetOutputs();
    event Action<long, Exception>? ErrorReceived;
    Task StartAsync(string deviceId, CancellationToken ct = default);
    void Write(byte[] pcm16, int sampleRate);
    void Clear();
    Task StopAsync();
}
