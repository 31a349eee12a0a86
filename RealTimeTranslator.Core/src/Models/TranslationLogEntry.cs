namespace RealTimeTranslator.Core.Models;

/// <summary>
/// 翻訳ログの 1 件を表します。
/// </summary>
public sealed class TranslationLogEntry
{
}
