using System;
using System.IO;

namespace RealTimeTranslator.Core.Services;

/// <summary>FireRedASR2 互換の mono 16 kHz PCM16 Kaldi Fbank を計算します。</summary>
internal sealed class FireRedFbank
{
    internal const int FeatureSize = 80;
    internal const int MaxInputSamples = 512;
    /// <summary>
    /// Bounded by the buffer: 911 samples give 1 + (911 - 400) / 160 = 4 frames.
    /// </summary>
    internal const int MaxFramesPerBlock = 4;

    private const int WindowSize = 400;
    private const int HopSize = 160;
    private const int FftSize = 512;
    private const int SpectrumSize = 256;
    private const float LogFloor = 1.192092895508e-07f;
    private const float PcmScale = 32768f;

    private int _sampleCount;
    /// <summary>
    /// Holds at most 399 leftover samples plus one full input of 512, so 911 floats always fit.
    /// </summary>
    private readonly float[] _samples = new float[WindowSize - 1 + MaxInputSamples];
    private readonly float[] _window = new float[WindowSize];
    private readonly float[] _real = new float[FftSize];
    private readonly float[] _imaginary = new float[FftSize];
    private readonly float[] _power = new float[SpectrumSize];
    private readonly float[] _melWeights = new float[FeatureSize * SpectrumSize];
    private readonly int[] _melStarts = new int[FeatureSize];
    private readonly int[] _melEnds = new int[FeatureSize];
    private readonly float[] _means = new float[FeatureSize];
    private readonly float[] _inverseStdDevs = new float[FeatureSize];
    private readonly float[] _cosines = new float[SpectrumSize];
    private readonly float[] _sines = new float[SpectrumSize];
    private readonly int[] _reversedIndices = new int[FftSize];

    internal FireRedFbank(string cmvnPath)
    {
        // Povey window: (0.5 - 0.5 cos(2 pi n / (N - 1)))^0.85 over the 400-sample frame.
        for (var n = 0; n < WindowSize; n++)
        {
            _window[n] = MathF.Pow(0.5f - 0.5f * MathF.Cos(2 * MathF.PI * n / (WindowSize - 1)), 0.85f);
        }

        // Triangular mel bins spaced evenly on MelScale between 20 Hz and the 8 kHz Nyquist
        // frequency, sampled at the centre frequency of each of the 256 FFT bins below Nyquist.
        var melLow = MelScale(20f);
        var melDelta = (MelScale(8000f) - melLow) / (FeatureSize + 1);
        var binWidth = 16000f / FftSize;
        for (var bin = 0; bin < FeatureSize; bin++)
        {
            var left = melLow + bin * melDelta;
            var center = left + melDelta;
            var right = center + melDelta;
            _melStarts[bin] = SpectrumSize;
            for (var freq = 0; freq < SpectrumSize; freq++)
            {
                var mel = MelScale(binWidth * freq);
                if (mel <= left || mel >= right)
                {
                    continue;
                }

                _melWeights[bin * SpectrumSize + freq] = mel <= center
                    ? (mel - left) / (center - left)
                    : (right - mel) / (right - center);
                _melStarts[bin] = Math.Min(_melStarts[bin], freq);
                _melEnds[bin] = freq + 1;
            }

            _melStarts[bin] = Math.Min(_melStarts[bin], _melEnds[bin]);
        }

        // Twiddles of the forward transform, e^(-2 pi i k / 512), for k below 256.
        for (var k = 0; k < SpectrumSize; k++)
        {
            _cosines[k] = MathF.Cos(2 * MathF.PI * k / FftSize);
            _sines[k] = -MathF.Sin(2 * MathF.PI * k / FftSize);
        }

        // 9-bit bit reversal for the 512-point radix-2 transform.
        for (var i = 0; i < FftSize; i++)
        {
            var reversed = 0;
            for (var bit = 0; bit < 9; bit++)
            {
                reversed |= ((i >> bit) & 1) << (8 - bit);
            }

            _reversedIndices[i] = reversed;
        }

        ReadCmvn(cmvnPath);
    }

