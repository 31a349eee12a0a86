/*
 * Plays translated PCM16 speech on a chosen render endpoint through WASAPI shared mode. StartAsync
 * builds a Session (device, player and ring buffer) on the thread pool and publishes it, and Write
 * converts and queues samples into that buffer, which the player drains through Read. A playback
 * stop or a failed append deactivates the session once and schedules a background teardown, which
 * raises ErrorReceived with the session id unless a newer session or disposal has taken its place.
 * Start, stop, fault teardown and dispose all run under one semaphore; Write and Clear only read
 * the current session.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using RealTimeTranslator.Core.Interfaces;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Services;

/// <summary>訳後音声だけを選択された出力機器へ再生する。</summary>
public sealed class VoicePlaybackService : IVoicePlaybackService, IAsyncDisposable
{
    /// <summary>
    /// Serialises every lifecycle change, while Write and Clear use Volatile reads of _session so
    /// they never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private Session? _session;
    /// <summary>
    /// Incremented once per start attempt, so a fault from an older session can be told apart from
    /// the current one by comparing ids.
    /// </summary>
    private long _sessionId;
    private bool _disposed;

    public event Action<long, Exception>? ErrorReceived;
    public long SessionId => Interlocked.Read(ref _sessionId);

    public IReadOnlyList<VoiceAudioDevice> GetOutputs()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<VoiceAudioDevice>();
        foreach (var endpoint in enumerator.EnumerateAudioEndPoints(
            DataFlow.Render,
            DeviceState.Active))
        {
            // Each endpoint is disposed after its check, whether or not it is kept.
            using var device = endpoint;
            try
            {
                // A device that throws while being checked is logged and left out instead of
                // failing the whole list.
                if (IsPlaybackDevice(device))
                    devices.Add(new VoiceAudioDevice(device.ID, device.FriendlyName, false));
            }
            catch (Exception ex)
            {
                LoggerService.LogException(
                    "試聴先の機器を確認できなかったため候補から外しました。",
                    ex);
            }
        }
        return devices
            .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static bool IsPlaybackDevice(MMDevice device) =>
        device.State == DeviceState.Active &&
        device.DataFlow == DataFlow.Render &&
        !WaveLinkDeviceIdentity.IsWaveLinkAdapter(device);

    public async Task StartAsync(string deviceId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var current = Volatile.Read(ref _session);
            // Choosing the active device again keeps the running playback and its queued audio.
            if (current is not null && current.Active && current.DeviceId == deviceId)
                return;

            await StopCoreAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                var session = new Session(Interlocked.Increment(ref _sessionId), deviceId);
                try
                {
                    session.Initialize();
                    // The handler is attached before Play, so any stop, even one without an
                    // exception, goes through Fault; a null exception is replaced by an
                    // IOException.
                    session.Player.PlaybackStopped += (_, args) =>
                        Fault(session, args.Exception ??
                            new IOException("訳音声の試聴が停止しました。"));
                    // The session is published before Play so Fault can recognise it as current if
                    // playback stops right away.
                    Volatile.Write(ref _session, session);
                    ct.ThrowIfCancellationRequested();
                    session.Player.Play();
                    ct.ThrowIfCancellationRequested();
                    // If PlaybackStopped fired during Play, Fault has already deactivated the
                    // session, so the start is reported as failed.
                    if (!session.Active)
                        throw new IOException("訳音声の試聴を開始できませんでした。");
                }
                catch
                {
                    // The field is cleared only if it still holds this session.
                    Interlocked.CompareExchange(ref _session, null, session);
                    session.Dispose();
                    throw;
                }
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public void Write(byte[] pcm16, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(pcm16);
        // Accepts 8000 through 192000 Hz; 44100 passes, 4000 throws.
        if (sampleRate is < 8000 or > 192_000)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (pcm16.Length % sizeof(short) != 0)
            throw new ArgumentException(
                "PCM16 音声はサンプル境界に揃えてください。",
                nameof(pcm16));

        var session = Volatile.Read(ref _session);
        // Writes with no active session and empty chunks are dropped without error.
        if (session is null || !session.Active || pcm16.Length == 0) return;
        // Capacity and rate-change failures reach callers through ErrorReceived, not as exceptions
        // from Write.
        try { session.Output.Append(pcm16, sampleRate); }
        catch (Exception ex) { Fault(session, ex); }
    }

    /// <summary>
    /// Drops queued audio and resampler state but keeps the session playing.
    /// </summary>
    public void Clear() => Volatile.Read(ref _session)?.Output?.Clear();

    private void Fault(Session session, Exception exception)
    {
        // Deactivate returns true only for the first caller, so each session faults at most once,
        // and it mutes the buffer at once.
        if (!session.Deactivate()) return;
        // Teardown runs on the thread pool, so the player's event thread or the Write caller
        // returns without waiting for the semaphore.
        _ = Task.Run(async () =>
        {
            var notify = false;
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            try
            {
                // If a stop or a new start has already replaced this session, nothing is torn down
                // or reported.
                if (ReferenceEquals(Volatile.Read(ref _session), session))
                {
                    notify = true;
                    await StopCoreAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                exception = new AggregateException(
                    "試聴の停止処理にも失敗しました。",
                    exception, ex);
            }
            finally
            {
                _lifecycle.Release();
            }
            // No notification after dispose or once another session has started.
            if (!notify || Volatile.Read(ref _disposed) || SessionId != session.Id)
                return;
            try { ErrorReceived?.Invoke(session.Id, exception); }
            catch (Exception ex)
            {
                LoggerService.LogException("試聴のエラー通知に失敗しました。", ex);
            }
        });
    }

    public async Task StopAsync()
    {
        // Muting before the wait silences audio and drops further writes even while a start or
        // teardown holds the semaphore.
        Volatile.Read(ref _session)?.Deactivate();
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    private async Task StopCoreAsync()
    {
        // Detaching first means Write and Clear stop seeing the session before it is disposed.
        var session = Interlocked.Exchange(ref _session, null);
        if (session is null) return;
        session.Deactivate();
        await Task.Run(session.Dispose).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        Volatile.Read(ref _session)?.Deactivate();
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Set under the semaphore, so a StartAsync queued behind it throws
            // ObjectDisposedException.
            _disposed = true;
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private sealed class Session : IDisposable
    {
        /// <summary>
        /// 1 while active; an int so Interlocked.Exchange can flip it.
        /// </summary>
        private int _active = 1;
        private MMDevice? _device;

        public Session(long id, string deviceId)
        {
            Id = id;
            DeviceId = deviceId;
        }

        public long Id { get; }
        public string DeviceId { get; }
        public bool Active => Volatile.Read(ref _active) != 0;
        /// <summary>
        /// Set by Initialize; Dispose uses null-conditional calls because Initialize may have
        /// failed first.
        /// </summary>
        public WasapiPlayer Player { get; private set; } = null!;
        public OutputBuffer Output { get; private set; } = null!;

        public void Initialize()
        {
            using var enumerator = new MMDeviceEnumerator();
            _device = enumerator.GetDevice(DeviceId);
            if (!IsPlaybackDevice(_device))
                throw new InvalidOperationException(
                    "選択した試聴機器が使用できません。ヘッドホンまたはスピーカーを選び直してください。");
            Player = new WasapiPlayerBuilder()
                .WithDevice(_device)
                .WithSharedMode()
                .WithLatency(20)
                .Build();
            // The buffer produces mono float at the device mix rate, so input is resampled to that
            // rate.
            Output = new OutputBuffer(Player.DeviceMixFormat.SampleRate);
            Player.Init(Output);
        }

        public bool Deactivate()
        {
            // Only the call that changes 1 to 0 returns true.
            var changed = Interlocked.Exchange(ref _active, 0) != 0;
            Output?.Mute();
            return changed;
        }

        public void Dispose()
        {
            Deactivate();
            // The device is disposed even if disposing the player throws.
            try { Player?.Dispose(); }
            finally { _device?.Dispose(); }
        }
    }

    private sealed class OutputBuffer : IWaveProvider
    {
        private readonly object _sync = new();
        private readonly float[] _buffer;
        private int _start;
        private int _count;
        private int _nonSilentSamples;
        private bool _muted;
        private int _inputSampleRate;
        private StreamingResampler? _resampler;

        public OutputBuffer(int sampleRate)
        {
            // Holds two seconds of mono samples, for example 96000 floats at 48000 Hz.
            _buffer = new float[sampleRate * 2];
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public void Append(byte[] pcm16, int inputSampleRate)
        {
            lock (_sync)
            {
                if (_muted) return;
                // Rejects an oversized chunk before converting it: 64000 bytes at 16000 Hz into a
                // 48000 Hz device gives 96000 samples, exactly the limit, which still passes.
                if ((long)pcm16.Length * WaveFormat.SampleRate /
                    (sizeof(short) * inputSampleRate) > _buffer.Length)
                    throw new IOException(
                        "試聴音声が2秒の上限を超えたため、試聴を停止しました。");
                if (_inputSampleRate != inputSampleRate)
                {
                    // The rate may change only while nothing is queued, because the resampler
                    // keeps state tied to the old rate.
                    if (_count != 0)
                        throw new IOException(
                            "試聴中に音声のサンプリングレートが変更されました。");
                    _inputSampleRate = inputSampleRate;
                    _resampler = inputSampleRate == WaveFormat.SampleRate
                        ? null
                        : new StreamingResampler(
                            inputSampleRate,
                            WaveFormat.SampleRate);
                }
                var samples = AudioFormatConverter.Pcm16ToFloat32(pcm16);
                if (_resampler is not null) samples = _resampler.Resample(samples);
                // All-zero chunks are skipped while no audible samples are queued, so silence does
                // not pile up ahead of speech; after that, zeros are kept so gaps in speech are
                // preserved.
                if (_nonSilentSamples == 0 &&
                    samples.AsSpan().IndexOfAnyExcept(0f) < 0)
                    return;
                // Exact check of the converted length against the free space left in the ring.
                if (samples.Length > _buffer.Length - _count)
                    throw new IOException(
                        "試聴音声が2秒の上限を超えたため、試聴を停止しました。");
                foreach (var sample in samples)
                {
                    // Writes after the last queued sample and wraps around the end of the array.
                    _buffer[(_start + _count++) % _buffer.Length] = sample;
                    if (sample != 0) _nonSilentSamples++;
                }
            }
        }

        public int Read(Span<byte> buffer)
        {
            lock (_sync)
            {
                // Zeroing pads any shortfall with silence, and returning the full length means the
                // player never sees the end of the stream.
                buffer.Clear();
                var output = MemoryMarshal.Cast<byte, float>(buffer);
                var available = Math.Min(output.Length, _count);
                for (var i = 0; i < available; i++)
                {
                    output[i] = _buffer[(_start + i) % _buffer.Length];
                    // Keeps the count of audible queued samples in step with what has been
                    // consumed.
                    if (output[i] != 0) _nonSilentSamples--;
                }
                _start = (_start + available) % _buffer.Length;
                _count -= available;
                return buffer.Length;
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _start = 0;
                _count = 0;
                _nonSilentSamples = 0;
                // Resetting the rate to 0 makes the next Append choose the resampler again.
                _inputSampleRate = 0;
                _resampler = null;
            }
        }

        public void Mute()
        {
            lock (_sync)
            {
                // Once muted, the buffer accepts no more audio and Read returns only silence for
                // the rest of the session.
                _muted = true;
                _start = 0;
                _count = 0;
                _nonSilentSamples = 0;
                _resampler = null;
            }
        }
    }
}
