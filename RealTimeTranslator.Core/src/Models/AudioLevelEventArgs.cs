using System;

namespace RealTimeTranslator.Core.Models;

/// <summary>
/// 録音音量変更イベントの情報を保持します。
/// </summary>
public class AudioLevelEventArgs : EventArgs
{
    /// <summary>
    /// 録音音声の入力レベル(dB)を取得します。
    /// </summary>
    public float PeakDb { get; init; }
}
