#!/usr/bin/env python3
# Placeholder model generator for local runs and tests: writes a tiny whisper model with random
# weights in whisper.cpp's legacy ggml format. No real model can be downloaded here, so this file
# only lets the transcription code path load a model and run; the text it transcribes has no
# meaning.
#
# Usage: python3 make_whisper_ggml.py OUT_PATH
#
# Layout (all little-endian): uint32 magic 0x67676d6c; int32 hparams; mel filters; vocabulary;
# then the tensors up to the end of the file. ftype is 1: tensors of two or more dimensions are
# F16 (the encoder's convolutions need F16 kernels), except the convolution biases and the two
# positional embeddings, which stay F32 like every 1-D tensor. The vocabulary must contain " "
# (at id 220, as in the real one) or whisper.cpp aborts the process. Uses the standard library
# alone and a fixed seed, so every run writes the same bytes.

import random
import struct
import sys

SEED = 1234
MAGIC = 0x67676D6C

N_VOCAB = 51865          # multilingual vocabulary size; the loader adds the special tokens
N_AUDIO_CTX = 1500       # fixed by 30 s windows of 3000 mel frames and the stride-2 convolution
N_AUDIO_STATE = 8
N_AUDIO_HEAD = 2
N_AUDIO_LAYER = 1
N_TEXT_CTX = 448
N_TEXT_STATE = N_AUDIO_STATE   # cross-attention needs equal widths
N_TEXT_HEAD = 2
N_TEXT_LAYER = 1
N_MELS = 80
FTYPE = 1                # F16 weights

N_FFT = 201
N_TEXT_TOKENS = 50257    # ordinary text tokens written to the file

F32, F16 = 0, 1


def byte_order():
    """Byte values in GPT-2's byte-to-token order: the printable bytes first, then the rest.
    This puts the space byte at id 220, like the real vocabulary."""
    order = list(range(ord("!"), ord("~") + 1)) + list(range(0xA1, 0xAC + 1)) + list(range(0xAE, 0xFF + 1))
    order += [b for b in range(256) if b not in order]
    return order


def vocabulary(rng):
    tokens = [bytes([b]) for b in byte_order()]
    assert tokens[220] == b" "
    letters = "abcdefghijklmnopqrstuvwxyz"
    while len(tokens) < N_TEXT_TOKENS:
        word = "".join(rng.choice(letters) for _ in range(rng.randint(2, 6)))
        tokens.append((" " + word if rng.random() < 0.5 else word).encode("ascii"))
    return tokens


def layer_tensors(prefix, n_state, cross):
    """(name, ne innermost first) of one transformer block."""
    specs = []
    parts = [("attn_ln", "attn")] + ([("cross_attn_ln", "cross_attn")] if cross else [])
    for ln, attn in parts:
        specs += [
            (prefix + ln + ".weight", [n_state]),
            (prefix + ln + ".bias", [n_state]),
            (prefix + attn + ".query.weight", [n_state, n_state]),
            (prefix + attn + ".query.bias", [n_state]),
            (prefix + attn + ".key.weight", [n_state, n_state]),
            (prefix + attn + ".value.weight", [n_state, n_state]),
            (prefix + attn + ".value.bias", [n_state]),
            (prefix + attn + ".out.weight", [n_state, n_state]),
            (prefix + attn + ".out.bias", [n_state]),
        ]
    specs += [
        (prefix + "mlp_ln.weight", [n_state]),
        (prefix + "mlp_ln.bias", [n_state]),
        (prefix + "mlp.0.weight", [n_state, 4 * n_state]),
        (prefix + "mlp.0.bias", [4 * n_state]),
        (prefix + "mlp.2.weight", [4 * n_state, n_state]),
        (prefix + "mlp.2.bias", [n_state]),
    ]
    return specs


def tensor_specs():
    specs = [
        ("encoder.positional_embedding", [N_AUDIO_STATE, N_AUDIO_CTX]),
        ("encoder.conv1.weight", [3, N_MELS, N_AUDIO_STATE]),
        ("encoder.conv1.bias", [1, N_AUDIO_STATE]),
        ("encoder.conv2.weight", [3, N_AUDIO_STATE, N_AUDIO_STATE]),
        ("encoder.conv2.bias", [1, N_AUDIO_STATE]),
    ]
    for i in range(N_AUDIO_LAYER):
        specs += layer_tensors("encoder.blocks.%d." % i, N_AUDIO_STATE, cross=False)
    specs += [
        ("encoder.ln_post.weight", [N_AUDIO_STATE]),
        ("encoder.ln_post.bias", [N_AUDIO_STATE]),
        ("decoder.positional_embedding", [N_TEXT_STATE, N_TEXT_CTX]),
        ("decoder.token_embedding.weight", [N_TEXT_STATE, N_VOCAB]),
    ]
    for i in range(N_TEXT_LAYER):
        specs += layer_tensors("decoder.blocks.%d." % i, N_TEXT_STATE, cross=True)
    specs += [
        ("decoder.ln.weight", [N_TEXT_STATE]),
        ("decoder.ln.bias", [N_TEXT_STATE]),
    ]
    return specs


F32_EXCEPTIONS = {
    "encoder.conv1.bias",
    "encoder.conv2.bias",
    "encoder.positional_embedding",
    "decoder.positional_embedding",
}


def tensor_type(name, ne):
    if len(ne) >= 2 and name not in F32_EXCEPTIONS:
        return F16
    return F32


def tensor_values(rng, name, count):
    # Layer-norm gains (attn_ln, mlp_ln, cross_attn_ln, ln_post, decoder.ln) start at one.
    if name.endswith("ln.weight") or name.endswith("ln_post.weight"):
        return [1.0] * count
    return [rng.uniform(-0.1, 0.1) for _ in range(count)]


def main():
    rng = random.Random(SEED)
    out = bytearray()
    out += struct.pack("<I", MAGIC)
    out += struct.pack("<11i", N_VOCAB, N_AUDIO_CTX, N_AUDIO_STATE, N_AUDIO_HEAD, N_AUDIO_LAYER,
                       N_TEXT_CTX, N_TEXT_STATE, N_TEXT_HEAD, N_TEXT_LAYER, N_MELS, FTYPE)

    out += struct.pack("<ii", N_MELS, N_FFT)
    filters = [rng.uniform(0.0, 0.01) for _ in range(N_MELS * N_FFT)]
    out += struct.pack("<%df" % len(filters), *filters)

    tokens = vocabulary(rng)
    out += struct.pack("<i", len(tokens))
    for token in tokens:
        out += struct.pack("<I", len(token)) + token

    for name, ne in tensor_specs():
        ttype = tensor_type(name, ne)
        count = 1
        for d in ne:
            count *= d
        encoded = name.encode("ascii")
        out += struct.pack("<iii", len(ne), len(encoded), ttype)
        out += struct.pack("<%di" % len(ne), *ne)
        out += encoded
        out += struct.pack("<%d%s" % (count, "e" if ttype == F16 else "f"), *tensor_values(rng, name, count))

    with open(sys.argv[1], "wb") as f:
        f.write(out)
    return 0


if __name__ == "__main__":
    sys.exit(main())
