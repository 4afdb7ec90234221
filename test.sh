#!/usr/bin/env bash
# Builds the library, its tests and the stand-ins of stubs/, starts the stand-ins on 127.0.0.1,
# then runs every test under mono inside xvfb-run and stops the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Stubs.csproj -nologo -v q
dotnet build tests/Tests.csproj -nologo -v q
dotnet stubs/bin/Debug/net10.0/Stubs.dll 14330 18080 &
stubs=$!
trap 'kill $stubs' EXIT
for port in 14330 18080; do
    for i in $(seq 1 50); do
        (exec 3<> /dev/tcp/127.0.0.1/$port) 2> /dev/null && break
        sleep 0.2
    done
done
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
