#!/bin/sh
# Stand-in for the release server, for trying the console's update on this machine only: copies a
# built installer into a fresh folder, writes manifest.json beside it and serves the folder on
# 127.0.0.1 with python3's http.server until stopped (Ctrl+C).
# Usage: serve.sh <installer.exe> <version> [port]   (port defaults to 8765)
set -e
installer="$1"
version="$2"
port="${3:-8765}"
if [ ! -f "$installer" ] || [ -z "$version" ]; then
  echo "usage: $0 <installer.exe> <version> [port]" >&2
  exit 2
fi
dir="$(mktemp -d)"
name="$(basename "$installer")"
cp "$installer" "$dir/$name"
size="$(stat -c %s "$dir/$name")"
sha="$(sha256sum "$dir/$name" | cut -d ' ' -f 1)"
# url is the bare file name: the console resolves it against the manifest's own address.
# The name is written into JSON unescaped, so it must not contain quotes or backslashes.
printf '{"version":"%s","fileName":"%s","url":"%s","size":%s,"sha256":"%s"}\n' \
  "$version" "$name" "$name" "$size" "$sha" > "$dir/manifest.json"
echo "Serving $dir"
echo "UpdateManifestUrl: http://127.0.0.1:$port/manifest.json"
cd "$dir"
exec python3 -m http.server --bind 127.0.0.1 "$port"
