/*
 * Runs a live voice path that takes microphone frames from the audio service and, depending on the
 * send mode, drops them, passes them to the output device at 24 kHz, or streams them to a realtime
 * speech translator whose translated audio and transcript return through events. StartAsync,
 * SetModeAsync, SetMonitoringAsync, StopAsync and the background fault and refresh tasks do their
 * main work while holding the _lifecycle semaphore. The _routing lock guards the per-session
 * fields that audio and client callbacks read. Each queued frame carries an epoch, and any mute,
 * mode switch or refresh bumps the epoch so ProcessAsync discards audio from the old routing.
 * Callback failures go through ScheduleFault, which allows one teardown per session and ends in
 * the Faulted state. The nested MicrophoneVadGate uses a 16 kHz detector to choose which 24 kHz
 * samples to send, adding pre-roll, hangover and trailing silence.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using RealTimeTranslator.Core.Interfaces;
using RealTimeTranslator.Core.Models;
using SuperLightLogger;

namespace RealTimeTranslator.Core.Services;

public sealed class VoiceTranslationService : IVoiceTranslationService, IAsyncDisposable
{
    private static readonly ILog Logger = LogManager.GetLogger<VoiceTranslationService>();
    /// <summary>
    /// Delay from a successful connect until RefreshSessionAsync replaces the translator client;
    /// the timer fires once and is armed again by each ConnectClientAsync.
    /// </summary>
    private static readonly TimeSpan SessionRefreshInterval = TimeSpan.FromMinutes(55);
    /// <summary>
    /// Trailing silence the VAD gate emits after speech ends or the key changes state: 5000 ms at
    /// 24 kHz is 120,000 samples, or 240,000 PCM16 bytes.
    /// </summary>
    private const int VoiceSilencePaddingMs = 5000;

    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState", ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int virtualKey);

    private readonly IVoiceAudioService _audio;
    /// <summary>
    /// Called once per connect, so starting, switching to Translated and each session refresh all
    /// get a fresh client instance.
    /// </summary>
    private readonly Func<IRealtimeSpeechTranslator> _createClient;
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Returns true when the given virtual key is held; used only when the audio service cannot
    /// report the key itself.
    /// </summary>
    private readonly Func<int, bool> _isKeyDown;
    private readonly IVoicePlaybackService? _playback;
    private readonly Func<IVoiceActivityDetector> _vadFactory;
    /// <summary>
    /// Guards _client, _voiceVad, _mode, _epoch, _stopPending, _faultScheduled,
    /// _sessionCancellation, the transcript and the monitoring start fields, which callbacks on
    /// other threads read.
    /// </summary>
    private readonly Lock _routing = new();
    private readonly StringBuilder _transcript = new();
    private VoiceTranslationSettings _settings = new();
    private OpenAIRealtimeSettings _connectionSettings = new();
    /// <summary>
    /// Non-null only in Translated mode with EnableVad set; ProcessAsync then sends gate output
    /// instead of plainly resampled audio.
    /// </summary>
    private MicrophoneVadGate? _voiceVad;
    /// <summary>
    /// Stays Muted until StartAsync has started the audio devices, and drops back to Muted on every
    /// MuteRouting call.
    /// </summary>
    private int _mode = (int)VoiceSendMode.Muted;
    private int _monitoring;
    /// <summary>
    /// Playback session that monitoring was started on; errors reported for any other session id
    /// are ignored.
    /// </summary>
    private long _monitorSessionId;
    private bool _monitorStarting;
    private long _monitorStartBaseline;
    /// <summary>
    /// Holds an error raised by the new playback session while SetMonitoringAsync is still inside
    /// StartAsync, so the start can fail instead of losing it.
    /// </summary>
    private Exception? _monitorStartError;
    /// <summary>
    /// Null whenever no session is running; OnMicrophoneFrame uses that to drop frames without
    /// queueing.
    /// </summary>
    private Channel<QueuedMicrophoneFrame>? _frames;
    private CancellationTokenSource? _sessionCancellation;
    private Task? _processing;
    private IRealtimeSpeechTranslator? _client;
    private int _state = (int)VoiceTranslationState.Stopped;
    /// <summary>
    /// Incremented by MuteRouting and again when a mode switch or refresh commits; frames stamped
    /// with an older value are skipped by ProcessAsync.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Count of StopAsync calls in progress; start, mode switch and refresh check it under the lock
    /// before committing and abort if it is non-zero.
    /// </summary>
    private int _stopPending;
    /// <summary>
    /// 0 or 1; reset by StartAsync and set once a teardown is scheduled, so a session gets at most
    /// one fault-driven stop.
    /// </summary>
    private int _faultScheduled;
    /// <summary>
    /// Audio session id seen at start; OnAudioError ignores errors from sessions with an id at or
    /// below it.
    /// </summary>
    private long _audioSessionBaseline;
    private int _disposed;
    /// <summary>
    /// Linear multipliers computed by SetGains from decibels; 1 means unchanged.
    /// </summary>
    private float _inputGain = 1f;
    private float _outputGain = 1f;
    /// <summary>
    /// Highest output peak since the last meter report; ProcessAsync swaps it back to 0 each time
    /// it reports.
    /// </summary>
    private float _outputLevel;
    private Timer? _sessionRefreshTimer;

    /// <summary>
    /// Subscribes to the audio and playback error and frame events for the object's whole life;
    /// DisposeAsync removes them. The default key poller tests bit 0x8000 of GetAsyncKeyState,
    /// which Win32 sets while the key is down, and the default VAD factory creates a
    /// FireRedVadDetector.
    /// </summary>
    public VoiceTranslationService(
        IVoiceAudioService audio,
        Func<IRealtimeSpeechTranslator> createClient,
        Func<int, bool>? isKeyDown = null,
        IVoicePlaybackService? playback = null,
        Func<IVoiceActivityDetector>? vadFactory = null)
    {
        _audio = audio;
        _createClient = createClient;
        _isKeyDown = isKeyDown ?? (static key => (GetAsyncKeyState(key) & 0x8000) != 0);
        _playback = playback;
        _vadFactory = vadFactory ?? (() => new FireRedVadDetector());
        if (_playback is not null) _playback.ErrorReceived += OnMonitoringError;
        _audio.MicrophoneFrame += OnMicrophoneFrame;
        _audio.ErrorReceived += OnAudioError;
    }

    public VoiceTranslationState State => (VoiceTranslationState)Volatile.Read(ref _state);
    public VoiceSendMode Mode => (VoiceSendMode)Volatile.Read(ref _mode);
    public bool IsMonitoring => Volatile.Read(ref _monitoring) != 0;

    public event Action<VoiceTranslationState>? StateChanged;
    public event Action<string>? TranscriptReceived;
    public event Action<float, float>? LevelsChanged;
    public event Action<Exception>? ErrorReceived;
    public event Action<bool>? MonitoringChanged;
    public event Action<Exception>? MonitoringErrorReceived;

    /// <summary>
    /// Validates settings, connects the translator first when the mode is Translated, then starts
    /// the audio devices, and only after both succeed sets the real mode and launches ProcessAsync.
    /// Any failure goes through StopAfterFaultAsync, leaving state Faulted without raising
    /// ErrorReceived, and the exception is rethrown to the caller. A call while already Running
    /// returns at once and applies none of the new settings.
    /// </summary>
    public async Task StartAsync(
        VoiceTranslationSettings settings, OpenAIRealtimeSettings openAi, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the wait because DisposeAsync may have run while this call was
            // queued on the semaphore.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (State == VoiceTranslationState.Running) return;
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(openAi);
            if (string.IsNullOrWhiteSpace(settings.InputDeviceId) ||
                string.IsNullOrWhiteSpace(settings.OutputDeviceId))
            {
                throw new InvalidOperationException("入力マイクと Wave Link の翻訳音声用チャンネルを選択してください。");
            }
            if (!Enum.IsDefined(settings.Mode))
                throw new ArgumentException("送信モードが不正です。", nameof(settings));
            if (settings.PushToTalkEnabled &&
                (!VoicePushToTalkShortcut.IsSupportedKey(settings.PushToTalkVirtualKey) ||
                 !VoicePushToTalkShortcut.IsSupportedModifiers(settings.PushToTalkModifiers)))
            {
                throw new ArgumentException("発話キーを登録し直してください。", nameof(settings));
            }
            if (settings.GamePushToTalkEnabled)
            {
                if (!VoicePushToTalkShortcut.IsSupportedKey(settings.GamePushToTalkVirtualKey) ||
                    !VoicePushToTalkShortcut.IsSupportedModifiers(settings.GamePushToTalkModifiers))
                {
                    throw new ArgumentException("ゲーム送信用PTTキーを登録し直してください。", nameof(settings));
                }
                // Only the primary keys are compared; the two shortcuts may share modifiers.
                if (settings.PushToTalkEnabled &&
                    settings.PushToTalkVirtualKey == settings.GamePushToTalkVirtualKey)
                {
                    throw new ArgumentException(
                        "発話キーとゲーム送信用PTTには、別の主キーを登録してください。", nameof(settings));
                }
            }
            // Every later read of settings in this class uses this normalized object, not the
            // caller's argument.
            _settings = settings.Clone();
            _settings.NormalizeVadSettings();
            _audio.ConfigureGamePushToTalk(_settings.Clone());
            SetGains(_settings.InputGainDb, _settings.OutputGainDb);
            // MaxReconnectAttempts is 0 so the client does not retry on its own;
            // ConnectClientAsync treats any disconnected, reconnecting or failed state as an error
            // that stops the session. A blank output language becomes "en".
            _connectionSettings = new OpenAIRealtimeSettings
            {
                ApiKey = openAi.ApiKey,
                Endpoint = openAi.Endpoint,
                Model = openAi.Model,
                OutputLanguage = string.IsNullOrWhiteSpace(settings.OutputLanguage) ? "en" : settings.OutputLanguage,
                MaxReconnectAttempts = 0
            };
            lock (_routing)
            {
                // Linked to the caller's token, so cancelling that token also cancels every wait,
                // connect and refresh that uses the session token.
                _sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _audioSessionBaseline = _audio.SessionId;
                _faultScheduled = 0;
            }
            // Holds at most 24 frames. OnMicrophoneFrame uses TryWrite, so a full queue returns
            // false and stops the session instead of blocking the audio callback.
            _frames = Channel.CreateBounded<QueuedMicrophoneFrame>(new BoundedChannelOptions(24)
            {
                SingleReader = false,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
            _transcript.Clear();
            SetState(VoiceTranslationState.Starting);
            // Original and Muted modes start with no client and no VAD gate.
            if (_settings.Mode == VoiceSendMode.Translated)
            {
                InitializeVoiceVad(_sessionCancellation.Token);
                await ConnectClientAsync(_sessionCancellation.Token).ConfigureAwait(false);
            }
            await _audio.StartAsync(_settings.InputDeviceId!, _settings.OutputDeviceId!, _sessionCancellation.Token)
                .ConfigureAwait(false);
            // A StopAsync that began during start has already cancelled or muted routing; throwing
            // sends this call through the catch teardown.
            lock (_routing)
            {
                if (_stopPending != 0) throw new OperationCanceledException("開始中にボイス通訳が停止されました。");
                _mode = (int)_settings.Mode;
            }
            SetState(VoiceTranslationState.Running);
            var reader = _frames.Reader;
            var token = _sessionCancellation.Token;
            // The reader and token are captured now so that StopCoreAsync clearing _frames or
            // _sessionCancellation does not affect the running loop; CancellationToken.None makes
            // Task.Run always start it.
            _processing = Task.Run(() => ProcessAsync(reader, token), CancellationToken.None);
        }
        catch (Exception ex)
        {
            await StopAfterFaultAsync(ex).ConfigureAwait(false);
            throw;
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Switches routing by muting first (epoch bump, client and gate detached), stopping monitoring
    /// and disposing the old client, then for Translated building a new gate and connecting. The
    /// new mode is committed under the lock with a second epoch bump, so frames captured while
    /// muted are never routed under the new mode. A failure mutes again and, unless a stop is
    /// pending or the session was cancelled, schedules a fault that stops the whole session.
    /// </summary>
    public async Task SetModeAsync(VoiceSendMode mode, CancellationToken ct = default)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        CancellationTokenSource? session = null;
        var mutedExternally = false;
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (State != VoiceTranslationState.Running) return;
            if (Mode == mode) return;
            session = _sessionCancellation;
            var oldClient = MuteRouting();
            await StopMonitoringCoreAsync().ConfigureAwait(false);
            if (oldClient is not null) await oldClient.DisposeAsync().ConfigureAwait(false);
            _transcript.Clear();
            // An empty string tells subscribers to clear the transcript they display.
            TranscriptReceived?.Invoke(string.Empty);
            if (mode == VoiceSendMode.Translated)
            {
                // Linked to both the caller's token and the session token, so either a caller
                // cancel or a StopAsync aborts the connect.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _sessionCancellation!.Token);
                InitializeVoiceVad(linked.Token);
                await ConnectClientAsync(linked.Token).ConfigureAwait(false);
            }
            lock (_routing)
            {
                _sessionCancellation!.Token.ThrowIfCancellationRequested();
                if (_stopPending != 0)
                {
                    // Set so the catch does not schedule a fault for a stop that the user asked
                    // for.
                    mutedExternally = true;
                    throw new OperationCanceledException("送信モードの切替中にボイス通訳が停止されました。");
                }
                _mode = (int)mode;
                _epoch++;
            }
        }
        catch (Exception ex)
        {
            try
            {
                var rollback = MuteRouting();
                if (rollback is not null) await rollback.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                if (!mutedExternally && session is not null && !session.IsCancellationRequested)
                    ScheduleFault(ex, session);
            }
            throw;
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Raises _stopPending and mutes and cancels the session before waiting on the semaphore, so an
    /// in-progress start, mode switch or refresh holding it is interrupted rather than waited out.
    /// The client detached here is handed to StopCoreAsync for disposal. Calling it while already
    /// stopped still passes through Stopping to Stopped and raises StateChanged for both.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_routing) _stopPending++;
        var pendingCleared = false;
        try
        {
            var client = MuteRouting();
            CancelSession();
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            try
            {
                SetState(VoiceTranslationState.Stopping);
                await StopCoreAsync(client).ConfigureAwait(false);
                SetState(VoiceTranslationState.Stopped);
            }
            catch
            {
                SetState(VoiceTranslationState.Faulted);
                throw;
            }
            finally
            {
                lock (_routing) _stopPending--;
                pendingCleared = true;
                _lifecycle.Release();
            }
        }
        finally
        {
            // Covers an exception before the inner finally ran, so the counter always returns to
            // its prior value.
            if (!pendingCleared) lock (_routing) _stopPending--;
        }
    }

    /// <summary>
    /// Creates a client, wires its events with handlers that close over that instance, and
    /// publishes it as _client before connecting so errors during the connect are routed. Each
    /// handler checks that its client is still _client, so callbacks from a replaced client are
    /// ignored. After connecting it requires state Connected and no scheduled fault, then arms the
    /// refresh timer.
    /// </summary>
    private async Task ConnectClientAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_connectionSettings.ApiKey))
            throw new InvalidOperationException("API設定タブで OpenAI API キーを入力してください。");
        var client = _createClient();
        client.TranslatedAudioReceived += pcm => OnTranslatedAudio(client, pcm);
        client.TranscriptDeltaReceived += delta => OnTranscript(client, delta, completed: false);
        client.TranscriptCompleted += text => OnTranscript(client, text, completed: true);
        client.ErrorReceived += error => OnClientError(client, error);
        client.StateChanged += state =>
        {
            if (state is ConnectionState.Disconnected or ConnectionState.Reconnecting or ConnectionState.Failed)
                OnClientError(client, new IOException("ボイス通訳の接続が切れました。再開始してください。"));
        };
        try
        {
            lock (_routing) _client = client;
            await client.ConnectAsync(_connectionSettings, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (client.State != ConnectionState.Connected || Volatile.Read(ref _faultScheduled) != 0)
                throw new IOException("ボイス通訳の接続を開始できませんでした。再開始してください。");
            ScheduleSessionRefresh(client, ct);
        }
        catch
        {
            bool owned;
            lock (_routing)
            {
                // MuteRouting may already have taken the client; only the code still owning it
                // disposes it, so it is never disposed twice here.
                owned = ReferenceEquals(_client, client);
                if (owned) _client = null;
            }
            if (owned)
            {
                try { await client.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { Logger.Error("ボイス通訳の接続失敗後の破棄に失敗しました", ex); }
            }
            throw;
        }
    }

    /// <summary>
    /// Key state is sampled on the capture thread at arrival time; Epoch is the routing epoch at
    /// enqueue and decides later whether the frame is still current.
    /// </summary>
    private readonly record struct QueuedMicrophoneFrame(VoiceMicrophoneFrame Frame, bool KeyOpen, int Epoch);

    /// <summary>
    /// Runs on the audio callback thread and only reads shared fields and enqueues. With
    /// push-to-talk disabled every frame is treated as key open.
    /// </summary>
    private void OnMicrophoneFrame(VoiceMicrophoneFrame frame)
    {
        var queue = Volatile.Read(ref _frames);
        if (queue is null) return;
        try
        {
            var epoch = Volatile.Read(ref _epoch);
            var keyOpen = !_settings.PushToTalkEnabled || IsPushToTalkDown();
            if (!queue.Writer.TryWrite(new QueuedMicrophoneFrame(frame, keyOpen, epoch)))
                ScheduleFault(new IOException("マイクの処理が追いつかないため、音声送信を停止しました。"));
        }
        catch (Exception ex) { ScheduleFault(ex); }
    }

    /// <summary>
    /// The single consumer of the frame channel. Frames are skipped when their epoch is stale, when
    /// their epoch already failed, or when the state is not Running. Valid frames get input gain,
    /// then either plain 24 kHz resampling or the VAD gate, and are routed by the current mode
    /// under the lock. Levels are reported at most every 100 ms. A per-frame exception marks that
    /// epoch failed and hands off to ScheduleFrameFault; a loop-level exception other than session
    /// cancellation goes to ScheduleFault.
    /// </summary>
    private async Task ProcessAsync(ChannelReader<QueuedMicrophoneFrame> reader, CancellationToken ct)
    {
        StreamingResampler? resampler = null;
        var inputRate = 0;
        var previousEpoch = -1;
        int? failedEpoch = null;
        var previousKeyOpen = false;
        var lastMeter = Environment.TickCount64;
        var inputMeterPeak = 0f;
        try
        {
            await foreach (var queued in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                var epoch = queued.Epoch;
                MicrophoneVadGate? gate;
                lock (_routing)
                {
                    if (epoch != _epoch || failedEpoch == epoch ||
                        State != VoiceTranslationState.Running) continue;
                    gate = Mode == VoiceSendMode.Translated ? _voiceVad : null;
                }
                try
                {
                    var frame = queued.Frame;
                    // Accepts 8 kHz to 384 kHz and at most two seconds of audio per chunk; for
                    // example, at 48,000 Hz a chunk over 96,000 samples is rejected.
                    if (frame.SampleRate is < 8_000 or > 384_000 ||
                        frame.Samples.Length > frame.SampleRate * 2)
                    {
                        throw new InvalidDataException("マイクの音声形式またはチャンク長が不正です。");
                    }
                    // A new resampler per epoch or rate means no filter state from before a mode
                    // switch or rate change leaks into the new stream.
                    if (previousEpoch != epoch || inputRate != frame.SampleRate)
                    {
                        inputRate = frame.SampleRate;
                        resampler = new StreamingResampler(inputRate, 24_000);
                        previousEpoch = epoch;
                    }
                    var inputGain = Volatile.Read(ref _inputGain);
                    // The meter reads the gained input even while the key is released, capped at
                    // 1.
                    inputMeterPeak = Math.Max(inputMeterPeak, Math.Min(Peak(frame.Samples) * inputGain, 1f));
                    var keyOpen = queued.KeyOpen;
                    // A released key still produces a zero buffer of the same length, so the
                    // resampler and gate keep advancing in real time.
                    var source = keyOpen ? frame.Samples : new float[frame.Samples.Length];
                    if (keyOpen && inputGain != 1f)
                    {
                        // Gain is applied to a copy so the frame array from the audio service is
                        // left untouched.
                        source = (float[])frame.Samples.Clone();
                        for (var i = 0; i < source.Length; i++) source[i] *= inputGain;
                    }
                    var pcm = gate is null
                        ? AudioFormatConverter.Float32ToPcm16(resampler!.Resample(source))
                        : gate.Process(source, frame.SampleRate, keyOpen, epoch);
                    // Guarantees silence on the output path whichever converter produced pcm.
                    if (!keyOpen) Array.Clear(pcm);
                    lock (_routing)
                    {
                        // Re-checked because a mute or mode switch may have happened while this
                        // frame was being converted outside the lock.
                        if (epoch != _epoch || State != VoiceTranslationState.Running) continue;
                        if (Mode == VoiceSendMode.Original)
                        {
                            // When the key is released, audio already queued for playback is
                            // dropped so speech stops at once rather than draining.
                            if (!keyOpen && previousKeyOpen) _audio.ClearPendingOutput();
                            var monitored = ApplyOutputGain(pcm);
                            _audio.WriteOutput(monitored, 24_000);
                            _outputLevel = Math.Max(_outputLevel, PcmPeak(monitored));
                        }
                        else if (Mode == VoiceSendMode.Translated)
                        {
                            if (pcm.Length > 0) _client?.SendAudio(pcm);
                            // Any chunk the client reports as dropped stops the session through
                            // the frame-fault path.
                            if (_client?.DroppedAudioChunkCount > 0)
                                throw new IOException("翻訳音声の送信が遅延したため停止しました。再開始してください。");
                        }
                    }
                    previousKeyOpen = keyOpen;
                    if (Environment.TickCount64 - lastMeter >= 100)
                    {
                        lastMeter = Environment.TickCount64;
                        // The output peak is swapped to 0 so each report covers only the interval
                        // since the previous one.
                        LevelsChanged?.Invoke(inputMeterPeak, Interlocked.Exchange(ref _outputLevel, 0f));
                        inputMeterPeak = 0f;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Later frames with this epoch are skipped, so one bad epoch yields one fault
                    // request.
                    failedEpoch = epoch;
                    inputMeterPeak = 0f;
                    ScheduleFrameFault(ex, epoch, gate);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { ScheduleFault(ex); }
    }

    /// <summary>
    /// Writes translated audio to the main output and, while monitoring, to the playback device,
    /// with output gain applied once for both. Audio from a replaced client, outside Translated
    /// mode or outside Running is dropped. A playback write error only ends monitoring; any other
    /// error stops the session.
    /// </summary>
    private void OnTranslatedAudio(IRealtimeSpeechTranslator client, byte[] pcm)
    {
        try
        {
            lock (_routing)
            {
                if (!ReferenceEquals(_client, client) || Mode != VoiceSendMode.Translated ||
                    State != VoiceTranslationState.Running) return;
                var output = ApplyOutputGain(pcm);
                _audio.WriteOutput(output, client.OutputSampleRate);
                if (IsMonitoring && _playback is not null)
                {
                    try { _playback.Write(output, client.OutputSampleRate); }
                    catch (Exception ex) { OnMonitoringError(_monitorSessionId, ex); }
                }
                _outputLevel = Math.Max(_outputLevel, PcmPeak(output));
            }
        }
        catch (Exception ex) { ScheduleFault(ex); }
    }

    /// <summary>
    /// Deltas append to the buffer; a completed event replaces the buffer with the final text, and
    /// an empty completed text is ignored. Only the last 2000 characters are kept, so 2,050
    /// characters drop the first 50. The event is raised outside the lock with a snapshot.
    /// </summary>
    private void OnTranscript(IRealtimeSpeechTranslator client, string text, bool completed)
    {
        string snapshot;
        lock (_routing)
        {
            if (!ReferenceEquals(_client, client) || Mode != VoiceSendMode.Translated) return;
            if (completed && string.IsNullOrEmpty(text)) return;
            if (completed) _transcript.Clear();
            _transcript.Append(text);
            if (_transcript.Length > 2000) _transcript.Remove(0, _transcript.Length - 2000);
            snapshot = _transcript.ToString();
        }
        TranscriptReceived?.Invoke(snapshot);
    }

    private void OnAudioError(long sessionId, Exception error)
    {
        CancellationTokenSource? expected;
        lock (_routing)
        {
            expected = _sessionCancellation;
            // Only errors from the audio session started for the current voice session count:
            // newer than the baseline and equal to the service's current id.
            if (expected is null || sessionId <= _audioSessionBaseline || sessionId != _audio.SessionId) return;
        }
        ScheduleFault(error, expected);
    }
    private void OnClientError(IRealtimeSpeechTranslator client, Exception error)
    {
        CancellationTokenSource? session;
        lock (_routing)
        {
            if (!ReferenceEquals(_client, client)) return;
            session = _sessionCancellation;
        }
        if (session is not null) ScheduleFault(error, session);
    }

    /// <summary>
    /// Allows one teardown per session: the given session, or the current one when none is passed,
    /// must still be current and no fault may be flagged. The flag is set at once, and the stop
    /// runs on a background task after taking the semaphore, skipping it if a stop or restart
    /// replaced the session meanwhile. The stop ends Faulted and raises ErrorReceived.
    /// </summary>
    private void ScheduleFault(Exception error, CancellationTokenSource? expectedSession = null)
    {
        CancellationTokenSource? session;
        lock (_routing)
        {
            session = expectedSession ?? _sessionCancellation;
            if (session is null || !ReferenceEquals(session, _sessionCancellation) ||
                _faultScheduled != 0) return;
            _faultScheduled = 1;
        }
        _ = Task.Run(async () =>
        {
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!ReferenceEquals(session, _sessionCancellation)) return;
                Logger.Error($"ボイス通訳の障害により停止します（モード: {Mode}、状態: {State}）", error);
                await StopAfterFaultAsync(error, notify: true).ConfigureAwait(false);
            }
            finally { _lifecycle.Release(); }
        });
    }

    /// <summary>
    /// Unlike ScheduleFault, it does not set the flag up front; the background task rechecks
    /// session, epoch, gate and state after taking the semaphore, so a mode switch or refresh
    /// completed during the wait makes the frame error moot. The flag is set only when the teardown
    /// will proceed.
    /// </summary>
    private void ScheduleFrameFault(Exception error, int epoch, MicrophoneVadGate? vad)
    {
        CancellationTokenSource? session;
        lock (_routing)
        {
            session = _sessionCancellation;
            if (session is null || epoch != _epoch || !ReferenceEquals(vad, _voiceVad) ||
                _faultScheduled != 0 || State != VoiceTranslationState.Running) return;
        }
        _ = Task.Run(async () =>
        {
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_routing)
                {
                    if (!ReferenceEquals(session, _sessionCancellation) || epoch != _epoch ||
                        !ReferenceEquals(vad, _voiceVad) || _faultScheduled != 0 ||
                        State != VoiceTranslationState.Running) return;
                    _faultScheduled = 1;
                }
                Logger.Error(
                    $"マイク音声の処理障害によりボイス通訳を停止します（モード: {Mode}、状態: {State}）", error);
                await StopAfterFaultAsync(error, notify: true).ConfigureAwait(false);
            }
            finally { _lifecycle.Release(); }
        });
    }

    /// <summary>
    /// Under the lock, cancels the refresh timer, sets Muted, bumps the epoch, clears both output
    /// buffers, ends monitoring unless asked to keep it, drains queued frames, and detaches the
    /// client and gate. The gate is disposed outside the lock; the client is returned so the caller
    /// can dispose it asynchronously, which cannot be awaited inside a lock.
    /// </summary>
    private IRealtimeSpeechTranslator? MuteRouting(bool preserveMonitoring = false)
    {
        IRealtimeSpeechTranslator? client;
        MicrophoneVadGate? vad;
        lock (_routing)
        {
            _sessionRefreshTimer?.Dispose();
            _sessionRefreshTimer = null;
            _mode = (int)VoiceSendMode.Muted;
            _epoch++;
            _outputLevel = 0;
            _audio.ClearOutput();
            _playback?.Clear();
            if (!preserveMonitoring && Interlocked.Exchange(ref _monitoring, 0) != 0)
                MonitoringChanged?.Invoke(false);
            while (_frames?.Reader.TryRead(out _) == true)
            {
            }
            client = _client;
            _client = null;
            vad = _voiceVad;
            _voiceVad = null;
        }
        vad?.Dispose();
        return client;
    }

    /// <summary>
    /// Reads the source without the lock; an ObjectDisposedException from a source StopCoreAsync
    /// already disposed is ignored.
    /// </summary>
    private void CancelSession()
    {
        try { Volatile.Read(ref _sessionCancellation)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Mutes, cancels, and completes and clears the frame channel so ProcessAsync ends and new
    /// frames are dropped. The cleanup steps then run in order: stop monitoring, stop audio, await
    /// the processing loop, dispose the client StopAsync detached, dispose any client this call
    /// detached, and finally dispose the session source and report zero levels. Every step runs
    /// even if an earlier one throws.
    /// </summary>
    private async Task StopCoreAsync(IRealtimeSpeechTranslator? detachedClient = null)
    {
        var client = MuteRouting();
        CancelSession();
        Interlocked.Exchange(ref _frames, null)?.Writer.TryComplete();
        await CompleteCleanupAsync(
            () => StopMonitoringCoreAsync(),
            () => _audio.StopAsync(),
            async () =>
            {
                try { if (_processing is not null) await _processing.ConfigureAwait(false); }
                finally { _processing = null; }
            },
            async () => { if (detachedClient is not null) await detachedClient.DisposeAsync().ConfigureAwait(false); },
            async () =>
            {
                // Skips the client already disposed by the previous step when both references are
                // the same instance.
                if (client is not null && !ReferenceEquals(client, detachedClient))
                    await client.DisposeAsync().ConfigureAwait(false);
            },
            () =>
            {
                CancellationTokenSource? oldSession;
                lock (_routing)
                {
                    oldSession = _sessionCancellation;
                    _sessionCancellation = null;
                }
                oldSession?.Dispose();
                LevelsChanged?.Invoke(0, 0);
                return Task.CompletedTask;
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Errors are collected rather than stopping at the first; one error is rethrown with its
    /// original stack trace, and two or more become an AggregateException.
    /// </summary>
    private static async Task CompleteCleanupAsync(params Func<Task>[] steps)
    {
        List<Exception>? errors = null;
        foreach (var step in steps)
        {
            try { await step().ConfigureAwait(false); }
            catch (Exception ex) { (errors ??= []).Add(ex); }
        }
        if (errors is { Count: 1 }) ExceptionDispatchInfo.Throw(errors[0]);
        if (errors is not null) throw new AggregateException("ボイス通訳の終了処理で複数の障害が発生しました。", errors);
    }

    /// <summary>
    /// Cleanup errors are logged, not thrown, and the state always ends Faulted. ErrorReceived is
    /// raised only with notify, which background faults pass; StartAsync passes false because it
    /// rethrows to its caller.
    /// </summary>
    private async Task StopAfterFaultAsync(Exception error, bool notify = false)
    {
        try { await StopCoreAsync().ConfigureAwait(false); }
        catch (Exception ex) { Logger.Error("ボイス通訳の障害後の終了処理に失敗しました", ex); }
        finally
        {
            SetState(VoiceTranslationState.Faulted);
            if (notify) ErrorReceived?.Invoke(error);
        }
    }

    /// <summary>
    /// Raises StateChanged even when the state is unchanged and logs only real changes. Every call
    /// site holds _lifecycle, so the read and write are not interleaved with another state change.
    /// </summary>
    private void SetState(VoiceTranslationState state)
    {
        var oldState = State;
        Volatile.Write(ref _state, (int)state);
        if (oldState != state) Logger.Info($"ボイス通訳の状態が変わりました: {oldState} → {state}");
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// NaN and infinite samples are ignored so they cannot pin the meter.
    /// </summary>
    private static float Peak(float[] samples)
    {
        var peak = 0f;
        foreach (var sample in samples)
            if (float.IsFinite(sample)) peak = Math.Max(peak, Math.Abs(sample));
        return peak;
    }

    /// <summary>
    /// Reads little-endian 16-bit samples scaled by 32768, so -32768 gives 1.0; a trailing odd byte
    /// is ignored.
    /// </summary>
    private static float PcmPeak(byte[] pcm)
    {
        var peak = 0f;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
            peak = Math.Max(peak, Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i, 2)) / 32768f));
        return peak;
    }

    /// <summary>
    /// Only the first call does anything; it stops the session and then detaches the event handlers
    /// even if the stop throws. Afterwards StartAsync, SetModeAsync, SetMonitoringAsync and
    /// SetGains throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { await StopAsync().ConfigureAwait(false); }
        finally
        {
            _audio.MicrophoneFrame -= OnMicrophoneFrame;
            _audio.ErrorReceived -= OnAudioError;
            if (_playback is not null) _playback.ErrorReceived -= OnMonitoringError;
        }
    }

    /// <summary>
    /// Converts clamped decibels to linear gain as 10^(dB/20): 0 dB gives 1, 6 dB about 1.995, -6
    /// dB about 0.501. The new values apply to the next frame or translated chunk.
    /// </summary>
    public void SetGains(float inputGainDb, float outputGainDb)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        Volatile.Write(ref _inputGain, MathF.Pow(10, VoiceTranslationSettings.ClampGainDb(inputGainDb) / 20));
        Volatile.Write(ref _outputGain, MathF.Pow(10, VoiceTranslationSettings.ClampGainDb(outputGainDb) / 20));
    }

    /// <summary>
    /// Returns the same array when the gain is exactly 1; otherwise writes a new array with each
    /// 16-bit sample scaled, rounded and clamped, so 20,000 at gain 2 becomes 32,767 instead of
    /// wrapping.
    /// </summary>
    private byte[] ApplyOutputGain(byte[] pcm)
    {
        var gain = Volatile.Read(ref _outputGain);
        if (gain == 1f) return pcm;
        var output = new byte[pcm.Length];
        for (var i = 0; i < pcm.Length; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i, 2)) * gain;
            var clamped = Math.Clamp(MathF.Round(sample), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(i, 2), (short)clamped);
        }
        return output;
    }

    /// <summary>
    /// Requires the main key plus every modifier set in the shortcut; Windows accepts either the
    /// left or right Windows key. Extra modifiers held down do not close the key.
    /// </summary>
    private bool IsPushToTalkDown()
    {
        if (!IsPhysicalKeyDown(_settings.PushToTalkVirtualKey)) return false;
        var modifiers = _settings.PushToTalkModifiers;
        if ((modifiers & VoiceShortcutModifiers.Control) != 0 && !IsPhysicalKeyDown(0x11) ||
            (modifiers & VoiceShortcutModifiers.Shift) != 0 && !IsPhysicalKeyDown(0x10) ||
            (modifiers & VoiceShortcutModifiers.Alt) != 0 && !IsPhysicalKeyDown(0x12) ||
            (modifiers & VoiceShortcutModifiers.Windows) != 0 &&
            (!IsPhysicalKeyDown(0x5B) && !IsPhysicalKeyDown(0x5C)))
        {
            return false;
        }
        return true;
    }

    private bool IsPhysicalKeyDown(int key)
    {
        // A non-null state from the audio service wins; null falls back to the injected poller.
        var state = _audio.GetPhysicalPushToTalkKeyState(key);
        return state ?? _isKeyDown(key);
    }

    /// <summary>
    /// Always stops current monitoring first, so a null device id just turns monitoring off.
    /// Starting needs a playback service, a Running Translated session, and a device other than the
    /// main output. While the playback starts, errors from its new session are captured instead of
    /// dropped; afterwards a captured error, cancellation, or a stop or mode change fails the call.
    /// On success the playback session id is recorded and MonitoringChanged fires. Any failure
    /// stops monitoring again.
    /// </summary>
    public async Task SetMonitoringAsync(string? outputDeviceId, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopMonitoringCoreAsync().ConfigureAwait(false);
            if (outputDeviceId is null) return;
            if (_playback is null) throw new InvalidOperationException("試聴用の再生サービスがありません。");
            if (State != VoiceTranslationState.Running || Mode != VoiceSendMode.Translated)
                throw new InvalidOperationException("翻訳音声を送信している間に試聴を開始できます。");
            if (string.IsNullOrWhiteSpace(outputDeviceId) || outputDeviceId == _settings.OutputDeviceId)
                throw new ArgumentException("試聴用のヘッドホンやスピーカーを選択してください。", nameof(outputDeviceId));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _sessionCancellation!.Token);
            lock (_routing)
            {
                _monitorStarting = true;
                // Sessions at or below this id belong to earlier playback starts, so their errors
                // are not taken as failures of this start.
                _monitorStartBaseline = _playback.SessionId;
                _monitorStartError = null;
            }
            await _playback.StartAsync(outputDeviceId, linked.Token).ConfigureAwait(false);
            lock (_routing)
            {
                var startError = _monitorStartError;
                if (startError is not null)
                    throw new IOException("試聴の開始中に再生機器が停止しました。", startError);
                if (linked.IsCancellationRequested || State != VoiceTranslationState.Running ||
                    Mode != VoiceSendMode.Translated)
                {
                    _playback.Clear();
                    linked.Token.ThrowIfCancellationRequested();
                    throw new InvalidOperationException("ボイス通訳が停止または切り替えられました。");
                }
                _monitorSessionId = _playback.SessionId;
                _monitorStarting = false;
                Volatile.Write(ref _monitoring, 1);
            }
            MonitoringChanged?.Invoke(IsMonitoring);
        }
        catch
        {
            await StopMonitoringCoreAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            lock (_routing)
            {
                _monitorStarting = false;
                _monitorStartError = null;
            }
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Raises MonitoringChanged only if monitoring was on. Errors from stopping the playback device
    /// go to MonitoringErrorReceived instead of being thrown, so mode switches and stops are not
    /// interrupted by them.
    /// </summary>
    private async Task StopMonitoringCoreAsync()
    {
        lock (_routing)
        {
            if (Interlocked.Exchange(ref _monitoring, 0) != 0) MonitoringChanged?.Invoke(false);
            _playback?.Clear();
        }
        if (_playback is null) return;
        try { await _playback.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) { MonitoringErrorReceived?.Invoke(ex); }
    }

    /// <summary>
    /// During a monitoring start, an error from the new playback session is stored for
    /// SetMonitoringAsync. Otherwise only the active monitoring session counts: monitoring is
    /// turned off at once, both events fire, and a background task under the semaphore stops the
    /// playback device if that session is still the recorded one and monitoring was not restarted.
    /// These errors never stop the translation session.
    /// </summary>
    private void OnMonitoringError(long sessionId, Exception error)
    {
        lock (_routing)
        {
            if (_monitorStarting && sessionId > _monitorStartBaseline &&
                sessionId == _playback?.SessionId)
            {
                _monitorStartError = error;
                return;
            }
            if (!IsMonitoring || sessionId != _monitorSessionId) return;
            Volatile.Write(ref _monitoring, 0);
            _playback?.Clear();
        }
        MonitoringChanged?.Invoke(false);
        MonitoringErrorReceived?.Invoke(error);
        _ = Task.Run(async () =>
        {
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            try { if (sessionId == _monitorSessionId && !IsMonitoring) await StopMonitoringCoreAsync().ConfigureAwait(false); }
            finally { _lifecycle.Release(); }
        });
    }

    /// <summary>
    /// Throws if ct is already cancelled and returns quietly when the client is no longer current
    /// or no session exists. The one-shot timer replaces any earlier one and discards the task it
    /// starts; RefreshSessionAsync handles its own exceptions.
    /// </summary>
    private void ScheduleSessionRefresh(IRealtimeSpeechTranslator client, CancellationToken ct)
    {
        CancellationTokenSource? session;
        CancellationToken sessionToken;
        lock (_routing)
        {
            ct.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_client, client) || _sessionCancellation is not { } s)
                return;
            session = s;
            sessionToken = session.Token;
            _sessionRefreshTimer?.Dispose();
            _sessionRefreshTimer = new Timer(
                _ => _ = RefreshSessionAsync(client, session, sessionToken),
                null,
                SessionRefreshInterval,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Replaces the translator client on the timer without stopping the session. After taking the
    /// semaphore it checks that the session, client, Running state and Translated mode are
    /// unchanged and no fault is flagged. It mutes with monitoring kept, disposes the old client,
    /// builds a new gate and connects, which arms the next refresh; then it commits the epoch and
    /// Translated mode. Between the mute and the commit, microphone audio and translated output are
    /// dropped.
    /// </summary>
    private async Task RefreshSessionAsync(
        IRealtimeSpeechTranslator client,
        CancellationTokenSource session,
        CancellationToken ct)
    {
        var mutedExternally = false;
        try
        {
            // Outside the inner try so a cancelled wait, which never acquired the semaphore, skips
            // the Release in the finally.
            await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (_routing)
                {
                    if (!ReferenceEquals(_sessionCancellation, session) || !ReferenceEquals(_client, client) ||
                        State != VoiceTranslationState.Running || Mode != VoiceSendMode.Translated ||
                        _faultScheduled != 0 || ct.IsCancellationRequested) return;
                }
                Logger.Info("ボイス通訳の接続が約55分に到達 — 時間上限前にセッションを更新します");
                try
                {
                    var oldClient = MuteRouting(preserveMonitoring: true);
                    if (oldClient is not null) await oldClient.DisposeAsync().ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    InitializeVoiceVad(ct);
                    await ConnectClientAsync(ct).ConfigureAwait(false);
                    lock (_routing)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (_stopPending != 0)
                        {
                            mutedExternally = true;
                            throw new OperationCanceledException("接続更新中にボイス通訳が停止されました。");
                        }
                        if (_faultScheduled != 0)
                            throw new IOException("接続更新中に音声送信の異常を検出しました。");
                        _epoch++;
                        _mode = (int)VoiceSendMode.Translated;
                    }
                    Logger.Info("ボイス通訳のセッション更新が完了しました");
                }
                catch
                {
                    var rollback = MuteRouting(preserveMonitoring: true);
                    if (rollback is not null) await rollback.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || mutedExternally) { }
            catch (Exception ex)
            {
                Logger.Error("ボイス通訳のセッション更新に失敗しました", ex);
                ScheduleFault(new IOException("ボイス通訳の接続更新に失敗しました。再開始してください。", ex), session);
            }
            finally { _lifecycle.Release(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Does nothing when VAD is disabled, leaving ProcessAsync to send plainly resampled audio. The
    /// gate is built outside the lock and published only if ct is not cancelled; otherwise it is
    /// disposed here.
    /// </summary>
    private void InitializeVoiceVad(CancellationToken ct)
    {
        if (!_settings.EnableVad) return;
        var gate = new MicrophoneVadGate(_vadFactory(), _settings);
        try
        {
            lock (_routing)
            {
                ct.ThrowIfCancellationRequested();
                _voiceVad = gate;
            }
        }
        catch
        {
            gate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resamples key-open microphone audio to 16 kHz for the detector and to 24 kHz for sending,
    /// and emits only speech frames plus pre-roll, hangover and trailing silence padding as PCM16
    /// bytes. Its own lock guards the buffers because MuteRouting may dispose it while ProcessAsync
    /// is inside Process.
    /// </summary>
    private sealed class MicrophoneVadGate : IDisposable
    {
        private const int VadSampleRate = 16000;
        private const int SendSampleRate = 24000;
        /// <summary>
        /// 512 samples at 16 kHz and 768 at 24 kHz both span 32 ms, so each detector decision
        /// covers exactly one send frame.
        /// </summary>
        private const int VadFrameSize = 512;
        private const int SendFrameSize = 768;

        private readonly IVoiceActivityDetector _detector;
        private readonly float _threshold;
        /// <summary>
        /// Millisecond settings become 24 kHz sample counts; 300 ms gives 7,200 samples.
        /// </summary>
        private readonly int _preRollSamples;
        private readonly int _hangoverSamples;
        private readonly Queue<float> _vadSamples = new();
        private readonly Queue<float> _sendSamples = new();
        /// <summary>
        /// Holds PCM16 bytes, two per sample, of recent non-speech audio to prepend when speech
        /// starts.
        /// </summary>
        private readonly Queue<byte> _preRoll = new();
        private readonly float[] _vadFrame = new float[VadFrameSize];
        private readonly float[] _sendFrame = new float[SendFrameSize];
        private readonly Lock _sync = new();
        private StreamingResampler? _vadResampler;
        private StreamingResampler? _sendResampler;
        private int _inputRate;
        private int _hangoverRemaining;
        private int _paddingRemaining;
        /// <summary>
        /// Samples at the head of _sendSamples already emitted early by the tail flush; they are
        /// skipped when their frame is processed so nothing is sent twice.
        /// </summary>
        private int _sentAheadSamples;
        /// <summary>
        /// -1 never matches a real epoch, so the first Process call always resets and builds the
        /// resamplers.
        /// </summary>
        private int _epoch = -1;
        private bool _keyOpen;
        private bool _sendingSpeech;
        private bool _lastFrameWasSpeech;
        private bool _disposed;

        /// <summary>
        /// The detector must run at 16 kHz with 512-sample frames; if that check or Reset throws,
        /// the detector is disposed here because the gate will not own it. A null detector throws
        /// InvalidOperationException.
        /// </summary>
        public MicrophoneVadGate(IVoiceActivityDetector detector, VoiceTranslationSettings settings)
        {
            _detector = detector ?? throw new InvalidOperationException("マイク用 VAD を初期化できませんでした。");
            _threshold = settings.VadThreshold;
            _preRollSamples = settings.VadPreRollMs * SendSampleRate / 1000;
            _hangoverSamples = settings.VadHangoverMs * SendSampleRate / 1000;
            try
            {
                if (_detector.SampleRate != VadSampleRate || _detector.RequiredFrameSize != VadFrameSize)
                    throw new InvalidDataException("マイク用 VAD は 16 kHz / 512 samples が必要です。");
                _detector.Reset();
            }
            catch
            {
                _detector.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the PCM16 bytes at 24 kHz to send for this input, possibly empty, and returns
        /// empty after disposal.
        /// </summary>
        public byte[] Process(float[] input, int sampleRate, bool keyOpen, int epoch)
        {
            lock (_sync)
            {
                if (_disposed) return [];
                // A rate or epoch change resets everything, including pending padding and the key
                // state.
                if (_inputRate != sampleRate || _epoch != epoch)
                {
                    ResetSignal(sampleRate);
                    _paddingRemaining = 0;
                    _keyOpen = false;
                    _epoch = epoch;
                }
                // Any key change discards buffered audio; if speech was being sent, a full 5
                // seconds of trailing silence is queued so the translator sees the utterance end.
                if (_keyOpen != keyOpen)
                {
                    var keepPadding = _sendingSpeech;
                    ResetSignal(sampleRate);
                    if (keepPadding) _paddingRemaining = VoiceSilencePaddingMs * SendSampleRate / 1000;
                    _keyOpen = keyOpen;
                }
                // With the key released only padding zeros are emitted, at most the resampled
                // input length, so padding drains at real-time pace: 10 ms of input gives up to
                // 240 zero samples, or 480 bytes.
                if (!keyOpen)
                {
                    var resampled = _sendResampler!.Resample(input);
                    return TakePadding(resampled.Length);
                }

                foreach (var sample in _vadResampler!.Resample(input)) _vadSamples.Enqueue(sample);
                foreach (var sample in _sendResampler!.Resample(input)) _sendSamples.Enqueue(sample);
                using var output = new MemoryStream();
                // Frames are taken only when both queues hold a full frame, keeping detector and
                // send audio aligned.
                while (_vadSamples.Count >= VadFrameSize && _sendSamples.Count >= SendFrameSize)
                {
                    for (var i = 0; i < VadFrameSize; i++) _vadFrame[i] = _vadSamples.Dequeue();
                    for (var i = 0; i < SendFrameSize; i++) _sendFrame[i] = _sendSamples.Dequeue();
                    var previouslySent = Math.Min(_sentAheadSamples, SendFrameSize);
                    _sentAheadSamples -= previouslySent;
                    var probability = _detector.DetectSpeechProb(_vadFrame);
                    if (!float.IsFinite(probability) || probability is < 0 or > 1)
                        throw new InvalidDataException("マイク用 VAD が不正な発話確率を返しました。");
                    var pcm = AudioFormatConverter.Float32ToPcm16(_sendFrame);
                    _lastFrameWasSpeech = probability >= _threshold;
                    // On speech onset the stored pre-roll goes out first; then the part of the
                    // frame not already sent, with hangover and padding reset to full.
                    if (_lastFrameWasSpeech)
                    {
                        if (!_sendingSpeech)
                        {
                            while (_preRoll.TryDequeue(out var oldest)) output.WriteByte(oldest);
                        }
                        output.Write(pcm.AsSpan(previouslySent * 2));
                        _sendingSpeech = true;
                        _hangoverRemaining = _hangoverSamples;
                        _paddingRemaining = VoiceSilencePaddingMs * SendSampleRate / 1000;
                    }
                    else
                    {
                        // While hangover remains, silent frames keep sending. With 1,000 samples
                        // of hangover, the first silent frame sends 768; the next sends 232, ends
                        // speech, stores the other 536 samples as pre-roll and emits up to 536
                        // padding samples.
                        var hangSamples = _sendingSpeech ? Math.Min(_hangoverRemaining, SendFrameSize) : 0;
                        if (hangSamples > previouslySent)
                            output.Write(pcm.AsSpan(previouslySent * 2, (hangSamples - previouslySent) * 2));
                        _hangoverRemaining -= hangSamples;
                        if (hangSamples < SendFrameSize)
                        {
                            _sendingSpeech = false;
                            var consumed = Math.Max(hangSamples, previouslySent);
                            var trailing = pcm.AsSpan(consumed * 2);
                            RememberPreRoll(trailing);
                            WritePadding(output, SendFrameSize - consumed);
                        }
                    }
                }
                // While speech is active, samples waiting for a full frame are sent now to cut
                // latency, limited to one frame after speech or to the remaining hangover, and
                // counted in _sentAheadSamples.
                if (_sendingSpeech)
                {
                    var tailLimit = _lastFrameWasSpeech ? SendFrameSize : _hangoverRemaining;
                    var uncaptured = Math.Min(_sendSamples.Count, tailLimit);
                    if (uncaptured > _sentAheadSamples)
                    {
                        var pcm = AudioFormatConverter.Float32ToPcm16(_sendSamples.ToArray());
                        output.Write(pcm.AsSpan(_sentAheadSamples * 2, (uncaptured - _sentAheadSamples) * 2));
                        _sentAheadSamples = uncaptured;
                    }
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Keeps only the newest preRollSamples samples, so old silence is discarded first.
        /// </summary>
        private void RememberPreRoll(ReadOnlySpan<byte> pcm)
        {
            foreach (var b in pcm) _preRoll.Enqueue(b);
            while (_preRoll.Count > _preRollSamples * 2) _preRoll.Dequeue();
        }

        /// <summary>
        /// Emits up to availableSamples of the remaining padding by extending the stream with zero
        /// bytes, then moves the position to the end so later writes append.
        /// </summary>
        private void WritePadding(MemoryStream output, int availableSamples)
        {
            var samples = Math.Min(_paddingRemaining, availableSamples);
            _paddingRemaining -= samples;
            output.SetLength(output.Length + samples * 2);
            output.Position = output.Length;
        }

        private byte[] TakePadding(int availableSamples)
        {
            var samples = Math.Min(_paddingRemaining, availableSamples);
            _paddingRemaining -= samples;
            return new byte[samples * 2];
        }

        /// <summary>
        /// Leaves padding, key state and epoch to the caller, which decides whether trailing
        /// silence survives the reset.
        /// </summary>
        private void ResetSignal(int sampleRate)
        {
            _detector.Reset();
            _vadSamples.Clear();
            _sendSamples.Clear();
            _preRoll.Clear();
            Array.Clear(_vadFrame);
            Array.Clear(_sendFrame);
            _vadResampler = new StreamingResampler(sampleRate, VadSampleRate);
            _sendResampler = new StreamingResampler(sampleRate, SendSampleRate);
            _inputRate = sampleRate;
            _hangoverRemaining = 0;
            _sentAheadSamples = 0;
            _sendingSpeech = false;
            _lastFrameWasSpeech = false;
        }

        /// <summary>
        /// Later calls do nothing, and Process returns empty once this has run.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _vadSamples.Clear();
                _sendSamples.Clear();
                _preRoll.Clear();
                Array.Clear(_vadFrame);
                Array.Clear(_sendFrame);
                _vadResampler = null;
                _sendResampler = null;
                _detector.Dispose();
            }
        }
    }
}
