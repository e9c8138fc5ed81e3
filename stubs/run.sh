#!/usr/bin/env bash
# Stand-in for the two download hosts: serves stubs/host with python3's http.server on 127.0.0.1
# and runs the built patcher under mono with stubs/YouTubeDLPatcher.exe.config, in the caller's working directory.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
exe="$stubs/../src/YouTubeDLPatcher/bin/Debug/net48/YouTubeDLPatcher.exe"
tmp=$(mktemp -d)
cp "$exe" "$tmp/" && cp "$stubs/YouTubeDLPatcher.exe.config" "$tmp/"
python3 -m http.server 8438 --bind 127.0.0.1 --directory "$stubs/host" >/dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$tmp"' EXIT
until python3 -c 'import urllib.request; urllib.request.urlopen("http://127.0.0.1:8438/")' 2>/dev/null; do sleep 0.2; done
mono "$tmp/YouTubeDLPatcher.exe"
