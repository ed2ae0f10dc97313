#!/bin/sh
# Puts the C stand-in (winhost.c) beside the program in the folder $1: built once and named for each
# Windows library it stands in for. Mono's own config maps kernel32.dll into the runtime itself, so
# SilentPresenter.exe.config maps it back to the stand-in; Windows never runs this.
set -e
out="$1"
here="$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$here/winhost.c"
for name in kernel32 shell32 ole32; do cp "$out/libuser32.so" "$out/lib$name.so"; done
config="$out/SilentPresenter.exe.config"
[ -f "$config" ] || printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n' > "$config"
grep -q '<dllmap' "$config" || sed -i 's|</configuration>|  <dllmap dll="kernel32.dll" target="libkernel32.so" os="!windows" />\n</configuration>|' "$config"
