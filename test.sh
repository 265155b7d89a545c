#!/usr/bin/env bash
# Builds the plug-in, the host stand-in and the tests, starts the CRM stand-in on a free local
# port, runs the tests under Mono and exits with their status.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/crm-server/crm_server.py --port "$port" --user tester --password secret --organization org 2>crm-server.log &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
CRM_PORT=$port mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
