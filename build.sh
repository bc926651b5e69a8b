#!/usr/bin/env bash
# Installs the Debian packages this machine lacks (Mono, FFmpeg, Xvfb and what the stand-ins in
# stubs/ need), then builds the solution. Needs the .NET SDK on PATH.
set -euo pipefail
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
missing=()
for package in mono-complete ffmpeg xvfb xauth curl iproute2 python3-gi gir1.2-gst-rtsp-server-1.0 \
    gstreamer1.0-plugins-base gstreamer1.0-plugins-good gstreamer1.0-plugins-ugly; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  $sudo apt-get update
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi
dotnet build LiveCamAgent.slnx
