using NAudio.CoreAudioApi;
using RealTimeTranslator.Core.Models;
using RealTimeTranslator.Core.Services;

namespace RealTimeTranslator.Tests;

/// <summary>
/// Rules of the resampler, PCM conversion, fbank, settings, shortcuts and device classification,
/// checked without a device or network.
/// </summary>
public sealed class CoreRuleTests
{
    [Fact]
    public void ResamplerGivesTheSameStreamFedInPiecesAsAtOnceAndFollowsTheRateRatio()
    {
        // Each pair tests a different ratio: down by three, up by two, and 44100 to 24000, where
        // read positions fall between input samples.
        foreach (var (input, output) in new[] { (48000, 16000), (24000, 48000), (44100, 24000) })
        {
            var signal = StandInDevices.Tone(input, 0.5, 0.8f, 1000);
            var whole = new StreamingResampler(input, output).Resample(signal);
            var pieces = new StreamingResampler(input, output);
            // Chunks of 333 samples end mid-step, so the resampler must carry its position and
            // last samples across calls for the joined output to match exactly.
            var joined = signal.Chunk(333).SelectMany(pieces.Resample).ToArray();

            Assert.Equal(whole, joined);
            // The output may be up to two samples short of the exact ratio, e.g. 24000 samples at
            // 48000 to 16000 give 7998 to 8000.
            Assert.InRange(joined.Length, signal.Length * (long)output / input - 2, signal.Length * (long)output / input);
        }
        // A fresh resampler turns one 20 ms frame at 48 kHz, 960 samples, into exactly 320 at 16
        // kHz, losing none at the start.
        Assert.Equal(320, new StreamingResampler(48000, 16000).Resample(new float[960]).Length);
    }

    [Fact]
    public void ConverterSaturatesOutOfRangeSamplesAndReadsLittleEndianPcm()
    {
        // 1.5 and -2 lie outside [-1, 1] and must saturate at 32767 and -32768 rather than wrap;
        // 0.5 becomes 16384, written low byte first.
        var pcm = AudioFormatConverter.Float32ToPcm16([1.5f, -2f, 0.5f, 0f]);
        Assert.Equal(new byte[] { 0xFF, 0x7F, 0x00, 0x80, 0x00, 0x40, 0x00, 0x00 }, pcm);
        // Reading back divides by 32768, so full positive scale returns just under 1 while -32768
        // returns exactly -1.
        Assert.Equal([32767 / 32768f, -1f, 0.5f, 0f], AudioFormatConverter.Pcm16ToFloat32(pcm));
    }

    /// <summary>
    /// The writer is disposed on return, so the file is complete before the path is used.
    /// </summary>
    private static string WriteCmvn(Action<BinaryWriter> write)
    {
        var path = Path.GetTempFileName();
        using var writer = new BinaryWriter(File.Create(path));
        write(writer);
        return path;
    }

    /// <summary>
    /// Two rows of 81 doubles: 80 sums then the count, then 81 sums of squares. The defaults give
    /// mean 1200 / 100 = 12 and variance 148 - 144 = 4 per bin.
    /// </summary>
    private static void WriteValidCmvn(BinaryWriter writer, double count = 100, double sum = 1200)
    {
        writer.Write("\0BDM "u8);
        writer.Write((byte)4);
        writer.Write(2);
        writer.Write((byte)4);
        writer.Write(81);
        for (var i = 0; i < 80; i++) writer.Write(sum);
        writer.Write(count);
        for (var i = 0; i < 81; i++) writer.Write(count * 148);
    }

    [Fact]
    public void FbankYieldsOneRowPerHopOnceAWindowIsFullWithFiniteFeatures()
    {
        var fbank = new FireRedFbank(WriteCmvn(writer => WriteValidCmvn(writer)));
        var features = new float[4 * 80];
        var voiced = StandInDevices.Tone(16000, 1, 0.5f, 200);
        var rows = 0;
        for (var call = 0; call < 20; call++)
        {
            // Voiced and silent calls alternate; leftover samples carry over between calls, so the
            // row count depends only on the total fed.
            var frames = fbank.ExtractFrames(call % 2 == 0 ? voiced.AsSpan(call * 512, 512) : new float[512], features);
            rows += frames;
            Assert.All(features[..(frames * 80)], value => Assert.True(float.IsFinite(value)));
        }
        // 20 calls of 512 samples hold 1 + (10240 - 400) / 160 whole 400-sample windows 160 apart.
        Assert.Equal(1 + (20 * 512 - 400) / 160, rows);
        // A call of more than 512 samples is refused, as is a non-finite sample.
        Assert.Throws<ArgumentException>(() => fbank.ExtractFrames(new float[513], features));
        Assert.Throws<ArgumentException>(() => fbank.ExtractFrames([float.NaN], features));
    }

