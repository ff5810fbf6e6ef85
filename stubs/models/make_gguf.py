#!/usr/bin/env python3
# Placeholder model generator for local runs and tests: writes a tiny llama model in GGUF
# format with random weights. No real model can be downloaded here, so this file only lets the
# LLM code path load a model and generate; what the model generates has no meaning.
#
# Usage: python3 make_gguf.py OUT_PATH
#
# Layout: GGUF version 3, architecture "llama", a byte-level vocabulary (<unk>, <s>, </s> and
# the 256 byte tokens <0x00>..<0xFF>), F32 tensors only. Uses the standard library alone and a
# fixed seed, so every run writes the same bytes.
#
# The weights are random except for one fixed preference per token: every token embedding
# carries a constant in dimension 0, and the output weights read that dimension with a
# per-token factor (token_bias below). It makes the model favour closing quotes, lower-case
# letters, the digits 1-9, "," "}" "]" and end of text, and shun whitespace, control and
# non-ASCII bytes. Without it, output constrained by a JSON grammar is a string of random
# bytes that runs on until the token limit, so the JSON never closes; with it, such output is
# short JSON, e.g. {"username":"ab","email":null}.

import random
import struct
import sys

SEED = 1234
ALIGNMENT = 32

N_CTX_TRAIN = 2048
N_EMBD = 64
N_LAYER = 2
N_FF = 128
N_HEAD = 2
N_HEAD_KV = 2
ROPE_DIM = N_EMBD // N_HEAD
RMS_EPS = 1e-5

SPECIAL_TOKENS = ["<unk>", "<s>", "</s>"]
TOKENS = SPECIAL_TOKENS + ["<0x%02X>" % b for b in range(256)]
N_VOCAB = len(TOKENS)

BIAS_DIM = 0


def token_bias(token_id):
    """Preference of one token, added to its logit through dimension BIAS_DIM."""
    if token_id == 2:                       # </s>: stop once the grammar allows it
        return 0.5
    if token_id < 3:                        # <unk>, <s>
        return -1.0
    b = token_id - len(SPECIAL_TOKENS)
    if b == ord('"'):
        return 0.7
    if b in b",}]":                         # end numbers and containers soon
        return 0.45
    if ord("a") <= b <= ord("z"):
        return 0.35
    if ord("1") <= b <= ord("9"):           # "0" stays rare: JSON allows no leading zeros
        return 0.15
    if b in b" \t\n":
        return -0.7
    return -0.35


# GGUF metadata value types
T_UINT32, T_INT32, T_FLOAT32, T_STRING, T_ARRAY = 4, 5, 6, 8, 9
# llama token types
TOKEN_UNKNOWN, TOKEN_CONTROL, TOKEN_BYTE = 2, 3, 6
# ggml tensor type
GGML_F32 = 0


def gguf_string(s):
    data = s.encode("utf-8")
    return struct.pack("<Q", len(data)) + data


def kv(key, vtype, payload):
    return gguf_string(key) + struct.pack("<I", vtype) + payload


def kv_u32(key, value):
    return kv(key, T_UINT32, struct.pack("<I", value))


def kv_f32(key, value):
    return kv(key, T_FLOAT32, struct.pack("<f", value))


def kv_str(key, value):
    return kv(key, T_STRING, gguf_string(value))


def kv_array(key, elem_type, items, pack):
    payload = struct.pack("<IQ", elem_type, len(items)) + b"".join(pack(i) for i in items)
    return kv(key, T_ARRAY, payload)


