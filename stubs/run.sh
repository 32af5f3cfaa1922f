#!/bin/bash
# The README's start command: builds the launcher and the stand-ins, starts the stand-in servers
# on 127.0.0.1 (launcher server on 18080, login server on 18300), lays out a run folder with
# ZentaLix.exe beside stubs/ZentaLix.ini and starts the launcher from it. It returns when the
# launcher, and any launcher that its updater starts again, has ended, and then stops the servers.
# The served folder is a small sample client unless SERVED names another folder.
set -e
if [ -z "$DISPLAY" ]; then exec xvfb-run -a bash "$0" "$@"; fi
cd "$(dirname "$0")/.."
ROOT=$PWD
WORK=${RUN_DIR:-$ROOT/stubs/run}
dotnet build ZentaLix.csproj -nologo -v q
dotnet build stubs/Stubs.csproj -nologo -v q
mkdir -p "$WORK/app/client" "$WORK/reports"
# The client starts with the game installed, as a player's would; the sample served folder
# holds the same Hero.exe and a few files for the launcher to patch in.
cc -O2 -o "$WORK/app/client/Hero.exe" stubs/hero.c
if [ -z "$SERVED" ]; then
  SERVED=$WORK/served
  mkdir -p "$SERVED/data/client-world/GameMap" "$SERVED/icon"
  cp "$WORK/app/client/Hero.exe" "$SERVED/Hero.exe"
  : > "$SERVED/d3dx9_25.dll"
  echo "sample zone map" > "$SERVED/data/client-world/GameMap/sample.gmt"
  echo "sample zone table" > "$SERVED/data/tb_ZoneTable.tbl"
  echo "sample icon" > "$SERVED/icon/sample.dxt"
fi
cp bin/Debug/net48/ZentaLix.exe "$WORK/app/ZentaLix.exe"
[ -f "$WORK/app/ZentaLix.ini" ] || cp stubs/ZentaLix.ini "$WORK/app/ZentaLix.ini"
# Direct3D placeholders: d3d9.dll in the working folder, which is Mono's 32-bit system folder.
: > "$WORK/app/d3d9.dll"
mono stubs/bin/Debug/net48/ZentaLix.Stubs.exe 18080 "$SERVED" "$WORK/reports" 18300 &
STUBS=$!
trap 'kill $STUBS' EXIT
sleep 1
cd "$WORK/app"
mono ZentaLix.exe
# The updater and the launcher it starts again run on after the first launcher exits.
while pgrep -f "$WORK/app/(ZentaLix\.exe|\.launcher-staging/)" > /dev/null; do sleep 1; done
