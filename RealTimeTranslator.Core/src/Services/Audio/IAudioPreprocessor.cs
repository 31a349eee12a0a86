using System;

namespace RealTimeTranslator.Core.Services.Audio;

/// <summary>
/// 変換前の 16kHz Float32 PCM を、実験的設定に応じて非破壊的に整形する処理の窓口。
/// </summary>
public interface IAudioPreprocessor
{
    bool IsEnabled { get; }
    /// <summary>
    /// Works in place on the given samples; no new buffer is returned.
    /// </summary>
    void Process(Span<float> samples);
    void Reset();
}
