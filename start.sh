#!/usr/bin/env bash
# Builds and starts the program beside the web-service stand-in; an optional argument is the API
# server's port (8080 by default).
set -euo pipefail
cd "$(dirname "$0")"

[ -d node_modules ] || npm ci --no-audit --no-fund
dotnet build BrivoVel.slnx > /dev/null

python3 stubs/webservice/server.py > /dev/null 2>&1 &
server=$!
trap 'kill $server 2> /dev/null' EXIT

cd src/BrivoVel/bin/Debug/net48
export MONO_IOMAP=all MONO_BROWSER_ENGINE=webkit
if [ -n "${DISPLAY:-}" ]; then
    mono BrivoVel.exe "$@"
else
    xvfb-run -a mono BrivoVel.exe "$@"
fi
