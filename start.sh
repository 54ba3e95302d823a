#!/bin/bash
# Starts the stand-in unit and the example host on loopback only; type commands, "quit" ends.
set -e
cd "$(dirname "$0")"
dotnet build Midea.sln
unshare -n bash -c 'ip link set lo up
dotnet stubs/MideaSim/bin/Debug/net10.0/MideaSim.dll --unit 123456789 > /tmp/MideaSim.log 2>&1 &
sleep 2
dotnet example/bin/Debug/net10.0/Example.dll 127.0.0.1
kill %1; echo "--- unit log"; cat /tmp/MideaSim.log'
