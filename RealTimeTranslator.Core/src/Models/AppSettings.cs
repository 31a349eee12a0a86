namespace RealTimeTranslator.Core.Models;

/// <summary>
/// settings.json に保存するアプリケーション設定を保持します。
/// </summary>
public sealed class AppSettings
{
    /// <summary>ボイス通訳の設定を取得または設定します。</summary>
    public VoiceTranslationSettings VoiceTranslation { get; set; } = new();
    /// <summary>OpenAI Realtime 翻訳サービスの接続設定を取得または設定します。</summary>
    public OpenAIRealtimeSettings OpenAIRealtime { get; set; } = new();
}
