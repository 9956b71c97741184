#!/usr/bin/env bash
# Starts the program against the stand-in for the gateway module (stubs/gateway): one stand-in on
# Modbus TCP at 127.0.0.1:502 and one on Modbus RTU behind a pseudo-terminal at $GW_PTY
# (default /tmp/mbus-gateway), then the program with the serial shim (stubs/serial) preloaded.
# Usage: bash stubs/start.sh [7838|7828|7590]      (module type, 7838 by default)
set -e
cd "$(dirname "$0")/.."
type=${1:-7838}
pty=${GW_PTY:-/tmp/mbus-gateway}
export MONO_IOMAP=all
dotnet build src/MBus_Utility.csproj -nologo -v q
dotnet build stubs/gateway/Gateway.csproj -nologo -v q
gcc -shared -fPIC -o stubs/serial/ptyshim.so stubs/serial/ptyshim.c -ldl
gateway=$PWD/stubs/gateway/bin/Debug/net48/Gateway.exe
mono "$gateway" "$type" --tcp 502 &
tcp=$!
socat pty,raw,echo=0,link="$pty" exec:"mono $gateway $type --rtu" &
rtu=$!
trap 'kill $tcp $rtu 2>/dev/null' EXIT
echo "Module stand-in $type: Ethernet 127.0.0.1 port 502, COM port $pty"
LD_PRELOAD=$PWD/stubs/serial/ptyshim.so mono src/bin/Debug/net48/MBus_Utility.exe
