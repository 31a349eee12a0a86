namespace RealTimeTranslator.Core.Models;

/// <summary>
/// 翻訳ログ保存設定を提供します。
/// </summary>
public class TranslationLogSettings
{
    /// <summary>
    /// 翻訳ログを保持する日数を取得または設定します。
    /// </summary>
    public int RetentionDays { get; set; }
}
