using RealTimeTranslator.Core.Interfaces;
using SuperLightLogger;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RealTimeTranslator.Core.Services;

/// <summary>
/// Streaming voice activity detector: each call takes one 512-sample 16 kHz frame and carries the
/// model's recurrent cache from call to call, so frames must arrive in order and Reset is needed
/// between unrelated streams.
/// </summary>
public sealed class FireRedVadDetector : IVoiceActivityDetector, IDisposable {
  private const int SampleRateValue = 16000;
  private const int CacheLayers = 8;
  private const int CacheChannels = 128;
  private const int CacheFrames = 19;
  /// <summary>
  /// 8 * 128 * 19 = 19456 floats, the exact element count of both caches_in and caches_out.
  /// </summary>
  private const int CacheElementCount = CacheLayers * CacheChannels * CacheFrames;
  private static readonly ILog Logger = LogManager.GetLogger<FireRedVadDetector>();
  private static readonly long[] s_cacheShape = [CacheLayers, 1, CacheChannels, CacheFrames];
  private static readonly string[] s_outputNames = ["probs", "caches_out"];

  private readonly InferenceSession _session;
  private readonly FireRedFbank _fbank;
  private readonly float[] _cache = new float[CacheElementCount];
  /// <summary>
  /// 320 floats is room for four 80-value feature rows; ExtractFrames is expected to yield at most
  /// that many per 512-sample frame.
  /// </summary>
  private readonly float[] _features = new float[FireRedFbank.MaxFramesPerBlock * FireRedFbank.FeatureSize];
  /// <summary>
  /// The middle dimension is rewritten on every call with the frame count, so this array is shared
  /// mutable state kept under the lock.
  /// </summary>
  private readonly long[] _featureShape = [1, 1, FireRedFbank.FeatureSize];
  private readonly Dictionary<string, OrtValue> _inputs = new(2);
  private readonly RunOptions _runOptions;
  private readonly Lock _lock = new();
  private bool _disposed;

  public int RequiredFrameSize => 512;
  public int SampleRate => SampleRateValue;

  public FireRedVadDetector(string? modelPath = null, string? cmvnPath = null) {
    string path = modelPath ?? Path.Combine(AppContext.BaseDirectory, "Assets",
      "fireredvad_stream_vad_with_cache.onnx");
    if (!File.Exists(path)) {
      throw new FileNotFoundException("FireRed VAD モデルが見つかりません: " + path, path);
    }

    // Without an explicit path the CMVN file is looked up beside the model file, not in the Assets
    // folder.
    string cmvn = cmvnPath ?? Path.Combine(
      Path.GetDirectoryName(Path.GetFullPath(path))!, "fireredvad_cmvn.ark");
    _fbank = new FireRedFbank(cmvn);

    OrtEnv.Instance().DisableTelemetryEvents();
    var options = new SessionOptions {
      IntraOpNumThreads = 1,
      InterOpNumThreads = 1,
      GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
      ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
    };
    // The session keeps what it needs from the options, so they can be disposed once the session
    // exists.
    using (options) {
      var session = new InferenceSession(path, options);
      // If validation fails the session is disposed here, because the object is never finished and
      // Dispose will not be called for it.
      try {
        ValidateMetadata(session);
        _runOptions = new RunOptions();
        _session = session;
      } catch {
        session.Dispose();
        throw;
      }
      Logger.Info($"FireRedVadDetector 初期化完了: {path} (size={new FileInfo(path).Length} bytes)");
    }
  }

