#!/usr/bin/env bash
# Builds and starts the program; an optional argument is the API server's port (8080 by default).
set -euo pipefail
cd "$(dirname "$0")"

[ -d node_modules ] || npm ci --no-audit --no-fund
dotnet build src/BrivoVel > /dev/null

cd src/BrivoVel/bin/Debug/net48
export MONO_IOMAP=all MONO_BROWSER_ENGINE=webkit
if [ -n "${DISPLAY:-}" ]; then
    exec mono BrivoVel.exe "$@"
else
    exec xvfb-run -a mono BrivoVel.exe "$@"
fi
