using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.UI.ViewModels;

/// <summary>翻訳先言語の選択肢を表します。</summary>
/// <param name="Code">言語コード</param>
/// <param name="DisplayName">表示名</param>
public sealed record OutputLanguageOption(string Code, string DisplayName);

/// <summary>送信モードの選択肢を表します。</summary>
/// <param name="Value">送信モード</param>
/// <param name="Name">表示名</param>
public sealed record VoiceModeOption(VoiceSendMode Value, string Name);

/// <summary>VAD の検出閾値の選択肢を表します。</summary>
/// <param name="Value">閾値</param>
/// <param name="Name">表示名</param>
public sealed record VadThresholdOption(float Value, string Name);

/// <summary>VAD の保持時間の選択肢を表します。</summary>
/// <param name="Milliseconds">ミリ秒数</param>
/// <param name="Name">表示名</param>
public sealed record VadDurationOption(int Milliseconds, string Name);
