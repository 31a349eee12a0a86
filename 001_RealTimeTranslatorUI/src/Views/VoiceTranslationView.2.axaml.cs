using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using RealTimeTranslator.UI.Converters;

namespace RealTimeTranslator.UI.Views;

public partial class VoiceTranslationView : UserControl
{
    private static LevelMeterMaskWidthConverter CreateLevelMeterMaskWidthConverter()
    {
        return new LevelMeterMaskWidthConverter();
    }

    private static LinearGradientBrush CreateLevelMeterBrush()
    {
        // Runs left to right across the meter's own width. The first colour is held flat from 0 to
        // 0.65, so the colour shift only begins past 65% of the bar.
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop { Offset = 0d, Color = Color.FromUInt32(4281257024) },
                new GradientStop { Offset = 0.65d, Color = Color.FromUInt32(4281257024) },
                new GradientStop { Offset = 0.8d, Color = Color.FromUInt32(4294958080) },
                new GradientStop { Offset = 0.9d, Color = Color.FromUInt32(4294935835) },
                new GradientStop { Offset = 1d, Color = Color.FromUInt32(4294918454) }
            }
        };
    }

    private static TextBlock CreateVoiceModeOptionText()
    {
        return CreateBoundText("Name", trimmed: true);
    }

    private static TextBlock CreateAudioDeviceText()
    {
        return CreateBoundText("Name", trimmed: true);
    }

    private static TextBlock CreateVadThresholdOptionText()
    {
        return CreateBoundText("Name", trimmed: false);
    }

    private static TextBlock CreateVadDurationOptionText()
    {
        return CreateBoundText("Name", trimmed: false);
    }

    private static TextBlock CreateOutputLanguageOptionText()
    {
        return CreateBoundText("DisplayName", trimmed: false);
    }

    private static TextBlock CreateBoundText(string path, bool trimmed)
    {
        var textBlock = new TextBlock();
        // The path is resolved against each list item's DataContext, so the item type must expose
        // a property with this name.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        // Only voice-mode and device names are cut with an ellipsis. The other option texts keep
        // their full length.
        if (trimmed)
        {
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        return textBlock;
    }
}
