/*
 * Top-level voice translation contract. StartAsync takes both the voice settings and the OpenAI
 * realtime settings. SetModeAsync, SetMonitoringAsync and SetGains change the send mode, the
 * monitoring output and the input and output gains. Results flow back through events for state,
 * transcripts, levels, errors and monitoring, and monitoring errors are reported apart from
 * general errors.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface IVoiceTranslationService : IAsyncDisposable
{
    VoiceTranslationState State { get; }
    VoiceSendMode Mode { get; }
    bool IsMonitoring { get; }

    event Action<VoiceTranslationState> StateChanged;
    event Action<string> TranscriptReceived;
    event Action<float, float> LevelsChanged;
    event Action<Exception> ErrorReceived;
    event Action<bool> MonitoringChanged;
    event Action<Exception> MonitoringErrorReceived;

    Task StartAsync(VoiceTranslationSettings settings, OpenAIRealtimeSettings openAi, CancellationToken ct = default);
    Task SetModeAsync(VoiceSendMode mode, CancellationToken ct = default);
    /// <summary>
    /// The output device id is nullable, so a caller may pass no device at all.
    /// </summary>
    Task SetMonitoringAsync(string? outputDeviceId, CancellationToken ct = default);
    void SetGains(float inputGainDb, float outputGainDb);
    Task StopAsync();
}
