using System.Text.Json.Serialization;

namespace RealTimeTranslator.Core.Models;

/// <summary>
/// 更新チェック設定を提供します。
/// </summary>
public class UpdateSettings
{
    /// <summary>
    /// Fixed in code; UpdateBaseUrl is JSON-ignored, so a settings file can never point update
    /// checks elsewhere.
    /// </summary>
    internal const string CanonicalUpdateBaseUrl = "https://updates.example";

    /// <summary>
    /// API と配布物取得に使うベース URL を取得します。
    /// </summary>
    [JsonIgnore]
    public string UpdateBaseUrl => CanonicalUpdateBaseUrl;

    /// <summary>
    /// アップデート通知を抑止したリリースタグを取得または設定します。
    /// </summary>
    public string IgnoredTagName { get; set; } = string.Empty;
}
