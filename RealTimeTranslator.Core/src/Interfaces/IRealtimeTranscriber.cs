using System;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

/// <summary>
/// 音声を逐次送信し、文字起こしを受け取るリアルタイム接続を定義します。
/// </summary>
public interface IRealtimeTranscriber : IAsyncDisposable
{
    ConnectionState State { get; }
    /// <summary>
    /// Counts audio chunks that SendAudio could not queue; any value above zero means audio was lost.
    /// </summary>
    long DroppedAudioChunkCount { get; }

    event Action<string>? TranscriptDeltaReceived;
    event Action<string>? TranscriptCompleted;
    event Action<Exception>? ErrorReceived;
    event Action<ConnectionState>? StateChanged;

    Task ConnectAsync(OpenAIRealtimeSettings settings, CancellationToken ct = default);
    /// <summary>
    /// Takes 24 kHz mono PCM16 and never blocks the caller.
    /// </summary>
    void SendAudio(byte[] pcm16);
}
