#!/usr/bin/env bash
# The start: builds, starts the server stand-in on loopback, points the app at it and runs the app
# (example/Program.cs), which reads page messages and user actions from standard input.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${CALNOMEX_SERVER_PORT:-5080}
dotnet build stubs/Server/Server.csproj -nologo -v q >&2
dotnet build example/Example.csproj -nologo -v q >&2
dotnet stubs/Server/bin/Debug/net10.0/CalnoMex.StubServer.dll --port "$port" >&2 &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null' EXIT
export CALNOMEX_SERVICE_URL="http://127.0.0.1:$port/api-inspect" CALNOMEX_IDENTITY_URL="http://127.0.0.1:$port/identity"
for _ in $(seq 100); do curl -sf "$CALNOMEX_SERVICE_URL/settings/ping" >/dev/null && break; sleep 0.2; done
dotnet example/bin/Debug/net10.0/CalnoMex.Example.dll