    [Fact]
    public void FbankRefusesMalformedCmvnStatistics()
    {
        // Each file breaks one rule. The zero-filled one is 1310 bytes, one short of a valid 1311
        // (15 header bytes plus 162 doubles).
        var malformed = new[]
        {
            WriteCmvn(writer => writer.Write(new byte[1310])),
            WriteCmvn(writer => { WriteValidCmvn(writer); writer.Seek(0, SeekOrigin.Begin); writer.Write("\0BFM "u8); }),
            WriteCmvn(writer => WriteValidCmvn(writer, sum: double.NaN)),
            WriteCmvn(writer => WriteValidCmvn(writer, count: 0)),
        };
        Assert.All(malformed, path => Assert.Throws<InvalidDataException>(() => new FireRedFbank(path)));
    }

    [Fact]
    public async Task SettingsStoreTheApiKeyEncryptedAndAcceptAHandTypedKey()
    {
        var directory = Directory.CreateTempSubdirectory("rtt-settings-").FullName;
        var service = new SettingsService(directory);
        var settings = new AppSettings { OpenAIRealtime = { ApiKey = "sk-secret" }, VoiceTranslation = { OutputLanguage = "ko" } };

        // The caller's object keeps the plain key while only the encrypted form reaches the file.
        await service.SaveAsync(settings);
        Assert.Equal("sk-secret", settings.OpenAIRealtime.ApiKey);
        Assert.DoesNotContain("sk-secret", File.ReadAllText(service.FilePath));
        // A fresh instance decrypts it, so nothing held by the saving instance is needed.
        var loaded = new SettingsService(directory).Load();
        new SettingsService(directory).DecryptApiKey(loaded);
        Assert.Equal(("sk-secret", "ko"), (loaded.OpenAIRealtime.ApiKey, loaded.VoiceTranslation.OutputLanguage));

        // A key typed into the file in plain text must load as it is and be encrypted on the next
        // save.
        File.WriteAllText(service.FilePath, """{ "OpenAIRealtime": { "ApiKey": "sk-typed" } }""");
        var typed = service.Load();
        service.DecryptApiKey(typed);
        Assert.Equal("sk-typed", typed.OpenAIRealtime.ApiKey);
        await service.SaveAsync(typed);
        Assert.DoesNotContain("sk-typed", File.ReadAllText(service.FilePath));
    }

    [Fact]
    public void VadSettingsAndGainsAreBroughtIntoRange()
    {
        // NaN falls back to 0.8, a 3500 ms pre-roll is capped at 2000 and a negative hangover
        // becomes 0. The second call returns false because nothing is left to change.
        var settings = new VoiceTranslationSettings { VadThreshold = float.NaN, VadPreRollMs = 3500, VadHangoverMs = -10 };
        Assert.True(settings.NormalizeVadSettings());
        Assert.Equal((0.8f, 2000, 0), (settings.VadThreshold, settings.VadPreRollMs, settings.VadHangoverMs));
        Assert.False(settings.NormalizeVadSettings());

        // Older capture settings lose the preset, and the small pre-roll and hangover come back as
        // 50 and 200.
        var legacy = new AudioCaptureSettings { VadPreset = "Fast", VadPreRollMs = 10, VadHangoverMs = 20 };
        Assert.True(legacy.NormalizeVadSettings());
        Assert.Equal((null, 50, 200), (legacy.VadPreset, legacy.VadPreRollMs, legacy.VadHangoverMs));

        // Gains are clamped to ±24 dB, and NaN becomes 0.
        Assert.Equal([0f, 24f, -24f, 3.5f],
            new[] { float.NaN, 30f, -40f, 3.5f }.Select(VoiceTranslationSettings.ClampGainDb));
    }

