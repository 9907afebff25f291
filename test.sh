#!/usr/bin/env bash
# Installs what is missing (Debian packages, npm packages), builds the program and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"

missing=""
for package in mono-complete xvfb xauth libsqlite3-0; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing > /dev/null
fi

npm ci --no-audit --no-fund
dotnet build BrivoVel.slnx

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
cd tests/BrivoVel.Tests/bin/Debug/net48
export MONO_IOMAP=all MONO_BROWSER_ENGINE=webkit
if [ -n "${DISPLAY:-}" ]; then
    mono "$runner" BrivoVel.Tests.dll -noappdomain | tee /tmp/brivovel-tests.log
else
    xvfb-run -a mono "$runner" BrivoVel.Tests.dll -noappdomain | tee /tmp/brivovel-tests.log
fi
# The runner's summary as the plain closing line: "tests: N passed, N failed, N skipped".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/brivovel-tests.log |
    awk '{ print "tests: " $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed, " $4 " skipped" }'
