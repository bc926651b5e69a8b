#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests in a private network and process namespace
# whose loopback carries multicast (so the ONVIF probe never leaves it), with XDG_DATA_HOME pointed
# at a fresh folder.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
$sudo unshare --net --pid --fork --mount-proc bash -c '
  set -e
  ip link set lo up
  ip link set lo multicast on
  ip route add 224.0.0.0/4 dev lo src 127.0.0.1
  XDG_DATA_HOME="$(mktemp -d)" dotnet test LiveCamAgent.slnx --no-build'
