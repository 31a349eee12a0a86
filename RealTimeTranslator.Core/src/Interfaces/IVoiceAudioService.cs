/*
 * Combined microphone capture and output playback contract. Callers list devices, then start with
 * an optional microphone id and an optional output id. Microphone frames and errors arrive as
 * events. Translated PCM16 audio is written along with its sample rate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface IVoiceAudioService : IAsyncDisposable
{
    long SessionId { get; }
    IReadOnlyList<VoiceAudioDevice> GetMicrophones();
    IReadOnlyList<VoiceAudioDevice> GetOutputs();

    event Action<VoiceMicrophoneFrame> MicrophoneFrame;
    event Action<long, Exception> ErrorReceived;

    Task StartAsync(string? microphoneId, string? outputDeviceId, CancellationToken ct = default);
    void WriteOutput(byte[] pcm16, int sampleRate);

    /// <summary>翻訳音声だけをキャンセルし、元音声モニタリングは維持する。</summary>
    void ClearOutput();

    Task StopAsync();

    /// <summary>
    /// By default any settings with game push-to-talk enabled are rejected with
    /// NotSupportedException, so a service that supports it must override this method.
    /// </summary>
    void ConfigureGamePushToTalk(VoiceTranslationSettings settings)
    {
        if (settings.GamePushToTalkEnabled)
        {
            throw new NotSupportedException("この音声出力はゲーム送信用PTTに対応していません。");
        }
    }

    /// <summary>
    /// Returning null by default means the key state cannot be reported, which is different from
    /// false.
    /// </summary>
    bool? GetPhysicalPushToTalkKeyState(int virtualKey) => null;

    /// <summary>
    /// By default, clearing pending output does the same as ClearOutput.
    /// </summary>
    void ClearPendingOutput() => ClearOutput();
}
