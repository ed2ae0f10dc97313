#!/usr/bin/env bash
# Starts SilentPresenter under Mono with the Windows stand-ins from stubs/ beside it, building it
# first when the build is missing or older than its sources, and under Xvfb where there is no
# display. Usage: ./start.sh [--tray | --on | --off | --toggle | --state | --selftest | --help ...]
set -e
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/src/bin/Release/net48"
if [ ! -f "$out/SilentPresenter.exe" ] || [ -n "$(find "$here/src" "$here/stubs" -newer "$out/SilentPresenter.exe" -type f -not -path '*/bin/*' -not -path '*/obj/*' | head -1)" ]; then
    log="$(dotnet build -c Release -v q --nologo "$here/src" 2>&1)" || { echo "$log" >&2; exit 1; }
fi
# ole32 (Core Audio) is found through LD_LIBRARY_PATH, presentationsettings.exe through PATH.
export LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$out:$PATH"
export WINHOST_DIR="${WINHOST_DIR:-$HOME/.winhost}"
mkdir -p "$WINHOST_DIR"
[ -e "$WINHOST_DIR/sessions" ] || : > "$WINHOST_DIR/sessions"   # no app is playing yet
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono "$out/SilentPresenter.exe" "$@"
fi
exec mono "$out/SilentPresenter.exe" "$@"
