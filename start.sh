#!/usr/bin/env bash
# Builds both scripts, starts the stand-in site (stubs/Site) on 127.0.0.1:80 and :443 and opens
# Debian's chromium on the Retro page; every host the code names is mapped to 127.0.0.1.
# ./start.sh [url]   (default http://www.site.example/)
set -euo pipefail
cd "$(dirname "$0")"
command -v chromium >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null; }
./build.sh
dotnet out/Site/Site.dll & site=$!
trap 'kill $site' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null; do sleep 0.5; done
chromium --host-resolver-rules="MAP * 127.0.0.1" --ignore-certificate-errors --no-sandbox \
  --disable-background-networking --disable-component-update --disable-sync --disable-quic \
  --no-first-run --user-data-dir="$(mktemp -d)" "${1:-http://www.site.example/}"