  public float DetectSpeechProb(ReadOnlySpan<float> frame16kHz) {
    if (frame16kHz.Length != RequiredFrameSize) {
      throw new ArgumentException(
        $"フレームサイズは {RequiredFrameSize} samples 固定です (受信: {frame16kHz.Length})。",
        nameof(frame16kHz));
    }

    // The lock serialises use of the shared feature buffer, shape array, input dictionary and
    // cache; after Dispose a call returns 0 instead of throwing.
    using var _ = _lock.EnterScope();
    if (_disposed) {
      return 0f;
    }

    int frameCount = _fbank.ExtractFrames(frame16kHz, _features);
    _featureShape[1] = frameCount;
    // The tensors wrap the managed arrays directly with no copy, so the arrays must not change
    // until Run returns.
    using var featureValue = OrtValue.CreateTensorValueFromMemory(
      OrtMemoryInfo.DefaultInstance,
      _features.AsMemory(0, frameCount * FireRedFbank.FeatureSize),
      _featureShape);
    using var cacheValue = OrtValue.CreateTensorValueFromMemory(
      OrtMemoryInfo.DefaultInstance, _cache.AsMemory(), s_cacheShape);

    _inputs["feat"] = featureValue;
    _inputs["caches_in"] = cacheValue;
    // Outputs are asked for by name in s_outputNames order, so results[0] is probs and results[1]
    // is caches_out.
    using var results = _session.Run(_runOptions, _inputs, s_outputNames);
    var probValue = results[0];
    ReadOnlySpan<long> expectedProb = [1, frameCount, 1];
    ValidateOutput(probValue, expectedProb, "probs");
    // caches_out is declared with a free last dimension, so its runtime shape is checked here
    // before it is copied into the fixed-size _cache.
    ValidateOutput(results[1], s_cacheShape, "caches_out");
    var probs = probValue.GetTensorDataAsSpan<float>();
    var cache = results[1].GetTensorDataAsSpan<float>();

    // Returns the highest speech probability over all feature rows in the frame; with no rows the
    // result is 0.
    float maximum = 0f;
    foreach (float value in probs) {
      if (!float.IsFinite(value) || value < 0f || value > 1f) {
        throw new InvalidDataException(
          "FireRed VAD が 0〜1 の有限値ではない発話確率を返しました。");
      }
      maximum = MathF.Max(maximum, value);
    }
    // Any NaN or infinity aborts the call before the copy below, so the previous cache is kept and
    // bad state never enters the next frame.
    foreach (float value in cache) {
      if (!float.IsFinite(value)) {
        throw new InvalidDataException("FireRed VAD の cache に非有限値が含まれています。");
      }
    }
    // Commit cache only after the transaction is complete, including cache_out conversion.
    cache.CopyTo(_cache);
    return maximum;
  }

  public void Reset() {
    using var _ = _lock.EnterScope();
    _fbank.Reset();
    Array.Clear(_cache);
    Array.Clear(_features);
  }

  public void Dispose() {
    using var _ = _lock.EnterScope();
    if (_disposed) {
      return;
    }
    _disposed = true;
    _inputs.Clear();
    _runOptions.Dispose();
    _session.Dispose();
  }

  private static void ValidateMetadata(InferenceSession session) {
    if (session.InputMetadata.Count != 2 || session.OutputMetadata.Count != 2) {
      throw new InvalidDataException("FireRed VAD モデルの入出力数が不一致です。");
    }
    // A -1 here means the model may declare any non-fixed size for that dimension; a positive
    // value must match exactly.
    ValidateNode(session.InputMetadata, "feat", [1, -1, FireRedFbank.FeatureSize]);
    ValidateNode(session.InputMetadata, "caches_in",
      [CacheLayers, 1, CacheChannels, CacheFrames]);
    ValidateNode(session.OutputMetadata, "probs", [1, -1, 1]);
    ValidateNode(session.OutputMetadata, "caches_out",
      [CacheLayers, 1, CacheChannels, -1]);
  }

  /// <summary>
  /// Checks name, float element type and rank, then each dimension; an expected negative rejects
  /// only a model that fixes that dimension to a positive size.
  /// </summary>
  private static void ValidateNode(
    IReadOnlyDictionary<string, NodeMetadata> nodes,
    string name,
    ReadOnlySpan<int> shape) {
    if (!nodes.TryGetValue(name, out var node) || !node.IsTensor ||
        node.ElementType != typeof(float) || node.Dimensions.Length != shape.Length) {
      throw new InvalidDataException(
        $"FireRed VAD モデルの '{name}' が float32 tensor／期待 rank と一致しません。");
    }
    for (int i = 0; i < shape.Length; ++i) {
      if ((shape[i] > 0 && node.Dimensions[i] != shape[i]) ||
          (shape[i] < 0 && node.Dimensions[i] > 0)) {
        throw new InvalidDataException(
          $"FireRed VAD モデルの '{name}' の shape が不一致です: " +
          $"[{string.Join(",", node.Dimensions)}]");
      }
    }
  }

  private static void ValidateOutput(
    OrtValue value, ReadOnlySpan<long> shape, string name) {
    var info = value.GetTensorTypeAndShape();
    if (info.ElementDataType != TensorElementType.Float ||
        !info.Shape.AsSpan().SequenceEqual(shape)) {
      throw new InvalidDataException(
        $"FireRed VAD の '{name}' 出力 shape または型が不一致です: " +
        $"[{string.Join(",", info.Shape)}]");
    }
  }
}
