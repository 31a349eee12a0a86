/*
 * Holds audio capture settings for JSON serialization, including a legacy VAD preset name that is
 * written only while non-null and a nested input gain setting. NormalizeVadSettings migrates that
 * legacy preset to fixed timing values, clamps the VAD values into range, and reports whether
 * anything changed.
 */
using System;
using System.Text.Json.Serialization;

namespace RealTimeTranslator.Core.Models;

/// <summary>
/// 音声キャプチャ設定を提供します。
/// </summary>
public class AudioCaptureSettings
{
    /// <summary>
    /// 旧設定の VAD プリセット名を取得または設定します。null のときは保存しません。
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VadPreset { get; set; }

    /// <summary>
    /// 無音継続で自動一時停止するまでの秒数を取得または設定します。
    /// </summary>
    public int AutoPauseOnSilenceSec { get; set; }

    /// <summary>
    /// 送信した音声をデバッグ用に記録するかを取得または設定します。
    /// </summary>
    public bool DebugRecordSentAudio { get; set; }

    /// <summary>
    /// サンプルレートを取得または設定します。
    /// </summary>
    public int SampleRate { get; set; } = 16000;
    
    
    /// <summary>
    /// VADを有効にするかを取得または設定します。
    /// </summary>
    public bool EnableVad { get; set; } = true;
    /// <summary>
    /// VAD の音声判定閾値を取得または設定します。
    /// </summary>
    public float VadThreshold { get; set; } = 0.8f;
    /// <summary>
    /// VADの発話開始前に保持するミリ秒数を取得または設定します。
    /// </summary>
    public int VadPreRollMs { get; set; } = 50;
    /// <summary>
    /// VADの無音継続を発話終了とみなすミリ秒数を取得または設定します。
    /// </summary>
    public int VadHangoverMs { get; set; } = 200;
    /// <summary>
    /// 録音音量補正の設定を取得または設定します。
    /// </summary>
    public AudioPreprocessingSettings Preprocessing { get; set; } = new();
    /// <summary>
    /// 旧 preset を基準値へ移行し、VAD 設定を範囲内に収めます。
    /// </summary>
    /// <returns>値を移行または正規化した場合は <c>true</c>。</returns>
    public bool NormalizeVadSettings()
    {
        bool migratedPreset = false;
        if (VadPreset is not null)
        {
            // Any preset other than "Custom" (case-insensitive) resets the timings to 50 ms
            // pre-roll and 200 ms hangover, while "Custom" keeps the current values.
            if (!string.Equals(VadPreset, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                VadPreRollMs = 50;
                VadHangoverMs = 200;
            }
            // Once null, the property is left out on the next write, so a later call no longer
            // runs this migration.
            VadPreset = null;
            migratedPreset = true;
        }

        // NaN or infinity falls back to 0.8, and finite values are clamped to 0..1, so 1.5 becomes
        // 1.0.
        float normalizedThreshold = float.IsFinite(VadThreshold)
            ? Math.Clamp(VadThreshold, 0.0f, 1.0f)
            : 0.8f;
        // Both timings are clamped to 0..2000 ms, so 3000 becomes 2000 and -10 becomes 0.
        int normalizedPreRoll = Math.Clamp(VadPreRollMs, 0, 2000);
        int normalizedHangover = Math.Clamp(VadHangoverMs, 0, 2000);
        // The check compares the original values before they are overwritten, and a NaN threshold
        // always counts as changed because NaN never equals 0.8.
        bool changed = migratedPreset
            || VadThreshold != normalizedThreshold
            || VadPreRollMs != normalizedPreRoll
            || VadHangoverMs != normalizedHangover;
        VadThreshold = normalizedThreshold;
        VadPreRollMs = normalizedPreRoll;
        VadHangoverMs = normalizedHangover;
        return changed;
    }
}

/// <summary>
/// 録音音量補正の設定を保持します。
/// </summary>
public class AudioPreprocessingSettings
{
    /// <summary>
    /// 入力音量補正のデシベル値を取得または設定します。
    /// </summary>
    public float InputGainDb { get; set; }
}
