/*
 * Drives the voice translation screen. It keeps a private clone of the voice settings, edits that
 * clone from bound properties, and hands each change back through
 * SettingsViewModel.UpdateVoiceTranslation. Start, stop, mode and monitoring commands call
 * IVoiceTranslationService. Service events can arrive on any thread, so they are posted to the UI
 * thread through Dispatch; there UpdateState rereads the service state and re-raises the derived
 * flags and command CanExecute. The _initializing flag silences change hooks and saving during
 * construction, device refresh and mode rollback, and the pending flags keep async operations from
 * overlapping.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RealTimeTranslator.Core.Interfaces;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.UI.ViewModels;

public partial class VoiceTranslationViewModel : ObservableObject, IDisposable
{
    private readonly IVoiceTranslationService _service;
    private readonly IVoiceAudioService _audio;
    private readonly SettingsViewModel _settingsVm;
    /// <summary>
    /// Working copy of the voice settings, cloned from the settings view model. Edits land here
    /// first and SaveSettings forwards them; StartAsync hands the service a further clone.
    /// </summary>
    private readonly VoiceTranslationSettings _settings;
    private readonly Action<Uri> _openExternalUri;
    /// <summary>
    /// Set only after RefreshDevices lists microphones and outputs without throwing. While false,
    /// DeviceStatus reports the failure and NeedsWaveLinkSetup stays false even with an empty
    /// output list.
    /// </summary>
    private bool _deviceEnumerationSucceeded;
    /// <summary>
    /// _initializing starts true so hooks fired by the constructor do not save. _operationPending
    /// covers start and mode changes, and _stopPending covers StopAsync. _stopRequested lets the
    /// start, mode and monitoring handlers ignore an OperationCanceledException that follows a
    /// stop.
    /// </summary>
    private bool _initializing = true, _disposed, _operationPending, _stopPending, _stopRequested;
    /// <summary>
    /// Last state read from the service; UpdateState refreshes it before the Can* flags are
    /// re-raised.
    /// </summary>
    private VoiceTranslationState _state;
    /// <summary>
    /// Optional. When null, the monitor output list stays empty, so monitoring cannot be switched
    /// on from this view.
    /// </summary>
    private IVoicePlaybackService? _playback;
    /// <summary>
    /// True while ToggleMonitoringAsync awaits, which locks both the monitor output picker and the
    /// toggle button.
    /// </summary>
    private bool _monitorOperationPending;

    [ObservableProperty] private VoiceAudioDevice? _selectedMicrophone;
    [ObservableProperty] private VoiceAudioDevice? _selectedOutput;
    [ObservableProperty] private OutputLanguageOption? _selectedLanguage;
    [ObservableProperty] private VoiceModeOption? _selectedMode;
    [ObservableProperty] private bool _pushToTalkEnabled;
    [ObservableProperty] private string _pttShortcutText = "F8";
    [ObservableProperty] private bool _isCapturingPttKey;
    [ObservableProperty] private bool _isMonitoring;
    [ObservableProperty] private VoiceAudioDevice? _selectedMonitorOutput;

    public string PttCaptureButtonText => IsCapturingPttKey ? "キーを押してください…" : PttShortcutText;
    public bool CanCapturePttKey => CanEditSettings && PushToTalkEnabled;
    public ObservableCollection<VoiceAudioDevice> MonitorOutputs { get; } = new();
    public bool CanEditMonitorOutput => !IsMonitoring && !_monitorOperationPending;
    /// <summary>
    /// Monitoring applies only to a running session that sends translated audio. Switching it on
    /// needs a chosen output; switching it off does not.
    /// </summary>
    public bool CanToggleMonitoring => !_monitorOperationPending
        && !_operationPending && !_stopPending
        && IsRunning && _service.Mode == VoiceSendMode.Translated
        && (IsMonitoring || SelectedMonitorOutput is not null);
    public string MonitorButtonText => IsMonitoring ? "試聴を停止" : "訳音声を試聴";
    public string MonitorStatusText => IsMonitoring
        ? "訳音声を試聴先にも同時再生しています。"
        : "試聴はオフです。ゲームへの送信は通常どおり続きます。";

    /// <summary>
    /// Called from the constructor while _initializing is true, so a key repaired here reaches
    /// _settings but is only persisted by a later SaveSettings. An unsupported key or modifier set
    /// is replaced as a pair by a fixed key with no modifiers.
    /// </summary>
    private void InitializeControls(IVoicePlaybackService? playback)
    {
        _playback = playback;
        if (!VoicePushToTalkShortcut.IsSupportedKey(_settings.PushToTalkVirtualKey)
            || !VoicePushToTalkShortcut.IsSupportedModifiers(_settings.PushToTalkModifiers))
        {
            _settings.PushToTalkVirtualKey = 119;
            _settings.PushToTalkModifiers = VoiceShortcutModifiers.None;
        }
        PttShortcutText = VoiceShortcutKey.Format(
            _settings.PushToTalkVirtualKey,
            _settings.PushToTalkModifiers);
        InitializeGamePushToTalk();
        IsMonitoring = _service.IsMonitoring;
        // Subscribed here and removed in Dispose; both handlers post their work to the UI thread.
        _service.MonitoringChanged += OnMonitoringChanged;
        _service.MonitoringErrorReceived += OnMonitoringError;
    }

    /// <summary>
    /// Only one capture can be active, so the game key capture is cancelled first. UpdateState then
    /// re-raises CanStart, which is false while either capture runs.
    /// </summary>
    public void BeginPttCapture()
    {
        if (!CanCapturePttKey) return;
        CancelGamePttCapture();
        ErrorText = string.Empty;
        IsCapturingPttKey = true;
        UpdateState();
    }

    public void CancelPttCapture()
    {
        if (!IsCapturingPttKey) return;
        IsCapturingPttKey = false;
        UpdateState();
    }

    /// <summary>
    /// Receives the key pressed during capture. A rejected key keeps capture active and only shows
    /// an error, so the user can press another key.
    /// </summary>
    public void CapturePttShortcut(int virtualKey, VoiceShortcutModifiers modifiers)
    {
        if (!IsCapturingPttKey || !CanCapturePttKey) return;
        if (!VoicePushToTalkShortcut.IsSupportedKey(virtualKey)
            || !VoicePushToTalkShortcut.IsSupportedModifiers(modifiers))
        {
            ErrorText = "このキーは登録できません。通常のキー1つと、Ctrl・Shift・Alt・Winの組み合わせを押してください。";
            return;
        }

        // Key and modifiers are stored together and saved at once. A clash with the game key is
        // not checked here; StartAsync checks it.
        _settings.PushToTalkVirtualKey = virtualKey;
        _settings.PushToTalkModifiers = modifiers;
        PttShortcutText = VoiceShortcutKey.Format(virtualKey, modifiers);
        IsCapturingPttKey = false;
        ErrorText = string.Empty;
        SaveSettings();
        UpdateState();
    }

    /// <summary>
    /// Clears the selection before the list so the picker never points at a removed item. The saved
    /// device id is then matched again, and no selection remains if that device is gone.
    /// </summary>
    private void RefreshMonitorOutputs()
    {
        // RefreshDevices calls this while _initializing is true, so clearing the selection does
        // not overwrite the saved monitor id.
        SelectedMonitorOutput = null;
        MonitorOutputs.Clear();
        if (_playback is null) return;

        foreach (var device in _playback.GetOutputs())
            MonitorOutputs.Add(device);

        SelectedMonitorOutput = MonitorOutputs.FirstOrDefault(
            device => device.Id == _settings.MonitorOutputDeviceId);
    }

    [RelayCommand(CanExecute = nameof(CanToggleMonitoring))]
    private async Task ToggleMonitoringAsync()
    {
        // Set before the await so CanToggleMonitoring turns false and a second click cannot start
        // an overlapping call.
        _monitorOperationPending = true;
        ErrorText = string.Empty;
        UpdateControlState();
        try
        {
            // The service's own IsMonitoring decides the direction: a null id turns monitoring
            // off, and the selected output id turns it on.
            await _service.SetMonitoringAsync(
                _service.IsMonitoring ? null : SelectedMonitorOutput?.Id);
        }
        catch (OperationCanceledException) when (_stopRequested)
        {
        }
        catch (Exception ex)
        {
            // A cancellation after a stop request is ignored silently. Any other failure,
            // including a cancellation with no stop, is shown here.
            ErrorText = $"訳音声を試聴できませんでした: {ex.Message}";
        }
        finally
        {
            _monitorOperationPending = false;
            // Reread from the service after success or failure, so the button reflects the actual
            // state rather than the one requested.
            IsMonitoring = _service.IsMonitoring;
            UpdateControlState();
        }
    }
    /// <summary>
    /// The enabled argument is not used. The service's current value is read when the post runs, so
    /// events that arrive out of order still settle on the latest state.
    /// </summary>
    private void OnMonitoringChanged(bool enabled)
        => Dispatch(() =>
        {
            IsMonitoring = _service.IsMonitoring;
            UpdateControlState();
        });

    private void OnMonitoringError(Exception error)
        => Dispatch(() => ErrorText = $"試聴を停止しました: {error.Message}");

    /// <summary>
    /// Re-raises only the PTT and monitoring properties. UpdateState ends with this call, and
    /// monitoring paths call it alone.
    /// </summary>
    private void UpdateControlState()
    {
        OnPropertyChanged(nameof(PttCaptureButtonText));
        OnPropertyChanged(nameof(CanCapturePttKey));
        OnPropertyChanged(nameof(GamePttCaptureButtonText));
        OnPropertyChanged(nameof(CanCaptureGamePttKey));
        OnPropertyChanged(nameof(CanEditMonitorOutput));
        OnPropertyChanged(nameof(CanToggleMonitoring));
        OnPropertyChanged(nameof(MonitorButtonText));
        OnPropertyChanged(nameof(MonitorStatusText));
        ToggleMonitoringCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedMonitorOutputChanged(VoiceAudioDevice? value)
    {
        if (_initializing) return;
        // A cleared selection is stored as string.Empty. The _initializing guard above keeps list
        // rebuilds from overwriting the saved id.
        _settings.MonitorOutputDeviceId = value?.Id ?? string.Empty;
        SaveSettings();
        UpdateControlState();
    }

    [ObservableProperty] private string _statusText = "停止中";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _errorText = string.Empty;
    [ObservableProperty] private string _transcript = string.Empty, _deviceStatus = string.Empty;
    public ObservableCollection<VoiceAudioDevice> Microphones { get; } = new();
    public ObservableCollection<VoiceAudioDevice> Outputs { get; } = new();
    /// <summary>
    /// Order matters: index 1, the Translated option, is the fallback that the constructor and
    /// ApplyModeAsync use when the saved mode matches no option.
    /// </summary>
    public ReadOnlyCollection<VoiceModeOption> ModeOptions { get; } = new([
        new VoiceModeOption(VoiceSendMode.Original, "原音を送信"),
        new VoiceModeOption(VoiceSendMode.Translated, "翻訳音声を送信"),
        new VoiceModeOption(VoiceSendMode.Muted, "ミュート")]);

    public VoiceTranslationViewModel(IVoiceTranslationService service, IVoiceAudioService audio, SettingsViewModel settingsVm, Action<Uri>? openExternalUri = null, IVoicePlaybackService? playback = null)
    {
        _service = service;
        _audio = audio;
        _settingsVm = settingsVm;
        // The default opener passes the absolute URI to the shell and disposes the returned
        // Process handle straight away.
        _openExternalUri = openExternalUri ?? (uri =>
        {
            var startInfo = new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        });
        _settings = settingsVm.Settings.VoiceTranslation.Clone();
        // Must run before anything reads the Selected VAD properties, because their getters call
        // First on the option lists built there.
        InitializeVad();
        OutputLanguageOptions = settingsVm.OutputLanguageOptions;
        // Falls back to the "en" option; First throws if the shared list lacks it.
        SelectedLanguage = OutputLanguageOptions.FirstOrDefault(x => x.Code == _settings.OutputLanguage) ?? OutputLanguageOptions.First(x => x.Code == "en");
        SelectedMode = ModeOptions.FirstOrDefault(x => x.Value == _settings.Mode) ?? ModeOptions[1];
        // Writes the resolved choices back so _settings never holds a language or mode that has no
        // matching option.
        _settings.OutputLanguage = SelectedLanguage.Code;
        _settings.Mode = SelectedMode.Value;
        PushToTalkEnabled = _settings.PushToTalkEnabled;
        InitializeControls(playback);
        InitializeGains();
        _service.StateChanged += OnStateChanged;
        _service.TranscriptReceived += OnTranscriptReceived;
        _service.LevelsChanged += OnLevelsChanged;
        _service.ErrorReceived += OnErrorReceived;
        _state = service.State;
        RefreshDevices();
        // Cleared only after RefreshDevices, so restored device selections are not saved back.
        // UpdateState then computes every flag from the final state.
        _initializing = false;
        UpdateState();
    }

    public ReadOnlyCollection<OutputLanguageOption> OutputLanguageOptions { get; }
    /// <summary>
    /// Settings lock while an operation or stop is pending, and while the session is starting,
    /// running or stopping. Other states, such as Stopped and Faulted, allow edits.
    /// </summary>
    public bool CanEditSettings => !_operationPending && !_stopPending
        && _state is not VoiceTranslationState.Starting and not VoiceTranslationState.Running and not VoiceTranslationState.Stopping;
    public bool CanStart => CanEditSettings && !IsCapturingPttKey && !IsCapturingGamePttKey
        && SelectedMicrophone is not null && SelectedOutput is not null;
    /// <summary>
    /// Stop is allowed during Starting, so a slow connect can be abandoned. StartAsync then ignores
    /// the cancellation this causes, because _stopRequested is set.
    /// </summary>
    public bool CanStop => !_stopPending && _state is VoiceTranslationState.Starting or VoiceTranslationState.Running;
    /// <summary>
    /// The mode can change while stopped or running, but not during Starting, Stopping or a pending
    /// call.
    /// </summary>
    public bool CanChangeMode => !_operationPending && !_stopPending && _state is not VoiceTranslationState.Starting and not VoiceTranslationState.Stopping;
    public bool IsRunning => _state is VoiceTranslationState.Running;
    public bool IsFaulted => _state is VoiceTranslationState.Faulted;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);
    public bool NeedsWaveLinkSetup => _deviceEnumerationSucceeded && Outputs.Count == 0;

    [RelayCommand(CanExecute = nameof(CanEditSettings))]
    private void DownloadWaveLink() => OpenWaveLinkUri("https://www.elgato.com/jp/ja/s/downloads");

    [RelayCommand(CanExecute = nameof(CanEditSettings))]
    private void OpenWaveLinkWebsite() => OpenWaveLinkUri("https://www.elgato.com/jp/ja/explorer/products/wave/wave-link-3-0-software-overview/");

    /// <summary>
    /// Launcher failures go to ErrorText instead of escaping the command.
    /// </summary>
    private void OpenWaveLinkUri(string url)
    {
        try { _openExternalUri(new Uri(url)); }
        catch (Exception ex) { ErrorText = $"Wave Link 3 の公式サイトを開けませんでした: {ex.Message}"; }
    }

    [RelayCommand(CanExecute = nameof(CanEditSettings))]
    private void RefreshDevices()
    {
        // Saves the caller's _initializing value and restores it in finally, so this works both
        // during construction and as a command. While it is true, the cleared and restored
        // selections do not overwrite saved device ids.
        var initializing = _initializing;
        _initializing = true;
        _deviceEnumerationSucceeded = false;
        try
        {
            SelectedMicrophone = null; SelectedOutput = null;
            Microphones.Clear(); Outputs.Clear();
            foreach (var device in _audio.GetMicrophones()) Microphones.Add(device);
            // Only outputs flagged IsWaveLink are offered as send targets; microphones are not
            // filtered.
            foreach (var device in _audio.GetOutputs().Where(static x => x.IsWaveLink)) Outputs.Add(device);
            // A saved id that no longer exists leaves the selection null, which disables Start
            // until the user picks again.
            SelectedMicrophone = Microphones.FirstOrDefault(x => x.Id == _settings.InputDeviceId);
            SelectedOutput = Outputs.FirstOrDefault(x => x.Id == _settings.OutputDeviceId);
            _deviceEnumerationSucceeded = true;
            ErrorText = string.Empty;
        }
        catch (Exception ex) { ErrorText = $"音声機器を取得できませんでした: {ex.Message}"; }
        // Monitor outputs use a separate try, so their failure does not mark main enumeration as
        // failed. Their message replaces ErrorText only if main enumeration succeeded, so the
        // earlier error stays visible.
        try
        {
            RefreshMonitorOutputs();
        }
        catch (Exception ex)
        {
            if (_deviceEnumerationSucceeded)
                ErrorText = $"試聴先を取得できませんでした: {ex.Message}";
        }
        finally { _initializing = initializing; UpdateState(); }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // Any active key capture ends before the start checks run.
        CancelPttCapture();
        CancelGamePttCapture();
        // Only the main keys are compared. Two bindings with the same key but different modifiers
        // are therefore still rejected when both PTT modes are on.
        if (_settings.PushToTalkEnabled && _settings.GamePushToTalkEnabled
            && _settings.PushToTalkVirtualKey == _settings.GamePushToTalkVirtualKey)
        {
            ErrorText = "ゲーム送信用PTTには、マイクの発話キーとは別の主キーを割り当ててください。";
            return;
        }
        // _stopRequested is reset, so a cancellation during this start is only ignored if
        // StopAsync is called meanwhile.
        _operationPending = true; _stopRequested = false;
        ErrorText = string.Empty; Transcript = string.Empty;
        UpdateState();
        try
        {
            SaveSettings();
            // Settings are saved before the await, and the service receives its own clone rather
            // than the working copy.
            await _service.StartAsync(_settings.Clone(), _settingsVm.Settings.OpenAIRealtime);
        }
        catch (OperationCanceledException) when (_stopRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorText = $"ボイス通訳を開始できませんでした: {ex.Message}";
        }
        finally { _operationPending = false; _state = _service.State; UpdateState(); }
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
    {
        // Guards against re-entry while a stop is awaited. Setting _stopRequested marks later
        // cancellations in start, mode or monitoring calls as expected.
        if (_stopPending) return; _stopPending = true; _stopRequested = true; UpdateState();
        try { await _service.StopAsync(); }
        catch (Exception ex) { ErrorText = $"ボイス通訳を停止できませんでした: {ex.Message}"; }
        finally { _stopPending = false; UpdateState(); }
    }

    /// <summary>
    /// Called fire-and-forget from OnSelectedModeChanged. _settings.Mode changes only after the
    /// service accepts the mode, so on failure it still holds the old value and the picker is
    /// rolled back to it.
    /// </summary>
    private async Task ApplyModeAsync(VoiceSendMode mode)
    {
        _operationPending = true; _stopRequested = false; UpdateState();
        try { await _service.SetModeAsync(mode); _settings.Mode = mode; SaveSettings(); }
        catch (Exception ex)
        {
            if (ex is not OperationCanceledException || !_stopRequested)
                ErrorText = $"送信モードを変更できませんでした: {ex.Message}";
            // The rollback runs under _initializing, so setting SelectedMode does not call
            // ApplyModeAsync again.
            _initializing = true;
            SelectedMode = ModeOptions.FirstOrDefault(x => x.Value == _settings.Mode) ?? ModeOptions[1];
            _initializing = false;
        }
        finally { _operationPending = false; UpdateState(); }
    }

    partial void OnSelectedLanguageChanged(OutputLanguageOption? value)
    { if (value is null || _initializing) return; _settings.OutputLanguage = value.Code; SaveSettings(); }
    partial void OnSelectedModeChanged(VoiceModeOption? value)
    { if (value is null || _initializing) return; _ = ApplyModeAsync(value.Value); }

    partial void OnSelectedMicrophoneChanged(VoiceAudioDevice? value)
    { if (_initializing) return; _settings.InputDeviceId = value?.Id ?? string.Empty; SaveSettings(); UpdateState(); }
    partial void OnSelectedOutputChanged(VoiceAudioDevice? value)
    { if (_initializing) return; _settings.OutputDeviceId = value?.Id ?? string.Empty; SaveSettings(); UpdateState(); }
    partial void OnPushToTalkEnabledChanged(bool value)
    { if (_initializing) return; _settings.PushToTalkEnabled = value; if (!value) CancelPttCapture(); SaveSettings(); UpdateControlState(); }

    /// <summary>
    /// Suppressed while _initializing, so changes from construction, refresh and rollback are not
    /// persisted.
    /// </summary>
    private void SaveSettings() { if (!_initializing) _settingsVm.UpdateVoiceTranslation(_settings); }

    private void UpdateState()
    {
        _state = _service.State;
        // Captures are forced off once settings lock, for example when a start begins.
        if (!CanEditSettings) { IsCapturingPttKey = false; IsCapturingGamePttKey = false; }
        // Checked in priority order: failed enumeration, then no outputs, then no microphones,
        // then a missing selection, and finally ready.
        DeviceStatus = !_deviceEnumerationSucceeded ? "音声機器を確認できませんでした。エラーを確認し、機器一覧を更新してください。"
            : Outputs.Count == 0 ? "Wave Link 3 が見つかりません。画面内の「Wave Link 3 の初回設定」から導入できます。"
            : Microphones.Count == 0 ? "利用できるマイクがありません。接続して一覧を更新してください。"
            : SelectedMicrophone is null || SelectedOutput is null ? "使用するマイクと Wave Link の翻訳専用チャンネルを選択してください。以前の送信先は再選択が必要です。"
            : "選択した機器へ送信します。";
        // A pending stop takes priority over the service state, because the service may still
        // report Running while StopAsync is awaiting.
        StatusText = _stopPending ? "停止処理中…" : _state switch { VoiceTranslationState.Starting => "接続中…", VoiceTranslationState.Running => "送信中", VoiceTranslationState.Stopping => "停止処理中…", VoiceTranslationState.Faulted => "エラーで停止しました", _ => "停止中" };
        // Meters and clip holds are zeroed once the session is stopped or faulted, so old readings
        // do not stay on screen.
        if (_state is VoiceTranslationState.Stopped or VoiceTranslationState.Faulted)
        {
            InputLevel = OutputLevel = 0;
            IsInputClipping = IsOutputClipping = false;
            _inputClipUntil = _outputClipUntil = 0;
        }
        OnPropertyChanged(nameof(CanEditSettings)); OnPropertyChanged(nameof(CanEditVadSettings));
        OnPropertyChanged(nameof(CanStart)); OnPropertyChanged(nameof(CanStop)); OnPropertyChanged(nameof(CanChangeMode));
        OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(IsFaulted)); OnPropertyChanged(nameof(NeedsWaveLinkSetup));
        StartCommand.NotifyCanExecuteChanged(); StopCommand.NotifyCanExecuteChanged();
        RefreshDevicesCommand.NotifyCanExecuteChanged();
        DownloadWaveLinkCommand.NotifyCanExecuteChanged(); OpenWaveLinkWebsiteCommand.NotifyCanExecuteChanged();
        UpdateControlState();
    }

    private void Dispatch(Action action)
    {
        // A post that runs after Dispose is dropped. Service events can therefore still be queued
        // safely during teardown.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed) return;
            action();
        });
    }
    private void OnStateChanged(VoiceTranslationState state) => Dispatch(UpdateState);
    private void OnTranscriptReceived(string text) => Dispatch(() => Transcript = text);
    private void OnLevelsChanged(float input, float output) => Dispatch(() => {
        // Levels arrive as fractions and are stored as percentages clamped to 0–100; for example,
        // 0.5 becomes 50 and 1.3 becomes 100.
        InputLevel = Math.Clamp(input * 100, 0, 100);
        OutputLevel = Math.Clamp(output * 100, 0, 100);
        UpdateClippingIndicators();
    });
    private void OnErrorReceived(Exception error) => Dispatch(() => ErrorText = error.Message);

    /// <summary>
    /// Ends any capture, marks the instance disposed so queued posts become no-ops, then detaches
    /// every service handler attached in the constructor and InitializeControls.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        CancelPttCapture();
        CancelGamePttCapture();
        _disposed = true;
        _service.StateChanged -= OnStateChanged; _service.TranscriptReceived -= OnTranscriptReceived;
        _service.LevelsChanged -= OnLevelsChanged; _service.ErrorReceived -= OnErrorReceived;
        _service.MonitoringChanged -= OnMonitoringChanged;
        _service.MonitoringErrorReceived -= OnMonitoringError;
        GC.SuppressFinalize(this);
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(InputLevelNorm), nameof(InputLevelText))] private double _inputLevel;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OutputLevelNorm), nameof(OutputLevelText))] private double _outputLevel;
    [ObservableProperty] private double _inputGainDb;
    [ObservableProperty] private double _outputGainDb;
    [ObservableProperty] private bool _isInputClipping;
    [ObservableProperty] private bool _isOutputClipping;
    /// <summary>
    /// Tick-count deadlines until which each clip indicator stays lit.
    /// </summary>
    private long _inputClipUntil;
    private long _outputClipUntil;

    public double InputLevelNorm => NormalizeLevel(InputLevel);
    public double OutputLevelNorm => NormalizeLevel(OutputLevel);
    public string InputLevelText => FormatLevel(InputLevel);
    public string OutputLevelText => FormatLevel(OutputLevel);

    /// <summary>
    /// Clamps the stored gains and writes them to both the properties and _settings. ApplyGains
    /// returns early here because _initializing is still true.
    /// </summary>
    private void InitializeGains()
    {
        InputGainDb = _settings.InputGainDb = VoiceTranslationSettings.ClampGainDb(_settings.InputGainDb);
        OutputGainDb = _settings.OutputGainDb = VoiceTranslationSettings.ClampGainDb(_settings.OutputGainDb);
    }

    /// <summary>
    /// Runs on every gain change. A non-finite value becomes 0 and an out-of-range value becomes
    /// its limit, and the method then returns. That assignment fires the hook again, and the second
    /// pass, now in range, applies and saves. For example, NaN is reset to 0 and only 0 dB reaches
    /// the service.
    /// </summary>
    private void ApplyGains()
    {
        if (_initializing || _disposed) return;
        var inputGain = double.IsFinite(InputGainDb) ? Math.Clamp(InputGainDb, VoiceTranslationSettings.MinimumGainDb, VoiceTranslationSettings.MaximumGainDb) : 0;
        var outputGain = double.IsFinite(OutputGainDb) ? Math.Clamp(OutputGainDb, VoiceTranslationSettings.MinimumGainDb, VoiceTranslationSettings.MaximumGainDb) : 0;
        if (InputGainDb != inputGain) { InputGainDb = inputGain; return; }
        if (OutputGainDb != outputGain) { OutputGainDb = outputGain; return; }
        _settings.InputGainDb = (float)inputGain;
        _settings.OutputGainDb = (float)outputGain;
        // Gains go to the service whatever the session state, and this path is not gated by
        // CanEditSettings.
        _service.SetGains((float)inputGain, (float)outputGain);
        SaveSettings();
    }

    partial void OnInputGainDbChanged(double value) => ApplyGains();
    partial void OnOutputGainDbChanged(double value) => ApplyGains();
    [RelayCommand] private void ResetInputGain() => InputGainDb = 0;
    [RelayCommand] private void ResetOutputGain() => OutputGainDb = 0;

    /// <summary>
    /// Converts a 0–100 percent peak to dBFS: 100 gives 0, 50 gives about -6.0 and 10 gives -20.
    /// Zero or below maps to -120 to avoid the logarithm of zero.
    /// </summary>
    private static double PeakDb(double percent) =>
        percent <= 0 ? -120d
            : 20 * Math.Log10(percent / 100);
    /// <summary>
    /// Maps -60 to 0 dBFS linearly onto 0 to 1. For example, 10 percent (-20 dB) gives about 0.667,
    /// and 0.1 percent or less gives 0.
    /// </summary>
    private static double NormalizeLevel(double percent) =>
        Math.Clamp((PeakDb(percent) + 60) / 60, 0, 1);
    /// <summary>
    /// Peaks at or below -60 dB show as minus infinity; 50 percent shows as -6.0 dBFS.
    /// </summary>
    private static string FormatLevel(double percent) =>
        PeakDb(percent) <= -60d ? "-∞ dBFS" : $"{PeakDb(percent):0.0} dBFS";

    /// <summary>
    /// A peak at or above -0.1 dBFS, about 98.9 percent, pushes that meter's deadline 1500 ms
    /// ahead. The flags are recomputed only when levels arrive, so an indicator goes off at the
    /// first level event after its deadline.
    /// </summary>
    private void UpdateClippingIndicators()
    {
        var now = Environment.TickCount64;
        if (PeakDb(InputLevel) >= -0.1) _inputClipUntil = now + 1500;
        if (PeakDb(OutputLevel) >= -0.1) _outputClipUntil = now + 1500;
        IsInputClipping = now < _inputClipUntil;
        IsOutputClipping = now < _outputClipUntil;
    }

    [ObservableProperty] private bool _isCapturingGamePttKey;
    [ObservableProperty] private string _gamePttShortcutText = "F9";

    /// <summary>
    /// Backed directly by _settings. Ignored while settings are locked; turning it off ends any
    /// game key capture.
    /// </summary>
    public bool GamePushToTalkEnabled
    {
        get => _settings.GamePushToTalkEnabled;
        set
        {
            if (!CanEditSettings || value == _settings.GamePushToTalkEnabled) return;
            _settings.GamePushToTalkEnabled = value;
            if (!value) CancelGamePttCapture();
            OnPropertyChanged();
            SaveSettings();
            UpdateControlState();
        }
    }

    public string GamePttCaptureButtonText => IsCapturingGamePttKey ? "キーを押してください…" : GamePttShortcutText;
    public bool CanCaptureGamePttKey => CanEditSettings && GamePushToTalkEnabled;

    /// <summary>
    /// Same repair as the main key, with its own fixed default key; InitializeControls calls it
    /// during construction.
    /// </summary>
    private void InitializeGamePushToTalk()
    {
        if (!VoicePushToTalkShortcut.IsSupportedKey(_settings.GamePushToTalkVirtualKey)
            || !VoicePushToTalkShortcut.IsSupportedModifiers(_settings.GamePushToTalkModifiers))
        {
            _settings.GamePushToTalkVirtualKey = 120;
            _settings.GamePushToTalkModifiers = VoiceShortcutModifiers.None;
        }
        GamePttShortcutText = VoiceShortcutKey.Format(_settings.GamePushToTalkVirtualKey, _settings.GamePushToTalkModifiers);
    }

    /// <summary>
    /// Mirrors BeginPttCapture, and cancels the main key capture first so only one capture runs.
    /// </summary>
    public void BeginGamePttCapture()
    {
        if (!CanCaptureGamePttKey) return;
        CancelPttCapture();
        ErrorText = string.Empty;
        IsCapturingGamePttKey = true;
        UpdateState();
    }

    public void CancelGamePttCapture()
    {
        if (!IsCapturingGamePttKey) return;
        IsCapturingGamePttKey = false;
        UpdateState();
    }

    /// <summary>
    /// Mirrors CapturePttShortcut for the game key. A clash with the main key is caught only when
    /// StartAsync runs.
    /// </summary>
    public void CaptureGamePttShortcut(int virtualKey, VoiceShortcutModifiers modifiers)
    {
        if (!IsCapturingGamePttKey || !CanCaptureGamePttKey) return;
        if (!VoicePushToTalkShortcut.IsSupportedKey(virtualKey) || !VoicePushToTalkShortcut.IsSupportedModifiers(modifiers))
        {
            ErrorText = "このキーは登録できません。通常のキー1つと、Ctrl・Shift・Alt・Winの組み合わせを押してください。";
            return;
        }

        _settings.GamePushToTalkVirtualKey = virtualKey;
        _settings.GamePushToTalkModifiers = modifiers;
        GamePttShortcutText = VoiceShortcutKey.Format(virtualKey, modifiers);
        IsCapturingGamePttKey = false;
        ErrorText = string.Empty;
        SaveSettings();
        UpdateState();
    }

    /// <summary>
    /// Assigned by InitializeVad during construction and not replaced afterwards.
    /// </summary>
    public ReadOnlyCollection<VadThresholdOption> VadThresholdOptions { get; private set; }
    public ReadOnlyCollection<VadDurationOption> VadPreRollOptions { get; private set; }
    public ReadOnlyCollection<VadDurationOption> VadHangoverOptions { get; private set; }
    /// <summary>
    /// VAD details are editable only while settings are unlocked and VAD is enabled.
    /// </summary>
    public bool CanEditVadSettings => CanEditSettings && EnableVad;

    /// <summary>
    /// Backed by _settings. The setter also re-raises CanEditVadSettings, because the detail
    /// pickers depend on this flag.
    /// </summary>
    public bool EnableVad
    {
        get => _settings.EnableVad;
        set
        {
            if (!CanEditSettings || value == _settings.EnableVad) return;
            _settings.EnableVad = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanEditVadSettings));
            SaveSettings();
        }
    }

    public VadThresholdOption SelectedVadThreshold
    {
        // Relies on the list holding an option equal to the stored value; otherwise First throws.
        // The setter accepts only options from this list.
        get => VadThresholdOptions.First(option => option.Value == _settings.VadThreshold);
        set
        {
            if (!CanEditVadSettings || value is null || !VadThresholdOptions.Contains(value)
                || value.Value == _settings.VadThreshold) return;
            _settings.VadThreshold = value.Value;
            OnPropertyChanged();
            SaveSettings();
        }
    }

    public VadDurationOption SelectedVadPreRoll
    {
        // Matched by milliseconds against the stored pre-roll; the setter has the same guards as
        // the threshold.
        get => VadPreRollOptions.First(option => option.Milliseconds == _settings.VadPreRollMs);
        set
        {
            if (!CanEditVadSettings || value is null || !VadPreRollOptions.Contains(value)
                || value.Milliseconds == _settings.VadPreRollMs) return;
            _settings.VadPreRollMs = value.Milliseconds;
            OnPropertyChanged();
            SaveSettings();
        }
    }

    public VadDurationOption SelectedVadHangover
    {
        // Matched by milliseconds against the stored hangover; the setter has the same guards as
        // the threshold.
        get => VadHangoverOptions.First(option => option.Milliseconds == _settings.VadHangoverMs);
        set
        {
            if (!CanEditVadSettings || value is null || !VadHangoverOptions.Contains(value)
                || value.Milliseconds == _settings.VadHangoverMs) return;
            _settings.VadHangoverMs = value.Milliseconds;
            OnPropertyChanged();
            SaveSettings();
        }
    }

    private void InitializeVad()
    {
        // Normalizes the stored VAD values first, then passes each normalized value to its factory
        // when building the option lists.
        _settings.NormalizeVadSettings();
        VadThresholdOptions = VadOptionFactory.CreateThresholdOptions(_settings.VadThreshold);
        VadPreRollOptions = VadOptionFactory.CreatePreRollOptions(_settings.VadPreRollMs);
        VadHangoverOptions = VadOptionFactory.CreateHangoverOptions(_settings.VadHangoverMs);
    }
}
