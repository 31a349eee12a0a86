using System;

namespace RealTimeTranslator.Core.Interfaces;

/// <summary>
/// 16kHz・指定フレーム長のフレーム単位で発話確率を返す VAD の抽象。
/// 実体は Silero VAD の ONNX ランタイム実装を想定する。
/// </summary>
public interface IVoiceActivityDetector : IDisposable
{
    int SampleRate { get; }
    int RequiredFrameSize { get; }
    /// <summary>
    /// Pass exactly RequiredFrameSize samples; the result is a probability from 0 to 1.
    /// </summary>
    float DetectSpeechProb(ReadOnlySpan<float> frame16kHz);
    void Reset();
}
