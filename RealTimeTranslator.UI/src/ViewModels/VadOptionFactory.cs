using System.Collections.ObjectModel;
using System.Globalization;

namespace RealTimeTranslator.UI.ViewModels;

/// <summary>
/// VAD 設定のコンボボックスに並べる選択肢を作ります。現在の値は既定の候補になくても必ず含めます。
/// </summary>
public static class VadOptionFactory
{
    private static readonly float[] Thresholds = [0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f];
    private static readonly int[] PreRolls = [0, 50, 100, 200, 300, 500];
    private static readonly int[] Hangovers = [100, 200, 300, 500, 800, 1000, 1500];

    /// <summary>
    /// The current value is appended so the list always contains it, and Distinct drops it when it
    /// equals a preset. For example, 0.55 adds an eighth option between 0.5 and 0.6.
    /// </summary>
    public static ReadOnlyCollection<VadThresholdOption> CreateThresholdOptions(float current) =>
        Thresholds.Append(current).Distinct().Order()
            .Select(value => new VadThresholdOption(value, value.ToString("0.00", CultureInfo.InvariantCulture)
                + (value == 0.8f ? "（標準）" : "")))
            .ToList().AsReadOnly();

    public static ReadOnlyCollection<VadDurationOption> CreatePreRollOptions(int current) =>
        CreateDurationOptions(PreRolls, current, standard: 50);

    public static ReadOnlyCollection<VadDurationOption> CreateHangoverOptions(int current) =>
        CreateDurationOptions(Hangovers, current, standard: 200);

    /// <summary>
    /// Works like the threshold list: a current value of 250 with the hangover presets gives eight
    /// options, with 250 placed between 200 and 300.
    /// </summary>
    private static ReadOnlyCollection<VadDurationOption> CreateDurationOptions(int[] presets, int current, int standard) =>
        presets.Append(current).Distinct().Order()
            .Select(value => new VadDurationOption(value, $"{value} ms" + (value == standard ? "（標準）" : "")))
            .ToList().AsReadOnly();
}
