using NAudio.Wave;

namespace RealTimeTranslator.Tests;

/// <summary>
/// Tests on the stand-in devices share the microphone and output WAV files named by devices.json,
/// so they run one at a time.
/// </summary>
[CollectionDefinition(nameof(StandInDevices), DisableParallelization = true)]
public sealed class StandInDevices
{
    public const string Microphone = "{0.0.1.00000000}.{usb-microphone}";
    public const string WaveLinkAux1 = "{0.0.0.00000000}.{wave-link-aux-1}";
    public const string Headphones = "{0.0.0.00000000}.{headphones}";

    public static string PathOf(string file) => Path.Combine(AppContext.BaseDirectory, file);

    /// <summary>Writes the microphone's WAV: a tone of the given amplitude, 16-bit mono.</summary>
    public static void WriteMicrophone(float[] samples, int sampleRate)
    {
        using var writer = new WaveFileWriter(PathOf("microphone.wav"), new WaveFormat(sampleRate, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    public static float[] Tone(int sampleRate, double seconds, float amplitude, double frequency = 440) =>
        Enumerable.Range(0, (int)(sampleRate * seconds))
            .Select(i => amplitude * (float)Math.Sin(2 * Math.PI * frequency * i / sampleRate))
            .ToArray();

    /// <summary>Reads an output's WAV as float samples.</summary>
    public static float[] ReadOutput(string file)
    {
        using var reader = new WaveFileReader(PathOf(file));
        var provider = reader.ToSampleProvider();
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        var read = provider.Read(samples.AsSpan());
        return samples[..read];
    }
}
