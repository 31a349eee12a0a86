using System;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface IAudioCaptureService : IDisposable
{
    void StartCapture(int processId);
    Task<bool> StartCaptureWithRetryAsync(int processId, CancellationToken cancellationToken);
    void StopCapture();
    bool IsCapturing { get; }
    /// <summary>
    /// Tells a capture that is running apart from one that has actually delivered sound since the
    /// last start.
    /// </summary>
    bool HasReceivedNonSilentDataSinceStart { get; }
    void ApplySettings(AudioCaptureSettings settings);
    event EventHandler<AudioDataEventArgs>? AudioDataAvailable;
    event EventHandler<CaptureStatusEventArgs>? CaptureStatusChanged;
}

/// <summary>
/// AudioData holds float samples, stamped with the time they were delivered.
/// </summary>
public sealed record AudioDataEventArgs(float[] AudioData, DateTime Timestamp);
