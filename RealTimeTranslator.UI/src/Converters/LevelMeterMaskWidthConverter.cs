using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RealTimeTranslator.UI.Converters;

/// <summary>
/// 0〜1 に正規化したレベルとメーター幅から、未到達部分を覆うマスクの幅 (1 - レベル) × 幅を求めます。
/// </summary>
public sealed class LevelMeterMaskWidthConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Until layout gives the track a width there is nothing to mask.
        if (values.Count < 2 || values[0] is not double level || values[1] is not double width)
            return AvaloniaProperty.UnsetValue;
        return (1 - Math.Clamp(level, 0, 1)) * width;
    }
}
