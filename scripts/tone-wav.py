#!/usr/bin/env python3
"""Writes a 16 kHz mono 16-bit WAV of voice-like sound (a few harmonic "syllables") for the
developer audio mode (WISPER_DEV_AUDIO_FILE): scripts/tone-wav.py <path> [seconds]."""
import math, struct, sys, wave
path, seconds, rate = sys.argv[1], float(sys.argv[2]) if len(sys.argv) > 2 else 3.0, 16000
frames = bytearray()
for i in range(int(seconds * rate)):
    t = i / rate
    envelope = max(0.0, math.sin(math.pi * (t * 4 % 1))) * (0.2 < t < seconds - 0.2)
    pitch = 140 + 30 * math.sin(2 * math.pi * 0.7 * t)
    sample = sum(math.sin(2 * math.pi * pitch * k * t) / k for k in (1, 2, 3, 4))
    frames += struct.pack('<h', int(9000 * envelope * sample))
with wave.open(path, 'wb') as out:
    out.setnchannels(1); out.setsampwidth(2); out.setframerate(rate); out.writeframes(bytes(frames))
