#!/usr/bin/env bash
# Runs the program as its users do, against the drive stand-in: the scripted pass (the program as
# the agent) and the helper it drives, in one working folder, with their log on the terminal.
# Usage: ./start.sh <file to upload>    Ctrl-C stops everything it started.
set -euo pipefail
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a "$0" "$@"
top=$(cd "$(dirname "$0")" && pwd)
dotnet build -v q "$top/src/LiveConnectDesktopSample.csproj" >/dev/null
exe="$top/src/bin/Debug/net48/LiveConnectDesktopSample.exe"
work=$(mktemp -d)
cp "$1" "$work/d:\\test.jpg"
cd "$work"
echo "working folder: $work"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$top/stubs/live_server.py" --port "$port" &
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
export LIVE_ENDPOINT="http://localhost:$port" MONO_TRACE_LISTENER=Console.Out
pipe="agent_$$"
mono "$exe" 0 "$pipe" 0 user key > >(sed -u 's/^/[agent]  /') &
agent=$!
until [ -e "/tmp/CoreFxPipe_$pipe" ]; do sleep 0.2; done
mono "$exe" "$agent" "$pipe" > >(sed -u 's/^/[helper] /') &
wait "$agent"
