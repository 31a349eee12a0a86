#!/usr/bin/python3
"""Makes a stand-in for the FireRedVAD streaming model and its CMVN statistics.

The real model and statistics can't be had here. This stand-in has the same inputs and outputs
(feat [1, T, 80], caches_in [8, 1, 128, 19] -> probs [1, T, 1], caches_out [8, 1, 128, F]) and is a
plain energy detector: each row's probability is a sigmoid of a scaled and shifted mean of its 80
normalised log-mel features, and caches_out carries caches_in through
(a slice whose end the runtime can't infer, so its last dimension stays free). The CMVN statistics put the
mean log-mel energy of faint noise (about -60 dBFS) below zero and that of voiced speech above it,
so espeak-ng speech scores over 0.8 and silence or faint noise under 0.2.

Run with Debian's python3-onnx:  /usr/bin/python3 make_standin.py
It writes fireredvad_stream_vad_with_cache.onnx and fireredvad_cmvn.ark beside itself.
"""
import os
import struct

import onnx
from onnx import TensorProto, helper

HERE = os.path.dirname(os.path.abspath(__file__))
FEATURES = 80
# Statistics of the mean log-mel energy: speech sits near 14 to 20, -60 dBFS noise near 10.5,
# digital silence at -15.9 (the log floor).
CMVN_MEAN = 12.0
CMVN_VARIANCE = 4.0
CMVN_FRAMES = 1000.0
# probs = sigmoid(SCALE * (mean of normalised features - SHIFT))
SCALE = 4.0
SHIFT = 0.1


def make_model(path):
    feat = helper.make_tensor_value_info("feat", TensorProto.FLOAT, [1, "T", FEATURES])
    caches_in = helper.make_tensor_value_info("caches_in", TensorProto.FLOAT, [8, 1, 128, 19])
    probs = helper.make_tensor_value_info("probs", TensorProto.FLOAT, [1, "T", 1])
    caches_out = helper.make_tensor_value_info("caches_out", TensorProto.FLOAT, [8, 1, 128, "F"])
    constants = [
        helper.make_tensor("shift", TensorProto.FLOAT, [], [SHIFT]),
        helper.make_tensor("scale", TensorProto.FLOAT, [], [SCALE]),
        helper.make_tensor("one", TensorProto.INT64, [1], [1]),
        helper.make_tensor("two", TensorProto.INT64, [1], [2]),
        helper.make_tensor("zero", TensorProto.INT64, [1], [0]),
        helper.make_tensor("axis", TensorProto.INT64, [1], [3]),
        helper.make_tensor("cache_frames", TensorProto.INT64, [1], [19]),
    ]
    nodes = [
        helper.make_node("ReduceMean", ["feat"], ["mean"], axes=[2], keepdims=1),
        helper.make_node("Sub", ["mean", "shift"], ["shifted"]),
        helper.make_node("Mul", ["shifted", "scale"], ["logit"]),
        helper.make_node("Sigmoid", ["logit"], ["probs"]),
        # caches_out is caches_in sliced to 0 * T + 19 frames: the same tensor, but its last dimension
        # depends on a run-time value, so the runtime keeps it free as declared.
        helper.make_node("Shape", ["feat"], ["feat_shape"]),
        helper.make_node("Slice", ["feat_shape", "one", "two"], ["frames"]),
        helper.make_node("Mul", ["frames", "zero"], ["no_frames"]),
        helper.make_node("Add", ["no_frames", "cache_frames"], ["cache_end"]),
        helper.make_node("Slice", ["caches_in", "zero", "cache_end", "axis"], ["caches_out"]),
    ]
    graph = helper.make_graph(nodes, "fireredvad_standin", [feat, caches_in], [probs, caches_out], constants)
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="stand-in")
    model.ir_version = 8
    onnx.checker.check_model(model)
    onnx.save(model, path)


def make_cmvn(path):
    # Kaldi binary matrix: "\0B", "DM ", then rows and columns as size-prefixed int32, then doubles.
    sums = [CMVN_MEAN * CMVN_FRAMES] * FEATURES + [CMVN_FRAMES]
    squares = [(CMVN_VARIANCE + CMVN_MEAN * CMVN_MEAN) * CMVN_FRAMES] * FEATURES + [0.0]
    with open(path, "wb") as out:
        out.write(b"\0BDM ")
        out.write(struct.pack("<bi", 4, 2))
        out.write(struct.pack("<bi", 4, FEATURES + 1))
        out.write(struct.pack("<%dd" % len(sums), *sums))
        out.write(struct.pack("<%dd" % len(squares), *squares))


if __name__ == "__main__":
    make_model(os.path.join(HERE, "fireredvad_stream_vad_with_cache.onnx"))
    make_cmvn(os.path.join(HERE, "fireredvad_cmvn.ark"))
