namespace RealTimeTranslator.Core.Services;

/// <summary>
/// ログ出力のフォーマット・切り詰めに関するユーティリティ
/// </summary>
public static class LogFormatting {
  /// <summary>
  /// ログ出力時の最大文字数（40文字）
  /// </summary>
  public const int DefaultTruncateLength = 40;

  /// <summary>
  /// テキストをログ用に切り詰める
  /// </summary>
  /// <param name="text">対象テキスト</param>
  /// <param name="maxLength">最大文字数（デフォルト: 40文字）</param>
  /// <returns>切り詰められたテキスト（超過時は末尾に '...' を付与）</returns>
  public static string TruncateForLog(string text, int maxLength = DefaultTruncateLength) {
    if (string.IsNullOrEmpty(text)) {
      return string.Empty;
    }
    if (text.Length > maxLength) {
      // The result can be up to maxLength + 3 characters, and a surrogate pair may be split at the
      // cut.
      return text.Substring(0, maxLength) + "...";
    }
    return text;
  }

  /// <summary>
  /// カウント値がログ出力すべきものか判定する<br/>
  /// 1, 10, 50、〜999: 100件ごと、1000〜9999: 500件ごと、10000〜: 1000件ごと
  /// </summary>
  public static bool ShouldLogAtCount(long count) {
    // Logs at 1, 10 and 50, then every 100 up to 999, every 500 up to 9999, then every 1000. So
    // 300 logs and 1500 logs, but 1200 does not. Zero also logs, since 0 % 100 == 0.
    if (count is 1 or 10 or 50) {
      return true;
    }
    if (count < 1000) {
      return count % 100 == 0;
    }
    if (count < 10000) {
      return count % 500 == 0;
    }
    return count % 1000 == 0;
  }
}
