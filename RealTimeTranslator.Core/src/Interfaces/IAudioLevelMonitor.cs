/*
 * Contract for watching the audio level of a process chosen by its id: callers start it
 * asynchronously, receive LevelUpdated events while IsMonitoring is true, and end with Stop or
 * Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Interfaces;

public interface IAudioLevelMonitor : IDisposable
{
    float GainDb { get; set; }
    bool IsMonitoring { get; }
    Task StartAsync(int processId, CancellationToken cancellationToken = default);
    void Stop();
    event EventHandler<AudioLevelEventArgs>? LevelUpdated;
}