def metadata():
    token_types = [TOKEN_UNKNOWN, TOKEN_CONTROL, TOKEN_CONTROL] + [TOKEN_BYTE] * 256
    return [
        kv_str("general.architecture", "llama"),
        kv_str("general.name", "placeholder"),
        kv_u32("general.alignment", ALIGNMENT),
        kv_u32("llama.context_length", N_CTX_TRAIN),
        kv_u32("llama.embedding_length", N_EMBD),
        kv_u32("llama.block_count", N_LAYER),
        kv_u32("llama.feed_forward_length", N_FF),
        kv_u32("llama.attention.head_count", N_HEAD),
        kv_u32("llama.attention.head_count_kv", N_HEAD_KV),
        kv_u32("llama.rope.dimension_count", ROPE_DIM),
        kv_f32("llama.attention.layer_norm_rms_epsilon", RMS_EPS),
        kv_str("tokenizer.ggml.model", "llama"),
        kv_array("tokenizer.ggml.tokens", T_STRING, TOKENS, gguf_string),
        kv_array("tokenizer.ggml.scores", T_FLOAT32, [0.0] * N_VOCAB, lambda v: struct.pack("<f", v)),
        kv_array("tokenizer.ggml.token_type", T_INT32, token_types, lambda v: struct.pack("<i", v)),
        kv_u32("tokenizer.ggml.unknown_token_id", 0),
        kv_u32("tokenizer.ggml.bos_token_id", 1),
        kv_u32("tokenizer.ggml.eos_token_id", 2),
    ]


def tensor_specs():
    """(name, dims innermost first, kind) where kind is 'norm' (all ones) or 'rand'."""
    specs = [("token_embd.weight", [N_EMBD, N_VOCAB], "rand")]
    kv_dim = N_EMBD // N_HEAD * N_HEAD_KV
    for i in range(N_LAYER):
        p = "blk.%d." % i
        specs += [
            (p + "attn_norm.weight", [N_EMBD], "norm"),
            (p + "attn_q.weight", [N_EMBD, N_EMBD], "rand"),
            (p + "attn_k.weight", [N_EMBD, kv_dim], "rand"),
            (p + "attn_v.weight", [N_EMBD, kv_dim], "rand"),
            (p + "attn_output.weight", [N_EMBD, N_EMBD], "rand"),
            (p + "ffn_norm.weight", [N_EMBD], "norm"),
            (p + "ffn_gate.weight", [N_EMBD, N_FF], "rand"),
            (p + "ffn_up.weight", [N_EMBD, N_FF], "rand"),
            (p + "ffn_down.weight", [N_FF, N_EMBD], "rand"),
        ]
    specs += [
        ("output_norm.weight", [N_EMBD], "norm"),
        ("output.weight", [N_EMBD, N_VOCAB], "rand"),
    ]
    return specs


def tensor_data(rng, name, dims, kind):
    count = 1
    for d in dims:
        count *= d
    if kind == "norm":
        values = [1.0] * count
    else:
        values = [rng.uniform(-0.1, 0.1) for _ in range(count)]
    # Rows are N_EMBD values long (dimension 0 first), one row per token.
    if name == "token_embd.weight":
        for t in range(N_VOCAB):
            values[t * N_EMBD + BIAS_DIM] = 1.0
    elif name == "output.weight":
        for t in range(N_VOCAB):
            values[t * N_EMBD + BIAS_DIM] = token_bias(t)
    return struct.pack("<%df" % count, *values)


def pad(n):
    return (ALIGNMENT - n % ALIGNMENT) % ALIGNMENT


def main():
    rng = random.Random(SEED)
    specs = tensor_specs()
    blobs = [tensor_data(rng, name, dims, kind) for name, dims, kind in specs]
    kvs = metadata()

    infos = []
    offset = 0
    for (name, dims, _), blob in zip(specs, blobs):
        infos.append(gguf_string(name)
                     + struct.pack("<I", len(dims))
                     + struct.pack("<%dQ" % len(dims), *dims)
                     + struct.pack("<IQ", GGML_F32, offset))
        offset += len(blob) + pad(len(blob))

    header = b"GGUF" + struct.pack("<IQQ", 3, len(specs), len(kvs))
    head = header + b"".join(kvs) + b"".join(infos)

    with open(sys.argv[1], "wb") as f:
        f.write(head)
        f.write(b"\0" * pad(len(head)))
        for blob in blobs:
            f.write(blob)
            f.write(b"\0" * pad(len(blob)))
    return 0


if __name__ == "__main__":
    sys.exit(main())
