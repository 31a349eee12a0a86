using System.Diagnostics;
using RealTimeTranslator.Core.Interfaces;
namespace RealTimeTranslator.Core.Services;

/// <summary>
/// Holds a game's push-to-talk key for translated speech: the key is pressed, playback waits 100 ms
/// of lead time, and the key is released 300 ms after the last sound is due to end.
/// </summary>
internal sealed class GamePushToTalkOutputGate : IDisposable {
  private readonly IGamePushToTalkController _controller;
  private readonly int _sampleRate;
  private readonly Action<Exception> _onError;
  private readonly Lock _sync = new();
  private readonly Timer _timer;
  private bool _pressed;
  private bool _hasPlayedAudio;
  private bool _failed;
  private bool _disposed;
  private long _leadUntil;
  private long _releaseAt;

  internal GamePushToTalkOutputGate(IGamePushToTalkController controller,
    int sampleRate, Action<Exception> onError) {
    _controller = controller;
    _sampleRate = sampleRate;
    _onError = onError;
    // A 25 ms poll checks for release, so the key may come up as much as 25 ms after _releaseAt.
    _timer = new Timer(_ => CheckRelease(), null, 25, 25);
  }

  internal bool TryRead(int samplesThroughLastSound) {
    using var _ = _sync.EnterScope();
    if (_disposed || _failed) {
      return false;
    }
    try {
      long now = Stopwatch.GetTimestamp();
      if (!_pressed) {
        _controller.Press();
        // The time is taken again after Press, so any time Press spends is not counted toward the
        // 100 ms lead.
        now = Stopwatch.GetTimestamp();
        _pressed = true;
        _leadUntil = now + Milliseconds(100);
        _releaseAt = _leadUntil + Milliseconds(300);
      }
      if (now < _leadUntil) {
        return false;
      }
      // The release time is pushed back on every read. For example, 8000 samples still to play at
      // 16 kHz is 500 ms, plus the 300 ms tail.
      _releaseAt = now + (long)Math.Ceiling(
        samplesThroughLastSound * (double)Stopwatch.Frequency / _sampleRate) + Milliseconds(300);
      _hasPlayedAudio = true;
      return true;
    } catch (Exception ex) {
      Fail(ex);
      return false;
    }
  }

  private static long Milliseconds(int milliseconds) =>
    (long)(Stopwatch.Frequency * (double)milliseconds / 1000.0);

  private void CheckRelease() {
    using var _ = _sync.EnterScope();
    if (_disposed || _failed || !_pressed || Stopwatch.GetTimestamp() < _releaseAt) {
      return;
    }
    try {
      ReleaseCore();
    } catch (Exception ex) {
      Fail(ex);
    }
  }

  internal void Clear() {
    using var _ = _sync.EnterScope();
    if (_disposed) {
      return;
    }
    try {
      ReleaseCore();
    } catch (Exception ex) {
      Fail(ex);
    }
  }

  /// <summary>
  /// Releases the key only if nothing has played since the last press, so audio that already
  /// started is not cut off.
  /// </summary>
  internal void ClearPendingOutput() {
    using var _ = _sync.EnterScope();
    if (_disposed || _hasPlayedAudio) {
      return;
    }
    try {
      ReleaseCore();
    } catch (Exception ex) {
      Fail(ex);
    }
  }

  private void ReleaseCore() {
    _controller.Release();
    _pressed = false;
    _hasPlayedAudio = false;
    _leadUntil = _releaseAt = 0;
  }

  /// <summary>
  /// Only the first error is reported. The callback runs on the thread pool so it never runs while
  /// _sync is held. After a failure, reads and timer releases stop, and only Clear or Dispose try
  /// to release again.
  /// </summary>
  private void Fail(Exception error) {
    if (_failed) {
      return;
    }
    _failed = true;
    _ = Task.Run(() => _onError(error));
  }

  public void Dispose() {
    using var _ = _sync.EnterScope();
    if (_disposed) {
      return;
    }
    _disposed = true;
    _timer.Dispose();
    ReleaseCore();
  }
}
