namespace RealTimeTranslator.Core.Models;

/// <summary>
/// アップデート状態変更イベントの情報を保持します。
/// </summary>
/// <param name="Status">現在の状態</param>
/// <param name="Message">状態に対応するメッセージ</param>
public sealed record UpdateStatusChangedEventArgs(UpdateStatus Status, string Message);
