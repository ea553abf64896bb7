#!/usr/bin/env bash
# Installs what a new machine lacks (Debian's chromium, the npm packages), builds both scripts and
# the stand-in site, then runs the tests (xunit + Playwright on /usr/bin/chromium).
set -euo pipefail
cd "$(dirname "$0")"
command -v chromium >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null; }
./build.sh
dotnet test tests -nologo "$@"
