#!/usr/bin/env bash
# Starts the tray program here: publishes the shell (win-x64, self-contained, with its ASR worker),
# prepares a Wine prefix and a display, and runs it under Wine the way Explorer would start it.
#   scripts/start.sh            the program as a user starts it
#   scripts/start.sh --dev      developer mode: a generated model (WISPER_DEV_MODEL_FILE) and a
#                               generated recording (WISPER_DEV_AUDIO_FILE) unless set already
# Extra arguments after the options go to the program. Output lands in artifacts/.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
dev=0
if [ "${1:-}" = "--dev" ]; then dev=1; shift; fi
rid=win-$( [ "$(uname -m)" = aarch64 ] && echo arm64 || echo x64 )

dotnet publish GalvaRa.Shell.Win/GalvaRa.Shell.Win.csproj -c Release -r "$rid" --self-contained -o artifacts/shell -nologo -clp:ErrorsOnly
dotnet publish stubs/UnelevatedLaunch/UnelevatedLaunch.csproj -c Release -r "$rid" --self-contained -o artifacts/launch -nologo -clp:ErrorsOnly

. scripts/wine-env.sh

if [ "$dev" = 1 ]; then
  # The product's own registry key, read from the code rather than written out here.
  key=$(sed -n 's/.*NewKeyPath = @"\([^"]*\)".*/\1/p' GalvaRa.Shell.Win/src/ProductRegistry.cs)
  "$wine" reg add "HKCU\\$key" /v DeveloperMode /t REG_DWORD /d 1 /f >/dev/null
  # Inside the prefix's C: drive: the program refuses paths through links, and Z: is one.
  dev_dir=$WINEPREFIX/drive_c/galvara-dev
  mkdir -p "$dev_dir"
  [ -f "$dev_dir/tiny.bin" ] || dotnet run --project tests/TinyWhisperModel -- "$dev_dir/tiny.bin" >/dev/null
  [ -f "$dev_dir/speech.wav" ] || python3 scripts/tone-wav.py "$dev_dir/speech.wav"
  export WISPER_DEV_TEST_INPUT=1
  export WISPER_DEV_MODEL_FILE=${WISPER_DEV_MODEL_FILE:-'C:\galvara-dev\tiny.bin'}
  export WISPER_DEV_AUDIO_FILE=${WISPER_DEV_AUDIO_FILE:-'C:\galvara-dev\speech.wav'}
fi

exec "$wine" artifacts/launch/UnelevatedLaunch.exe "$(winpath "$root/artifacts/shell/GalvaRa.Shell.Win.exe")" "$@"
