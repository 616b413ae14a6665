#!/usr/bin/env bash
# Starts the launcher under Mono against the update server stand-in on 127.0.0.1.
# Usage: stubs/start.sh [folder]  -- folder: an installed copy to start instead of the build.
# The first start makes a sample game in stubs/work/game and publishes it as version 1 to
# stubs/work/site; the README says how to publish a new version there.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${LAUNCHER_PORT:-8765}
work=$here/work
dotnet build "$here/UpdateServer" -v q -nologo
dotnet build "$here/Game" -v q -nologo
server=$here/UpdateServer/bin/Debug/net48/UpdateServer.exe
launcher="$(cd "$here/.." && pwd)/src/bin/Debug/net48/BraraTix Launcher.exe"
if [ ! -f "$work/site/manifest.txt" ]; then
  mkdir -p "$work/game/system" "$work/site"
  cp "$here/Game/bin/Debug/net48/L2.exe" "$work/game/system/L2.exe"
  printf '[Video]\r\nWidth=1024\r\nHeight=768\r\n' > "$work/game/system/Option.ini"
  head -c 400000 /dev/urandom > "$work/game/system/Textures.dat"
  mono "$server" publish "$work/game" "$work/site" 1 "$launcher"
fi
mono "$server" serve "$work/site" "$port" &
trap 'kill $! 2>/dev/null' EXIT
export LAUNCHER_URL="http://127.0.0.1:$port/updater/"
export LAUNCHER_PUBN=$(head -n 1 "$here/test-key.txt")
exe=$launcher
[ $# -eq 0 ] || exe="$1/BraraTix Launcher.exe"
if [ -n "${DISPLAY:-}" ]; then mono "$exe" || true; else xvfb-run -a mono "$exe" || true; fi
# Tras una auto-actualizacion sigue el launcher nuevo: el servidor espera a que se cierre.
while pgrep -f "$exe" >/dev/null; do sleep 1; done