    [Fact]
    public void ShortcutsAcceptOnlyListedKeysAndTheFourModifiers()
    {
        // Accepted and refused codes interleave (0x41 yes, 0x5B no, 0x77 yes; 0xE2 yes, 0xE3 no),
        // so the check is a list, not a range.
        Assert.All(new[] { 8, 0x41, 0x77, 0x87, 0xC0, 0xE2 }, key => Assert.True(VoicePushToTalkShortcut.IsSupportedKey(key)));
        Assert.All(new[] { 0, 0x10, 0x11, 0x1B, 0x5B, 0xE3, -1 }, key => Assert.False(VoicePushToTalkShortcut.IsSupportedKey(key)));
        // 15 sets all four modifier bits. Any bit beyond them, including the sign bit of -1, is
        // refused.
        Assert.True(VoicePushToTalkShortcut.IsSupportedModifiers((VoiceShortcutModifiers)15));
        Assert.False(VoicePushToTalkShortcut.IsSupportedModifiers((VoiceShortcutModifiers)16));
        Assert.False(VoicePushToTalkShortcut.IsSupportedModifiers((VoiceShortcutModifiers)(-1)));
    }

    [Fact]
    public void ClassificationFollowsTheDeviceAncestry()
    {
        // Nodes: 1 root, 2 USB hub, 3 a microphone's adapter, 4 Wave Link hardware, 5 its audio driver node.
        var nodes = new Dictionary<uint, WaveLinkDeviceNode>
        {
            [1] = new([], null),
            [2] = new(["USB\\ROOT_HUB30"], 1),
            [3] = new(["USB\\VID_046D&PID_0A44"], 2),
            [4] = new(["USB\\VID_0FD9&PID_0096"], 2),
            [5] = new(["TUSBAUDIO_ENUM\\VID_0FD9&PID_0096&KS"], 4),
            [6] = new(["LOOP"], 7),
            [7] = new(["LOOP"], 6),
        };
        // An id missing from the table reads as null.
        WaveLinkDeviceNode? Read(uint node) => nodes.GetValueOrDefault(node);

        // The same microphone adapter is a microphone only for capture; as a render device it is
        // unavailable.
        Assert.Equal(VoiceAudioDeviceKind.Microphone, WaveLinkDeviceIdentity.Classify(DataFlow.Capture, "マイク", 3, Read));
        Assert.Equal(VoiceAudioDeviceKind.Unavailable, WaveLinkDeviceIdentity.Classify(DataFlow.Render, "スピーカー", 3, Read));
        // Under the Wave Link node only the Aux name on render counts; capture or another name is
        // refused.
        Assert.Equal(VoiceAudioDeviceKind.WaveLinkOutput, WaveLinkDeviceIdentity.Classify(DataFlow.Render, "Aux 1", 5, Read));
        Assert.Equal(VoiceAudioDeviceKind.Unavailable, WaveLinkDeviceIdentity.Classify(DataFlow.Capture, "Aux 1", 5, Read));
        Assert.Equal(VoiceAudioDeviceKind.Unavailable, WaveLinkDeviceIdentity.Classify(DataFlow.Render, "Elgato Virtual Audio", 5, Read));
        // Nodes 6 and 7 are each other's parent, so the walk must end instead of looping.
        Assert.Equal(VoiceAudioDeviceKind.Unavailable, WaveLinkDeviceIdentity.Classify(DataFlow.Capture, "マイク", 6, Read));
        // A chain of 40 nodes never reaches the root within the 32-node limit.
        Assert.Equal(VoiceAudioDeviceKind.Unavailable,
            WaveLinkDeviceIdentity.Classify(DataFlow.Capture, "マイク", 100, node => new WaveLinkDeviceNode([], node < 140 ? node + 1 : null)));
        // A chain of 21 nodes ends inside the limit.
        Assert.Equal(VoiceAudioDeviceKind.Microphone,
            WaveLinkDeviceIdentity.Classify(DataFlow.Capture, "マイク", 100, node => new WaveLinkDeviceNode([], node < 120 ? node + 1 : null)));
    }
}
