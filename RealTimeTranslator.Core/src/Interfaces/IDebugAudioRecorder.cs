/*
 * Calls are meant to run in this order: StartSession with an id and sample rate, then any number
 * of WritePcm16 calls, then StopSession. Write errors are reported through WriteFailed.
 */
using System;

namespace RealTimeTranslator.Core.Interfaces;

/// <summary>
/// 問題調査のために変換前の 16kHz PCM をセッション単位で保存するデバッグ用の録音機。
/// </summary>
public interface IDebugAudioRecorder
{
    bool IsRecording { get; }
    event Action<Exception>? WriteFailed;
    void StartSession(string sessionId, int sampleRate);
    void WritePcm16(ReadOnlySpan<byte> pcm16);
    void StopSession();
}
