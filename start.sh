#!/usr/bin/env bash
# Starts the main program with what it needs from stubs/: the stub server in the background, then the
# program (under xvfb-run when there is no display). Page messages are read from standard input.
set -u
cd "$(dirname "$0")"
dotnet stubs/server/bin/Debug/net10.0/StubServer.dll "$@" > stub-server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 2
export PATH="$PWD/stubs/xdg-open:$PATH"
cd src/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then mono CloudComputer.exe; else xvfb-run -a mono CloudComputer.exe; fi
