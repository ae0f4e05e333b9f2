#!/usr/bin/env bash
# Builds Hostbar and starts it on this machine: the public-IP stand-in (stubs/server.py) on
# 127.0.0.1:18080 with the PublicIPv4Url setting pointed at it, and, where there is no desktop,
# Xvfb with a tray (trayer) on display :99. Stops them all when Hostbar exits.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/HostbarWin -c Release -o build/HostbarWin
sed -i 's#key="PublicIPv4Url" value="[^"]*"#key="PublicIPv4Url" value="http://127.0.0.1:18080/"#' \
  build/HostbarWin/HostbarWin.exe.config
python3 stubs/server.py ip 18080 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1024x768x24 &
  export DISPLAY=:99
  sleep 1
  trayer --edge top --align left --widthtype pixel --width 200 --heighttype pixel --height 36 &
  sleep 1
fi
mono build/HostbarWin/HostbarWin.exe "$@"
