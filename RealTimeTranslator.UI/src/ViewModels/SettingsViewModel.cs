using System.Collections.ObjectModel;
using RealTimeTranslator.Core.Models;
using RealTimeTranslator.Core.Services;

namespace RealTimeTranslator.UI.ViewModels;

/// <summary>
/// 共有のアプリケーション設定を保持し、変更を保存します。
/// </summary>
public sealed class SettingsViewModel
{
    private readonly ISettingsService _settingsService;
    private Task _saving = Task.CompletedTask;

    public SettingsViewModel(ISettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        Settings = settings;
    }

    public AppSettings Settings { get; }

    /// <summary>翻訳サービスが出力できる言語の選択肢。</summary>
    public ReadOnlyCollection<OutputLanguageOption> OutputLanguageOptions { get; } = new([
        new("en", "英語"),
        new("ja", "日本語"),
        new("zh", "中国語"),
        new("ko", "韓国語"),
        new("es", "スペイン語"),
        new("fr", "フランス語"),
        new("de", "ドイツ語"),
        new("it", "イタリア語"),
        new("pt", "ポルトガル語"),
        new("ru", "ロシア語")]);

    /// <summary>ボイス通訳の設定を写し取り、保存します。保存は呼ばれた順に一つずつ行います。</summary>
    public void UpdateVoiceTranslation(VoiceTranslationSettings settings)
    {
        Settings.VoiceTranslation = settings.Clone();
        // Each save waits for the one before, so writes land in call order.
        _saving = SaveAfterAsync(_saving);
    }

    private async Task SaveAfterAsync(Task previous)
    {
        // Save errors are caught below, so previous never faults and one failed save doesn't stop
        // later ones.
        await previous.ConfigureAwait(false);
        try
        {
            // Writes Settings as it is when this runs, which may include later updates.
            await _settingsService.SaveAsync(Settings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LoggerService.LogException("設定を保存できませんでした。", ex);
        }
    }
}
