using System;

namespace RealTimeTranslator.Core.Interfaces;

/// <summary>
/// ログメッセージイベントの情報を保持します。
/// </summary>
/// <param name="Message">ログメッセージ</param>
/// <param name="IsWaiting">別のステップ完了待機中か</param>
/// <param name="Error">例外情報</param>
public sealed record CaptureStatusEventArgs(string Message, bool IsWaiting = false, Exception? Error = null);
