using RealTimeTranslator.Core.Models;
using RealTimeTranslator.Core.Services;

namespace RealTimeTranslator.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel. These need that because each rewrites the
/// same microphone and output WAV files.
/// </summary>
[Collection(nameof(StandInDevices))]
public sealed class AudioJobTests
{
    [Fact]
    public void DeviceListsOfferThePhysicalMicrophoneTheWaveLinkChannelAndTheHeadphones()
    {
        var audio = new VoiceAudioService();
        var playback = new VoicePlaybackService();

        Assert.Equal([StandInDevices.Microphone], audio.GetMicrophones().Select(device => device.Id));
        var output = Assert.Single(audio.GetOutputs());
        Assert.Equal((StandInDevices.WaveLinkAux1, true), (output.Id, output.IsWaveLink));
        Assert.Equal([StandInDevices.Headphones], playback.GetOutputs().Select(device => device.Id));
    }

    [Fact]
    public async Task OriginalModeSendsTheMicrophoneToTheChannelScaledByTheOutputGain()
    {
        StandInDevices.WriteMicrophone(StandInDevices.Tone(48000, 0.6, 0.5f), 48000);
        await using var audio = new VoiceAudioService();
        // The client factory throws, so Original mode is expected to run without ever creating a
        // translation client.
        await using var service = new VoiceTranslationService(audio, () => throw new InvalidOperationException());
        var settings = new VoiceTranslationSettings
        {
            InputDeviceId = StandInDevices.Microphone,
            OutputDeviceId = StandInDevices.WaveLinkAux1,
            Mode = VoiceSendMode.Original,
            PushToTalkEnabled = false,
            OutputGainDb = -6,
        };

        await service.StartAsync(settings, new OpenAIRealtimeSettings(), TestContext.Current.CancellationToken);
        Assert.Equal(VoiceTranslationState.Running, service.State);
        // 1200 ms leaves room for the 0.6 s tone to pass through capture and playback before the
        // stop.
        await Task.Delay(1200, TestContext.Current.CancellationToken);
        await service.StopAsync();

        Assert.Equal(VoiceTranslationState.Stopped, service.State);
        var written = StandInDevices.ReadOutput("wave-link-aux-1.wav");
        var loud = written.Count(sample => Math.Abs(sample) > 0.1f);
        // About 0.6 s of a 0.5 tone arrives at half amplitude (-6 dB), resampled 48 to 24 to 48 kHz.
        Assert.InRange(written.Max(), 0.24f, 0.26f);
        // 0.6 s at 48 kHz is 28800 samples, so the range accepts 14400 up to 28800 loud ones.
        Assert.InRange(loud, 48000 * 0.6 * 0.5, 48000 * 0.6);
    }

