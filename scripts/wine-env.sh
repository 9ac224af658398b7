# Sourced by start.sh and test.sh: a Wine prefix and a display for running the Windows build here.
# Wine stands in for Windows; Xvfb is the display when there is none. The prefix maps the Windows
# UI fonts the program asks for to fonts that exist here (Wine's GDI+ has no fallback of its own).
wine=/usr/lib/wine/wine64
command -v "$wine" >/dev/null || wine=$(command -v wine64 || command -v wine)
export DOTNET_EnableWriteXorExecute=0
export WINEPREFIX=${WINEPREFIX:-$PWD/artifacts/wineprefix} WINEDEBUG=${WINEDEBUG:--all} WINEDLLOVERRIDES="mshtml=;winedbg.exe=d"
# No sound card here: ALSA's null device is the default, so Wine lists one speaker and one (silent)
# microphone, as a computer with sound has.
mkdir -p "$WINEPREFIX/.config/alsa" && echo 'pcm.!default { type null }' > "$WINEPREFIX/.config/alsa/asoundrc"
export XDG_CONFIG_HOME=$WINEPREFIX/.config
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:${GALVARA_DISPLAY:-79}
  Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
fi
if [ ! -f "$WINEPREFIX/.galvara-fonts" ]; then
  "$wine" wineboot --init >/dev/null 2>&1 || true
  # A fresh prefix now and then refuses the first write while it is still starting: it is given once more.
  substitute() {
    local key='HKLM\Software\Microsoft\Windows NT\CurrentVersion\FontSubstitutes'
    "$wine" reg add "$key" /v "$1" /t REG_SZ /d "$2" /f >/dev/null || { sleep 2; "$wine" reg add "$key" /v "$1" /t REG_SZ /d "$2" /f >/dev/null; }
  }
  for font in "Segoe UI" "Segoe UI Semibold" "Segoe UI Variable Text" "Segoe UI Variable Text Semibold" "Microsoft Sans Serif" "Tahoma"; do
    substitute "$font" "DejaVu Sans"
  done
  for font in "Consolas" "Cascadia Mono" "Cascadia Mono SemiBold" "Cascadia Code"; do
    substitute "$font" "DejaVu Sans Mono"
  done
  touch "$WINEPREFIX/.galvara-fonts"
fi
# A Windows path for a file here.
winpath() { "$wine" winepath -w "$1" 2>/dev/null; }