    internal int ExtractFrames(ReadOnlySpan<float> samples, Span<float> features)
    {
        if (samples.Length > MaxInputSamples)
        {
            throw new ArgumentException($"1 回の入力は {MaxInputSamples} samples 以下です。", nameof(samples));
        }

        var totalSamples = _sampleCount + samples.Length;
        // For example, 560 buffered samples give 1 + 160 / 160 = 2 frames; fewer than 400 give
        // none.
        var frameCount = totalSamples < WindowSize ? 0 : 1 + (totalSamples - WindowSize) / HopSize;
        if (features.Length < frameCount * FeatureSize)
        {
            throw new ArgumentException("特徴量の出力バッファが不足しています。", nameof(features));
        }

        // All checks finish before the buffer is touched, so a throw leaves the stream state
        // unchanged.
        foreach (var sample in samples)
        {
            // A finite but huge sample can still overflow to infinity once scaled to the PCM16
            // range.
            if (!float.IsFinite(sample) || !float.IsFinite(sample * PcmScale))
            {
                throw new ArgumentException("PCM に非有限値または範囲外の値が含まれています。", nameof(samples));
            }
        }

        samples.CopyTo(_samples.AsSpan(_sampleCount));
        for (var frame = 0; frame < frameCount; frame++)
        {
            ComputeFrame(
                _samples.AsSpan(frame * HopSize, WindowSize),
                features.Slice(frame * FeatureSize, FeatureSize));
        }

        var consumed = frameCount * HopSize;
        _sampleCount = totalSamples - consumed;
        // Moves the unconsumed tail to the front; Span.CopyTo handles the overlapping ranges.
        _samples.AsSpan(consumed, _sampleCount).CopyTo(_samples);
        return frameCount;
    }

    internal void Reset()
    {
        _sampleCount = 0;
        Array.Clear(_samples);
    }

    private void ComputeFrame(ReadOnlySpan<float> samples, Span<float> features)
    {
        // Entries 400 to 511 must be zero as FFT padding, and the imaginary part starts at zero.
        Array.Clear(_real);
        Array.Clear(_imaginary);
        var mean = 0f;
        for (var i = 0; i < WindowSize; i++)
        {
            _real[i] = samples[i] * PcmScale;
            mean += _real[i];
        }

        mean /= WindowSize;
        for (var i = 0; i < WindowSize; i++)
        {
            _real[i] -= mean;
        }

        // Runs backwards so each pre-emphasis step reads the previous sample before it is changed.
        for (var i = WindowSize - 1; i >= 1; i--)
        {
            _real[i] -= 0.97f * _real[i - 1];
        }

        // The first sample acts as its own predecessor, leaving 0.03 times its value.
        _real[0] -= 0.97f * _real[0];
        for (var i = 0; i < WindowSize; i++)
        {
            _real[i] *= _window[i];
        }

        ForwardFft();

        var allPowersFinite = true;
        for (var i = 0; i < SpectrumSize; i++)
        {
            _power[i] = _real[i] * _real[i] + _imaginary[i] * _imaginary[i];
            allPowersFinite &= float.IsFinite(_power[i]);
        }

        for (var bin = 0; bin < FeatureSize; bin++)
        {
            var energy = 0f;
            var weightOffset = bin * SpectrumSize;
            // With any non-finite power, every bin scans the whole spectrum, so the value reaches
            // every sum and the check below throws. Zero weights do not hide it, because 0 times
            // infinity is NaN.
            var start = allPowersFinite ? _melStarts[bin] : 0;
            var end = allPowersFinite ? _melEnds[bin] : SpectrumSize;
            for (var freq = start; freq < end; freq++)
            {
                energy += _power[freq] * _melWeights[weightOffset + freq];
            }

            // The floor keeps the log finite when a bin's energy is zero.
            var value = (MathF.Log(MathF.Max(LogFloor, energy)) - _means[bin]) * _inverseStdDevs[bin];
            if (!float.IsFinite(value))
            {
                throw new InvalidOperationException("FireRed Fbank の特徴量が非有限値になりました。");
            }

            features[bin] = value;
        }
    }

