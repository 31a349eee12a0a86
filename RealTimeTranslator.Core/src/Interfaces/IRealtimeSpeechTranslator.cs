/*
 * Adds translated audio to the transcriber contract, delivered as byte chunks through
 * TranslatedAudioReceived at the rate given by OutputSampleRate.
 */
using System;
using System.Threading.Channels;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

/// <summary>
/// 文字起こしに加え、翻訳音声と翻訳テキストを逐次受け取る接続を定義します。
/// </summary>
public interface IRealtimeSpeechTranslator : IRealtimeTranscriber
{
    int OutputSampleRate { get; }
    event Action<byte[]>? TranslatedAudioReceived;
}
