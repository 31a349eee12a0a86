using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RealTimeTranslator.Core.Interfaces;
using RealTimeTranslator.Core.Models;
using RealTimeTranslator.Core.Services;
using RealTimeTranslator.UI.ViewModels;
using RealTimeTranslator.UI.Views;

namespace RealTimeTranslator.Tests;

/// <summary>
/// Shares the device files with the other tests in the collection, so these run one at a time.
/// </summary>
[Collection(nameof(StandInDevices))]
public sealed class UiTests
{
    private static string TempDirectory() => Directory.CreateTempSubdirectory("rtt-settings-").FullName;

    /// <summary>
    /// First throws if no control has the id, so a renamed automation id fails here.
    /// </summary>
    private static T Find<T>(Control root, string automationId) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(control => AutomationProperties.GetAutomationId(control) == automationId);

    /// <summary>Runs the UI thread's queued work until the condition holds.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // At most 250 rounds of 20 ms, about 5 s, before the final assert fails.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            // The test holds the UI thread, so posted work runs only when pumped here.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    private sealed record Harness(
        VoiceTranslationViewModel ViewModel, VoiceTranslationService Service, FakeVoiceAudio Audio,
        FakeTranslator Client, SettingsService Settings);

    private static Harness Create(
        string directory, IVoicePlaybackService? playback = null, string apiKey = "key", FakeVoiceAudio? audio = null,
        Action<Uri>? openUri = null)
    {
        var settingsService = new SettingsService(directory);
        var settings = settingsService.Load();
        // Set in memory only; the settings file is not written.
        settings.OpenAIRealtime.ApiKey = apiKey;
        audio ??= new FakeVoiceAudio();
        var client = new FakeTranslator();
        // The factory returns the same fake on every start, so the test can watch what it sent.
        var service = new VoiceTranslationService(audio, () => client, playback: playback);
        var viewModel = new VoiceTranslationViewModel(service, audio, new SettingsViewModel(settingsService, settings), openUri ?? (_ => { }), playback);
        return new Harness(viewModel, service, audio, client, settingsService);
    }

    [AvaloniaFact]
    public void TheStartWindowShowsTheViewWithTheDeviceListsOfTheServices()
    {
        // Built with the real services, so the lists come from the devices in StandInDevices.
        var window = new MainWindow(new SettingsService(TempDirectory()));
        window.Show();
        var view = Assert.IsType<VoiceTranslationView>(window.Content);

        Assert.Equal(["マイク (USB Microphone)"], Find<ComboBox>(view, "VoiceMicrophone").Items.Cast<VoiceAudioDevice>().Select(d => d.Name));
        Assert.Equal(["Aux 1 (Elgato Virtual Audio)"], Find<ComboBox>(view, "VoiceOutput").Items.Cast<VoiceAudioDevice>().Select(d => d.Name));
        Assert.Equal(["ヘッドホン (Realtek USB Audio)"], Find<ComboBox>(view, "VoiceMonitorOutput").Items.Cast<VoiceAudioDevice>().Select(d => d.Name));
        Assert.False(Find<HeaderedContentControl>(view, "VoiceWaveLinkSetupCard").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task KeyRegistrationThroughTheViewSavesTheShortcutAndRefusesWhatItCannotUse()
    {
        var directory = TempDirectory();
        var harness = Create(directory);
        var view = new VoiceTranslationView { DataContext = harness.ViewModel };
        var window = new Window { Content = view };
        window.Show();
        var key = Find<Button>(view, "VoicePttKey");

        // Focus comes first because losing focus ends key capture, as checked below.
        key.Focus();
        key.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(harness.ViewModel.IsCapturingPttKey);
        // A modifier alone does not finish capture.
        window.KeyPressQwerty(PhysicalKey.ControlLeft, RawInputModifiers.Control);
        Assert.True(harness.ViewModel.IsCapturingPttKey);
        window.KeyPressQwerty(PhysicalKey.F7, RawInputModifiers.Control);
        Assert.Equal("Ctrl+F7", key.Content);
        // Saving is asynchronous, so the test waits for the file instead of reading it at once.
        await Until(() => new SettingsService(directory).Load().VoiceTranslation is { PushToTalkVirtualKey: 0x76, PushToTalkModifiers: VoiceShortcutModifiers.Control });

        key.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A key off the supported list shows an error, keeps capture on and leaves the old
        // shortcut.
        window.KeyPress(Key.VolumeUp, RawInputModifiers.None, PhysicalKey.AudioVolumeUp, null);
        Assert.StartsWith("このキーは登録できません", harness.ViewModel.ErrorText);
        Assert.True(harness.ViewModel.IsCapturingPttKey);
        Find<Button>(view, "VoiceRefreshDevices").Focus();
        Assert.False(harness.ViewModel.IsCapturingPttKey);
        Assert.Equal("Ctrl+F7", harness.ViewModel.PttShortcutText);

        key.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The numpad comma arrives as Key.Separator and is accepted under that name.
        window.KeyPress(Key.Separator, RawInputModifiers.None, PhysicalKey.NumPadComma, null);
        Assert.Equal("Separator", harness.ViewModel.PttShortcutText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ThePushToTalkKeysMustDifferInTheirMainKey()
    {
        var harness = Create(TempDirectory());
        var view = new VoiceTranslationView { DataContext = harness.ViewModel };
        var window = new Window { Content = view };
        window.Show();
        harness.ViewModel.GamePushToTalkEnabled = true;
        var gameKey = Find<Button>(view, "GamePttKey");
        gameKey.Focus();
        gameKey.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.KeyPressQwerty(PhysicalKey.F8, RawInputModifiers.Shift);
        Assert.Equal("Shift+F8", harness.ViewModel.GamePttShortcutText);

        // Start is refused, so the voice shortcut's main key is also F8; different modifiers are
        // not enough.
        await harness.ViewModel.StartCommand.ExecuteAsync(null);

        Assert.Contains("別の主キー", harness.ViewModel.ErrorText);
        Assert.Equal(VoiceTranslationState.Stopped, harness.Service.State);
        window.Close();
    }

    [AvaloniaFact]
    public async Task StartAndStopUpdateStatusButtonsAndMetersAndAModeChangeReachesTheService()
    {
        var harness = Create(TempDirectory());
        var vm = harness.ViewModel;
        vm.SelectedMicrophone = vm.Microphones[0];
        vm.SelectedOutput = vm.Outputs[0];
        // Push-to-talk and VAD are off, so every frame is sent without a key press or speech
        // decision.
        vm.PushToTalkEnabled = false;
        vm.EnableVad = false;
        Assert.True(vm.StartCommand.CanExecute(null));

        await vm.StartCommand.ExecuteAsync(null);
        Assert.Equal(("送信中", true, false, true), (vm.StatusText, vm.IsRunning, vm.StartCommand.CanExecute(null), vm.StopCommand.CanExecute(null)));
        // Not awaited yet, so the meter can be polled while the audio plays.
        var speaking = harness.Audio.SpeakAsync(StandInDevices.Tone(48000, 2, 0.5f), 48000);
        await Until(() => vm.InputLevel > 40);
        await speaking;
        Assert.NotEmpty(harness.Client.Sent);

        // The mode change reaches the service asynchronously, hence the wait.
        vm.SelectedMode = vm.ModeOptions.First(option => option.Value == VoiceSendMode.Original);
        await Until(() => harness.Service.Mode == VoiceSendMode.Original);

        await vm.StopCommand.ExecuteAsync(null);
        await Until(() => vm.StatusText == "停止中");
        // Stopping resets the meter to zero.
        Assert.Equal((0d, false, true), (vm.InputLevel, vm.IsRunning, vm.StartCommand.CanExecute(null)));
    }

    [AvaloniaFact]
    public async Task AFailedStartShowsItsError()
    {
        var harness = Create(TempDirectory(), apiKey: "");
        var vm = harness.ViewModel;
        vm.SelectedMicrophone = vm.Microphones[0];
        vm.SelectedOutput = vm.Outputs[0];

        await vm.StartCommand.ExecuteAsync(null);

        Assert.Equal("ボイス通訳を開始できませんでした: API設定タブで OpenAI API キーを入力してください。", vm.ErrorText);
        Assert.True(vm.IsFaulted);
        Assert.Equal("エラーで停止しました", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task MonitoringCanBeToggledOnlyInTranslatedModeWithATargetChosen()
    {
        // A real playback service, which writes the monitor audio to headphones.wav.
        await using var playback = new VoicePlaybackService();
        var harness = Create(TempDirectory(), playback);
        var vm = harness.ViewModel;
        vm.SelectedMicrophone = vm.Microphones[0];
        vm.SelectedOutput = vm.Outputs[0];
        vm.EnableVad = false;
        // Monitoring needs a running session, translated mode and a monitor target, and each is
        // added in turn below.
        Assert.False(vm.ToggleMonitoringCommand.CanExecute(null));

        await vm.StartCommand.ExecuteAsync(null);
        Assert.False(vm.ToggleMonitoringCommand.CanExecute(null));
        vm.SelectedMonitorOutput = vm.MonitorOutputs.Single();
        Assert.True(vm.ToggleMonitoringCommand.CanExecute(null));
        await vm.ToggleMonitoringCommand.ExecuteAsync(null);
        Assert.True(vm.IsMonitoring);
        Assert.Equal("試聴を停止", vm.MonitorButtonText);
        // 0.3 s of a 0.5 tone arrives as translated audio for both the channel and the monitor.
        harness.Client.RaiseAudio(AudioFormatConverter.Float32ToPcm16(StandInDevices.Tone(24000, 0.3, 0.5f)));
        // Gives playback time to write the audio before the mode changes.
        await Task.Delay(500, TestContext.Current.CancellationToken);

        vm.SelectedMode = vm.ModeOptions.First(option => option.Value == VoiceSendMode.Original);
        // Leaving translated mode turns monitoring off.
        await Until(() => harness.Service.Mode == VoiceSendMode.Original && !vm.IsMonitoring);
        Assert.False(vm.ToggleMonitoringCommand.CanExecute(null));
        await vm.StopCommand.ExecuteAsync(null);
        // The headphones played the translated voice as well as the channel.
        Assert.InRange(StandInDevices.ReadOutput("headphones.wav").Max(), 0.48f, 0.52f);
        Assert.NotEmpty(harness.Audio.Written);
    }

    [AvaloniaFact]
    public void WithoutAWaveLinkOutputTheSetupCardOpensTheOfficialPages()
    {
        var opened = new List<Uri>();
        var vm = Create(TempDirectory(), audio: new FakeVoiceAudio { HasWaveLink = false }, openUri: opened.Add).ViewModel;
        var view = new VoiceTranslationView { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();

        Assert.True(Find<HeaderedContentControl>(view, "VoiceWaveLinkSetupCard").IsVisible);
        Find<Button>(view, "VoiceWaveLinkDownload").Command!.Execute(null);
        Find<Button>(view, "VoiceWaveLinkWebsite").Command!.Execute(null);
        // Each button opens one page, both on this host.
        Assert.All(opened, uri => Assert.Equal("www.elgato.com", uri.Host));
        Assert.Equal(2, opened.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChoicesMadeInTheViewModelAreRestoredAfterARestart()
    {
        var directory = TempDirectory();
        var first = Create(directory).ViewModel;
        first.SelectedMicrophone = first.Microphones[0];
        first.SelectedLanguage = first.OutputLanguageOptions.First(option => option.Code == "fr");
        first.OutputGainDb = -6;
        first.SelectedVadHangover = first.VadHangoverOptions.First(option => option.Milliseconds == 500);
        // The test waits only for the last choice; the restart below checks that the earlier ones
        // were saved too.
        await Until(() => new SettingsService(directory).Load().VoiceTranslation.VadHangoverMs == 500);
        // Released before a second instance loads the same directory.
        first.Dispose();

        var second = Create(directory).ViewModel;

        Assert.Equal(("mic", "fr", -6d, 500), (second.SelectedMicrophone?.Id, second.SelectedLanguage?.Code, second.OutputGainDb, second.SelectedVadHangover.Milliseconds));
    }
}
