#!/bin/sh
# Builds the program and the tests, then runs the tests under Xvfb inside a private network
# namespace, so that the discovery broadcast never leaves this machine. A fresh sysfs in its own mount
# namespace lets Mono see that namespace's interfaces as up.
set -e
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests
unshare -n -m sh -c 'mount -t sysfs sysfs /sys && ip link set lo up
  ip link add v0 type veth peer name v1 && ip addr add 10.77.0.1/24 dev v0 && ip link set v0 up && ip link set v1 up
  xvfb-run -a dotnet test tests --no-build'
