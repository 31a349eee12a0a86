/*
 * Mutable pipeline statistics for status display: two latencies, the estimated input audio tokens,
 * the estimated cost in US dollars, the session length and the seconds skipped by voice activity
 * detection.
 */
using System;

namespace RealTimeTranslator.Core.Interfaces;

public class PipelineStatsEventArgs : EventArgs
{
    public string StatusText { get; set; } = string.Empty;
    public double ProcessingLatency { get; set; }
    public double TranslationLatency { get; set; }
    public long InputAudioTokensEstimate { get; set; }
    public decimal EstimatedCostUsd { get; set; }
    public TimeSpan SessionDuration { get; set; }
    public double SkippedSecondsByVad { get; set; }
}
