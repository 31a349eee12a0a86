using System.Buffers.Binary;

namespace RealTimeTranslator.Core.Services;

/// <summary>
/// リトルエンディアン 16-bit PCM と float サンプルを相互に変換します。
/// </summary>
public static class AudioFormatConverter
{
    /// <summary>PCM16 を -1 から 1 の float に変換します。末尾の半端な 1 バイトは無視します。</summary>
    public static float[] Pcm16ToFloat32(byte[] pcm16)
    {
        var samples = new float[pcm16.Length / 2];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm16.AsSpan(i * 2, 2)) / 32768f;
        return samples;
    }

    /// <summary>float を PCM16 に変換します。範囲外の値は上限・下限に飽和させます。</summary>
    public static byte[] Float32ToPcm16(float[] samples)
    {
        var pcm16 = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Saturates instead of wrapping: 1.5 becomes 32767 and -2 becomes -32768.
            var value = Math.Clamp(MathF.Round(samples[i] * 32768f), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(pcm16.AsSpan(i * 2, 2), (short)value);
        }
        return pcm16;
    }
}
