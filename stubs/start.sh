#!/usr/bin/env bash
# The README's start command: builds the launcher and the stand-ins, starts the stand-in server on
# 127.0.0.1:${PORT:-5080} publishing the stand-in game, points the launcher at it with
# launcher.json, and starts the launcher (under Xvfb when there is no display).
# Arguments go to the launcher (e.g. --preview login --shot FILE).
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-5080}
DATA=${DATA:-$PWD/stubs/run}
for project in src stubs/Server stubs/Game; do dotnet build -nologo -v q "$project" >/dev/null; done
source stubs/env.sh
mkdir -p "$DATA"
[ -f "$DATA/news.txt" ] || cp stubs/news.txt "$DATA/news.txt"
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --port "$PORT" --game stubs/Game/bin/Debug/net48 \
  --launcher "$BIN/MercysWake.exe" --news "$DATA/news.txt" --data "$DATA/server.json" --mail "$DATA/mail.log" \
  --admin "${ADMIN:-admin}" ${CLOSED:+--closed} > "$DATA/server.log" 2>&1 &
server=$!
if [ -z "$DISPLAY" ]; then
  Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 &
  xvfb=$!
  export DISPLAY=:77
fi
trap 'kill $server $xvfb 2>/dev/null' EXIT
# launcher.json beside the build's exe, and in the default install folder for the installed copy.
install_dir="${XDG_DATA_HOME:-$HOME/.local/share}/Programs/MercysWake"
mkdir -p "$install_dir"
for dir in "$BIN" "$install_dir"; do echo "{\"server\": \"http://127.0.0.1:$PORT\"}" > "$dir/launcher.json"; done
sleep 1
# The start menu shortcut lands in the current folder (Mono has no Programs folder).
cd "$DATA"
mono "$BIN/MercysWake.exe" "$@"
# A hand-over or an install leaves another copy running: keep the server (and Xvfb) for it.
# Only Mono's processes count (the server has the launcher's path on its own command line).
while pgrep -f '^([^ ]*/)?mono(-sgen)? .*(MercysWake|SpaceMMO)\.exe' >/dev/null; do sleep 1; done
