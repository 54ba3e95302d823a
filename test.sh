#!/bin/bash
# Builds everything and runs the tests with loopback as the only network.
set -e
cd "$(dirname "$0")"
dotnet build Midea.sln
unshare -n bash -c 'ip link set lo up && dotnet test tests/Tests.csproj --no-build'