    [Fact]
    public async Task TranslatedModeSendsTheEchoedVoiceToTheChannelAndShowsTheTranscript()
    {
        StandInDevices.WriteMicrophone(StandInDevices.Tone(48000, 0.6, 0.5f), 48000);
        await using var host = await TranslationServiceHost.StartAsync();
        await using var audio = new VoiceAudioService();
        await using var service = new VoiceTranslationService(audio, () => new OpenAIRealtimeTranslationClient());
        var transcript = new TaskCompletionSource<string>();
        service.TranscriptReceived += text => transcript.TrySetResult(text);
        var settings = new VoiceTranslationSettings
        {
            InputDeviceId = StandInDevices.Microphone,
            OutputDeviceId = StandInDevices.WaveLinkAux1,
            Mode = VoiceSendMode.Translated,
            OutputLanguage = "de",
            PushToTalkEnabled = false,
            EnableVad = false,
        };

        await service.StartAsync(settings, host.Settings(), TestContext.Current.CancellationToken);
        // The expected transcript carries the output language and the 0.6 s length of the tone
        // that was sent.
        Assert.Equal("[de] 0.6 s", await transcript.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
        await Task.Delay(600, TestContext.Current.CancellationToken);
        await service.StopAsync();

        var written = StandInDevices.ReadOutput("wave-link-aux-1.wav");
        // With no OutputGainDb set, the tone comes back near its 0.5 peak, against 0.25 at -6 dB.
        Assert.InRange(written.Max(), 0.48f, 0.52f);
        Assert.InRange(written.Count(sample => Math.Abs(sample) > 0.2f), 48000 * 0.6 * 0.5, 48000 * 0.6);
    }

    [Fact]
    public async Task PushToTalkSendsSilenceWhileTheKeyIsUp()
    {
        StandInDevices.WriteMicrophone(StandInDevices.Tone(48000, 0.6, 0.5f), 48000);
        await using var audio = new VoiceAudioService();
        var asked = new HashSet<int>();
        await using var service = new VoiceTranslationService(
            audio, () => throw new InvalidOperationException(), isKeyDown: key => { lock (asked) asked.Add(key); return false; });
        var settings = new VoiceTranslationSettings
        {
            InputDeviceId = StandInDevices.Microphone,
            OutputDeviceId = StandInDevices.WaveLinkAux1,
            Mode = VoiceSendMode.Original,
            PushToTalkEnabled = true,
            PushToTalkVirtualKey = 0x77,
        };

        await service.StartAsync(settings, new OpenAIRealtimeSettings(), TestContext.Current.CancellationToken);
        await Task.Delay(900, TestContext.Current.CancellationToken);
        await service.StopAsync();

        Assert.Contains(0x77, asked);
        Assert.All(StandInDevices.ReadOutput("wave-link-aux-1.wav"), sample => Assert.Equal(0f, sample));
    }

    private sealed class RecordingController : RealTimeTranslator.Core.Interfaces.IGamePushToTalkController
    {
        /// <summary>
        /// Volatile because the test loop polls it while the service may set it from another
        /// thread.
        /// </summary>
        public volatile bool Pressed;
        public int Presses;
        public bool IsPhysicalKeyDown(int virtualKey) => false;
        public void Press() { Pressed = true; Presses++; }
        public void Release() => Pressed = false;
        public void Dispose() => Release();
    }

    [Fact]
    public async Task GamePushToTalkHoldsTheGameKeyWhileTranslatedSpeechPlays()
    {
        // 0.1 s of silence at 48 kHz, so only the fake translator's audio can be loud.
        StandInDevices.WriteMicrophone(new float[4800], 48000);
        var controller = new RecordingController();
        VoiceTranslationSettings? configured = null;
        await using var audio = new VoiceAudioService(settings => { configured = settings; return controller; });
        var client = new FakeTranslator();
        await using var service = new VoiceTranslationService(audio, () => client);
        var settings = new VoiceTranslationSettings
        {
            InputDeviceId = StandInDevices.Microphone,
            OutputDeviceId = StandInDevices.WaveLinkAux1,
            PushToTalkEnabled = false,
            EnableVad = false,
            GamePushToTalkEnabled = true,
            GamePushToTalkVirtualKey = 0x78,
        };
        await service.StartAsync(settings, new OpenAIRealtimeSettings { ApiKey = "key" }, TestContext.Current.CancellationToken);
        Assert.False(controller.Pressed);

        // 0.4 s at 24 kHz is 9600 samples, handed in as 16-bit PCM as the translator's audio.
        client.RaiseAudio(AudioFormatConverter.Float32ToPcm16(StandInDevices.Tone(24000, 0.4, 0.5f)));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!controller.Pressed && clock.ElapsedMilliseconds < 2000) await Task.Delay(5, TestContext.Current.CancellationToken);
        Assert.True(controller.Pressed);
        // 100 ms of lead, 400 ms of speech, then the key comes up 300 ms after the last sound.
        while (controller.Pressed && clock.ElapsedMilliseconds < 3000) await Task.Delay(10, TestContext.Current.CancellationToken);
        // About 100 + 400 + 300 = 800 ms after the audio was raised; the range allows for timing
        // slack.
        Assert.InRange(clock.ElapsedMilliseconds, 700, 1500);
        await service.StopAsync();

        // One utterance gives exactly one press, and the factory received the configured game key.
        Assert.Equal((1, 0x78), (controller.Presses, configured?.GamePushToTalkVirtualKey));
        Assert.InRange(StandInDevices.ReadOutput("wave-link-aux-1.wav").Max(), 0.48f, 0.52f);
    }
}
