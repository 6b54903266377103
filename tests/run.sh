#!/usr/bin/env bash
# Builds everything and runs all tests. Run as root: it makes its own network namespaces, and every
# test runs inside them, never in the machine's own network.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build src/cytelio.csproj
dotnet build stubs/RpsInstrument/RpsInstrument.csproj
dotnet build tests/cytelio.Tests.csproj
cytelio=src/bin/Debug/net48/cytelio.exe
instrument=stubs/RpsInstrument/bin/Debug/net48/RpsInstrument.exe

namespaces="cytelio-pc cytelio-dev1 cytelio-dev2 cytelio-dev3"
cleanup() {
  for ns in $namespaces; do
    ip netns pids "$ns" 2>/dev/null | xargs -r kill 2>/dev/null || true
    ip netns del "$ns" 2>/dev/null || true
  done
}
trap cleanup EXIT
cleanup
ip netns add cytelio-pc
ip -n cytelio-pc link set lo up

# The computer's namespace: the unit tests' servers are reached on loopback there.
ip netns exec cytelio-pc dotnet test --no-build tests/cytelio.Tests.csproj

# The start: no command, and an archive that can't be read, exit 1.
if mono "$cytelio" >/dev/null 2>&1; then echo "FAIL: no command did not exit 1"; exit 1; fi
if mono "$cytelio" update /nonexistent.zip 0 >/dev/null 2>&1; then echo "FAIL: a missing archive did not exit 1"; exit 1; fi

# find: three instrument stand-ins, each on its own /24 with the computer; the third model is not accepted.
n=0
for device in "RP7978A MY12345001 1.2.0" "RP7979A MY12345002 1.3.1" "N6705C MY12345003 2.0.0"; do
  n=$((n + 1))
  ip netns add "cytelio-dev$n"
  ip link add "pc$n" netns cytelio-pc type veth peer name eth0 netns "cytelio-dev$n"
  ip -n cytelio-pc addr add "10.77.$n.1/24" dev "pc$n"
  ip -n cytelio-pc link set "pc$n" up
  ip -n "cytelio-dev$n" addr add "10.77.$n.2/24" dev eth0
  ip -n "cytelio-dev$n" link set eth0 up
  ip netns exec "cytelio-dev$n" mono "$instrument" $device "10.77.$n.2" &
done
for n in 1 2 3; do
  for try in $(seq 50); do
    [ -n "$(ip netns exec "cytelio-dev$n" ss -Hlun 'sport = :5353')" ] && break
    sleep 0.2
  done
done
found=$(ip netns exec cytelio-pc mono "$cytelio" find | sort)
if [ "$found" != $'10.77.1.2\n10.77.2.2' ]; then echo "FAIL: find returned: $found"; exit 1; fi
echo "find: found exactly the two accepted instruments"
