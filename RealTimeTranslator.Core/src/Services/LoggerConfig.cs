namespace RealTimeTranslator.Core.Services;

/// <summary>
/// ロガー設定
/// </summary>
public sealed class LoggerConfig {
  /// <summary>ログディレクトリ</summary>
  public required string LogDirectory { get; init; }

  /// <summary>ログファイル名プレフィックス</summary>
  public required string FilePrefix { get; init; }

  /// <summary>最大ファイルサイズ（MB）</summary>
  public int MaxSizeMB { get; init; } = 10;

  /// <summary>最大アーカイブファイル数</summary>
  public int MaxArchiveFiles { get; init; } = 10;

  /// <summary>保持日数</summary>
  public int RetentionDays { get; init; } = 7;
}
