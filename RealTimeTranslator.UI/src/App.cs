using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using RealTimeTranslator.Core.Services;
using RealTimeTranslator.UI.Views;

namespace RealTimeTranslator.UI;

/// <summary>
/// Fluent テーマの暗色で、ボイス通訳画面が参照するブラシを用意します。
/// </summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // The voice translation view looks these brushes up by key, so renaming a key breaks that
        // lookup.
        Resources["Brush.FG2"] = new SolidColorBrush(Color.FromRgb(0xA8, 0xB3, 0xBF));
        Resources["Brush.Success"] = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
        Resources["Brush.Error"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x41, 0x36));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(new SettingsService());
        base.OnFrameworkInitializationCompleted();
    }
}
