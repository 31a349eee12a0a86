using RealTimeTranslator.Core.Models;
using RealTimeTranslator.Core.Services;

namespace RealTimeTranslator.Tests;

/// <summary>
/// Runs the VAD model on synthetic audio and checks how the service gates what it sends.
/// </summary>
public sealed class VadTests
{
    /// <summary>
    /// A 120 Hz sawtooth at 16 kHz running from -amplitude to +amplitude.
    /// </summary>
    private static float[] Voiced(int samples, float amplitude = 0.1f) =>
        Enumerable.Range(0, samples).Select(i => amplitude * (float)(2 * (i * 120.0 / 16000 % 1) - 1)).ToArray();

    [Fact]
    public void StandInModelScoresVoicedFramesAboveTheThresholdAndSilenceBelowIt()
    {
        using var detector = new FireRedVadDetector();
        var voiced = Voiced(512 * 12);
        var scores = Enumerable.Range(0, 12).Select(i => detector.DetectSpeechProb(voiced.AsSpan(i * 512, 512))).ToArray();
        // The fbank needs 400 samples before its first row, so every frame already has one.
        Assert.All(scores, score => Assert.InRange(score, 0.8f, 1f));

        // Reset clears buffered audio, so silence right after scores low.
        detector.Reset();
        var silence = new float[512];
        for (var i = 0; i < 4; i++) Assert.InRange(detector.DetectSpeechProb(silence), 0f, 0.2f);
    }

    [Fact]
    public void DetectorRefusesAFrameOfTheWrongLengthAndResetDropsBufferedAudio()
    {
        using var detector = new FireRedVadDetector();
        // Only 512-sample frames are taken; 480, which is 30 ms at 16 kHz, is refused.
        Assert.Throws<ArgumentException>(() => detector.DetectSpeechProb(new float[480]));

        var voiced = Voiced(512);
        detector.DetectSpeechProb(voiced);
        // Without Reset the voiced samples still buffered make the next silent frame score as speech.
        Assert.InRange(detector.DetectSpeechProb(new float[512]), 0.8f, 1f);
        detector.DetectSpeechProb(voiced);
        detector.Reset();
        Assert.InRange(detector.DetectSpeechProb(new float[512]), 0f, 0.2f);
    }

    /// <summary>
    /// At 24 kHz the 100 ms pre-roll and 200 ms hangover are 2400 and 4800 samples, the gaps
    /// checked below.
    /// </summary>
    private static VoiceTranslationSettings TranslatedWithVad() => new()
    {
        InputDeviceId = "mic",
        OutputDeviceId = "aux",
        Mode = VoiceSendMode.Translated,
        PushToTalkEnabled = false,
        EnableVad = true,
        VadThreshold = 0.5f,
        VadPreRollMs = 100,
        VadHangoverMs = 200,
    };

    [Fact]
    public async Task TranslatedModeSendsSpeechWithPreRollHangoverAndSilencePadding()
    {
        var audio = new FakeVoiceAudio();
        var client = new FakeTranslator();
        // A frame counts as speech when it peaks above 0.05: the 0.01 noise never does, and the
        // 0.5 tone does.
        await using var service = new VoiceTranslationService(audio, () => client, vadFactory: () => new PeakDetector(0.05f));
        await service.StartAsync(TranslatedWithVad(), new OpenAIRealtimeSettings { ApiKey = "key" }, TestContext.Current.CancellationToken);

        // 0.5 s of faint noise, 0.5 s of a 0.5 tone, then 1 s of faint noise, at 24 kHz.
        var random = new Random(7);
        // Samples 12000 to 23999 carry the tone; the noise comes from a fixed seed, so every run
        // matches.
        var input = Enumerable.Range(0, 48000)
            .Select(i => i is >= 12000 and < 24000
                ? 0.5f * MathF.Sin(2 * MathF.PI * 300 * i / 24000)
                : 0.01f * (float)(random.NextDouble() * 2 - 1))
            .ToArray();
        await audio.SpeakAsync(input, 24000);
        // Stopped before reading, so everything queued has been sent.
        await service.StopAsync();

        var sent = client.SentSamples();
        // Noise becomes nonzero samples, so the first one marks where the pre-roll begins.
        var firstSound = Array.FindIndex(sent, sample => sample != 0);
        var firstTone = Array.FindIndex(sent, sample => Math.Abs(sample) > 0.3 * 32768);
        var lastTone = Array.FindLastIndex(sent, sample => Math.Abs(sample) > 0.3 * 32768);
        var lastSound = Array.FindLastIndex(sent, sample => sample != 0);
        // Decisions fall on 32 ms (768-sample) frames, so each edge may move by up to one frame.
        Assert.InRange(firstTone - firstSound, 2400, 2400 + 768);
        Assert.InRange(lastSound - lastTone, 4800, 4800 + 768);
        // After the hangover the rest of the stream is sent as silence padding.
        Assert.True(sent.Length - lastSound > 12000);
        Assert.All(sent[(lastSound + 1)..], sample => Assert.Equal(0, sample));
    }

    [Fact]
    public async Task TranslatedModeSendsNothingWhileTheMicrophoneIsSilent()
    {
        var audio = new FakeVoiceAudio();
        var client = new FakeTranslator();
        await using var service = new VoiceTranslationService(audio, () => client, vadFactory: () => new PeakDetector(0.05f));
        await service.StartAsync(TranslatedWithVad(), new OpenAIRealtimeSettings { ApiKey = "key" }, TestContext.Current.CancellationToken);

        var random = new Random(3);
        // One second of noise that stays below the detector's level.
        await audio.SpeakAsync(Enumerable.Range(0, 24000).Select(_ => 0.01f * (float)(random.NextDouble() * 2 - 1)).ToArray(), 24000);

        // Silence alone neither stops the session nor sends padding.
        Assert.Equal(VoiceTranslationState.Running, service.State);
        Assert.Empty(client.Sent);
    }
}
