namespace RealTimeTranslator.Core.Models;

/// <summary>
/// OpenAI Realtime 翻訳サービスへの接続設定を保持します。
/// </summary>
public sealed class OpenAIRealtimeSettings
{
    /// <summary>API キーを取得または設定します。保存時は暗号化されます。</summary>
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>接続先の WebSocket エンドポイントを取得または設定します。</summary>
    public string Endpoint { get; set; } = "wss://api.openai.com/v1/realtime/translations";
    /// <summary>翻訳モデル名を取得または設定します。</summary>
    public string Model { get; set; } = "gpt-realtime-translate";
    /// <summary>翻訳先の言語コードを取得または設定します。</summary>
    public string OutputLanguage { get; set; } = "en";
    /// <summary>切断時に再接続を試みる回数を取得または設定します。0 は再接続しません。</summary>
    public int MaxReconnectAttempts { get; set; } = 3;
}
