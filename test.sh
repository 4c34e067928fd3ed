#!/usr/bin/env bash
# Builds the program and its tests and runs the tests under Mono, against the download-server
# stand-in on 127.0.0.1.
set -eu
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi

portfile=$(mktemp)
python3 stubs/download-server/server.py 0 >"$portfile" &
server=$!
trap 'kill $server 2>/dev/null || true; rm -f "$portfile"' EXIT
for _ in $(seq 50); do
    [ -s "$portfile" ] && break
    sleep 0.1
done

export DOWNLOAD_SERVER="http://127.0.0.1:$(head -n 1 "$portfile")/"
# The code builds paths with backslashes.
export MONO_IOMAP=all
dotnet test tests/DriverSetupWizard.Tests.csproj
