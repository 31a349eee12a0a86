using System;

namespace RealTimeTranslator.Core.Models;

public enum VoiceSendMode
{
    Original,
    Translated,
    /// <summary>
    /// Muted sends neither the original nor the translated voice.
    /// </summary>
    Muted
}

public enum VoiceTranslationState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted
}

public enum OpenAIApiErrorKind
{
    Unknown,
    QuotaExceeded,
    InvalidApiKey,
    RateLimit,
    Forbidden,
    BadRequest
}

/// <summary>
/// 音声入力デバイスを表します。
/// </summary>
/// <param name="Id">デバイス ID</param>
/// <param name="Name">表示名</param>
/// <param name="IsWaveLink">WaveLink デバイスか</param>
public sealed record VoiceAudioDevice(string Id, string Name, bool IsWaveLink);

/// <summary>
/// マイクから送信する前処理済みの音声フレームを表します。
/// </summary>
/// <param name="Samples">取り込んだレートのまま mono に変換したサンプル</param>
/// <param name="SampleRate">サンプルレート</param>
public sealed record VoiceMicrophoneFrame(float[] Samples, int SampleRate);

/// <summary>
/// ボイス翻訳設定を保持します。
/// </summary>
public sealed class VoiceTranslationSettings
{
    /// <summary>
    /// Bounds used by ClampGainDb; 24 dB is roughly a 16x amplitude factor in either direction.
    /// </summary>
    public const float MinimumGainDb = -24f;
    public const float MaximumGainDb = 24f;

    /// <summary>
    /// 音量スライダーの値を ±24dB の範囲へ収めます。不正値は 0dB の無変換です。
    /// </summary>
    public static float ClampGainDb(float value)
    {
        // NaN or infinity maps to 0 dB (no change) rather than to an edge, since Clamp alone would
        // return NaN.
        if (!float.IsFinite(value))
        {
            return 0.0f;
        }

        // E.g. 30 becomes 24 and -40 becomes -24.
        return Math.Clamp(value, MinimumGainDb, MaximumGainDb);
    }

    /// <summary>マイク入力デバイス ID を取得または設定します。</summary>
    public string InputDeviceId { get; set; } = string.Empty;
    /// <summary>発話中アプリ向け出力デバイス ID を取得または設定します。</summary>
    public string OutputDeviceId { get; set; } = string.Empty;
    /// <summary>発話中アプリ向け出力言語を取得または設定します。</summary>
    public string OutputLanguage { get; set; } = "en";
    /// <summary>送信モードを取得または設定します。</summary>
    public VoiceSendMode Mode { get; set; } = VoiceSendMode.Translated;

    /// <summary>Push to talk を有効にするかを取得または設定します。</summary>
    public bool PushToTalkEnabled { get; set; } = true;

    /// <summary>
    /// Push to talk ショートカットキーの仮想キーコードを取得または設定します。既定は F8 です。
    /// </summary>
    public int PushToTalkVirtualKey { get; set; } = 119;

    /// <summary>Push to talk ショートカットの修飾キーを取得または設定します。</summary>
    public VoiceShortcutModifiers PushToTalkModifiers { get; set; }

    /// <summary>
    /// ゲーム送信ショートカットを有効にするかを取得または設定します。
    /// </summary>
    public bool GamePushToTalkEnabled { get; set; }

    /// <summary>
    /// ゲーム送信ショートカットキーの仮想キーコードを取得または設定します。既定は F9 です。
    /// </summary>
    public int GamePushToTalkVirtualKey { get; set; } = 120;

    /// <summary>
    /// ゲーム送信ショートカットの修飾キーを取得または設定します。
    /// </summary>
    public VoiceShortcutModifiers GamePushToTalkModifiers { get; set; }

    /// <summary>マイク入力ゲイン(dB)を取得または設定します。</summary>
    public float InputGainDb { get; set; }

    /// <summary>相手の声出力ゲイン(dB)を取得または設定します。</summary>
    public float OutputGainDb { get; set; }

    /// <summary>発話中アプリ向け出力の自分の声モニターデバイス ID を取得または設定します。</summary>
    public string MonitorOutputDeviceId { get; set; } = string.Empty;

    /// <summary>VAD を有効にするかを取得または設定します。</summary>
    public bool EnableVad { get; set; } = true;
    /// <summary>VAD の音声判定閾値を取得または設定します。</summary>
    public float VadThreshold { get; set; } = 0.8f;
    /// <summary>VADの発話開始前に保持するミリ秒数を取得または設定します。</summary>
    public int VadPreRollMs { get; set; } = 50;
    /// <summary>VADの無音継続を発話終了とみなすミリ秒数を取得または設定します。</summary>
    public int VadHangoverMs { get; set; } = 200;

    /// <summary>
    /// VAD 設定を範囲内に収めます。
    /// </summary>
    /// <returns>値を正規化した場合は <c>true</c>。</returns>
    public bool NormalizeVadSettings()
    {
        // Same limits as AudioCaptureSettings.NormalizeVadSettings, but there is no preset to
        // migrate here.
        float normalizedThreshold = float.IsFinite(VadThreshold)
            ? Math.Clamp(VadThreshold, 0.0f, 1.0f)
            : 0.8f;
        int normalizedPreRoll = Math.Clamp(VadPreRollMs, 0, 2000);
        int normalizedHangover = Math.Clamp(VadHangoverMs, 0, 2000);
        // Compared before the assignments below; true only when at least one value was out of
        // range or not finite.
        bool changed = VadThreshold != normalizedThreshold
            || VadPreRollMs != normalizedPreRoll
            || VadHangoverMs != normalizedHangover;
        VadThreshold = normalizedThreshold;
        VadPreRollMs = normalizedPreRoll;
        VadHangoverMs = normalizedHangover;
        return changed;
    }

    /// <summary>このインスタンスの浅いコピーを作成します。</summary>
    public VoiceTranslationSettings Clone()
    {
        // Members are copied one by one; any reference-typed property would be shared with the
        // original.
        return (VoiceTranslationSettings)MemberwiseClone();
    }
}

/// <summary>
/// ボイス翻訳の PTT キー表現を境界で検証する補助です。
/// </summary>
public static class VoicePushToTalkShortcut
{
    /// <summary>
    /// ショートカットに使える仮想キーを判定します。
    /// 編集・移動キー、数字、英字、テンキー、F1 から F24、ロックキー、記号キーを受け入れます。
    /// </summary>
    public static bool IsSupportedKey(int key)
    {
        // Allow-list of codes from the summary above; anything not listed, including negatives and
        // values above 226, is rejected.
        return key is 8 or 9 or 13 or 19 or 20
            or (>= 32 and <= 46)
            or (>= 48 and <= 57)
            or (>= 65 and <= 90)
            or 93
            or (>= 96 and <= 135)
            or 144 or 145
            or (>= 186 and <= 192)
            or (>= 219 and <= 223)
            or 226;
    }

    /// <summary>
    /// Accepts only values within the low four bits; 0, meaning no modifier, passes.
    /// </summary>
    public static bool IsSupportedModifiers(VoiceShortcutModifiers modifiers)
    {
        // unchecked lets a negative underlying value wrap to a large number instead of throwing in
        // a checked context, so it fails the mask.
        uint unsupported = unchecked((uint)modifiers) & ~0xFu;
        return unsupported == 0;
    }
}