    private void ForwardFft()
    {
        for (var i = 0; i < FftSize; i++)
        {
            var reversed = _reversedIndices[i];
            // Only the real part is permuted because the imaginary part is still all zero.
            // Swapping only when reversed > i moves each pair once.
            if (reversed > i)
            {
                (_real[i], _real[reversed]) = (_real[reversed], _real[i]);
            }
        }

        for (var length = 2; length <= FftSize; length <<= 1)
        {
            var halfLength = length >> 1;
            var twiddleStep = FftSize / length;
            for (var start = 0; start < FftSize; start += length)
            {
                for (var offset = 0; offset < halfLength; offset++)
                {
                    var evenIndex = start + offset;
                    var oddIndex = evenIndex + halfLength;
                    // offset * twiddleStep stays below 512 / 2, so the 256-entry tables suffice.
                    var real = _cosines[offset * twiddleStep];
                    var imaginary = _sines[offset * twiddleStep];
                    var oddReal = real * _real[oddIndex] - imaginary * _imaginary[oddIndex];
                    var oddImaginary = imaginary * _real[oddIndex] + real * _imaginary[oddIndex];

                    // The odd slot is written first because it needs the old even value.
                    _real[oddIndex] = _real[evenIndex] - oddReal;
                    _imaginary[oddIndex] = _imaginary[evenIndex] - oddImaginary;
                    _real[evenIndex] += oddReal;
                    _imaginary[evenIndex] += oddImaginary;
                }
            }
        }
    }

    private void ReadCmvn(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        // 5 header bytes, plus two size-prefixed ints, plus 2 x 81 doubles, make 1311 bytes.
        if (stream.Length != (5 + 2 * (1 + sizeof(int)) + 2 * ((FeatureSize + 1) * sizeof(double)))
            || !reader.ReadBytes(5).AsSpan().SequenceEqual("\0BDM "u8)
            || reader.ReadByte() != 4
            || reader.ReadInt32() != 2
            || reader.ReadByte() != 4
            || reader.ReadInt32() != FeatureSize + 1)
        {
            throw new InvalidDataException("FireRed CMVN は Kaldi binary DM 2x81 形式である必要があります: " + path);
        }

        // Row 0 holds per-bin sums with the frame count in its last column; row 1 holds the sums
        // of squares.
        Span<double> sums = stackalloc double[FeatureSize + 1];
        Span<double> squares = stackalloc double[FeatureSize + 1];
        for (var i = 0; i <= FeatureSize; i++)
        {
            sums[i] = reader.ReadDouble();
        }
        for (var i = 0; i <= FeatureSize; i++)
        {
            squares[i] = reader.ReadDouble();
        }

        for (var i = 0; i <= FeatureSize; i++)
        {
            if (!double.IsFinite(sums[i]) || !double.IsFinite(squares[i]))
            {
                throw new InvalidDataException("FireRed CMVN の統計値が非有限値です: " + path);
            }
        }

        var frameCount = sums[FeatureSize];
        if (frameCount <= 0)
        {
            throw new InvalidDataException("FireRed CMVN の sample 数が不正です: " + path);
        }

        for (var bin = 0; bin < FeatureSize; bin++)
        {
            var mean = sums[bin] / frameCount;
            // E[x²] - mean² can round to zero or below, so it is clamped to keep the square root
            // positive.
            var variance = Math.Max(squares[bin] / frameCount - mean * mean, 1e-20);
            _means[bin] = (float)mean;
            _inverseStdDevs[bin] = (float)(1.0 / Math.Sqrt(variance));
            // Narrowing to float can overflow to infinity, so the check runs after the cast.
            if (!float.IsFinite(_means[bin]) || !float.IsFinite(_inverseStdDevs[bin]) || _inverseStdDevs[bin] <= 0)
            {
                throw new InvalidDataException("FireRed CMVN の平均または標準偏差が不正です: " + path);
            }
        }
    }

    private static float MelScale(float frequency)
        => 1127.0f * MathF.Log(1.0f + frequency / 700.0f);
}
