using Avalonia;
using Avalonia.Headless;
using RealTimeTranslator.UI;

[assembly: AvaloniaTestApplication(typeof(RealTimeTranslator.Tests.UiTestApp))]

namespace RealTimeTranslator.Tests;

/// <summary>The program's own App on Avalonia's headless platform, so UI tests need no display.</summary>
public static class UiTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
