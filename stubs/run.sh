#!/usr/bin/env bash
# Start command for the two programs with the stand-ins, after the build (dotnet test Defilade.slnx).
# Builds the Steam stand-in (dotnet build) and the game stand-in (gcc) when they are missing; lays
# out, under ${DEFILADE_RUN:-/tmp/defilade-run}, a Steam library (the Steam stand-in, the game
# stand-in and its placeholder pack) and a client folder (the built launcher and the placeholder
# payload); runs the Steam stand-in once to record itself, puts the Notepad stand-in on PATH and
# starts the program.
# Usage: bash stubs/run.sh launcher
#        bash stubs/run.sh webjoin [defilade-lan://join/1]
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
run=${DEFILADE_RUN:-/tmp/defilade-run}
steam="$run/Steam"
game="$steam/steamapps/common/Defilade Demo"
client="$run/client"
# The library is laid out once, so a patch that the launcher installed stays in place.
if [ ! -d "$steam/steamapps" ]; then
    mkdir -p "$steam"
    cp -r "$repo/stubs/library/steamapps" "$steam/"
    sed -i "s|@LIBRARY@|$steam|" "$steam/steamapps/libraryfolders.vdf"
fi
[ -f "$repo/stubs/steam/bin/Debug/net48/steam.exe" ] || dotnet build "$repo/stubs/steam/steam.csproj" >&2
cp "$repo/stubs/steam/bin/Debug/net48/steam.exe" "$steam/"
[ "$game/Defilade.exe" -nt "$repo/stubs/game/defilade.c" ] || gcc -O2 -o "$game/Defilade.exe" "$repo/stubs/game/defilade.c"
export MONO_IOMAP=all PATH="$repo/stubs/notepad:$PATH"
mono "$steam/steam.exe"
case "${1:-}" in
    launcher)
        mkdir -p "$client"
        cp -r "$repo/stubs/payload" "$client/"
        cp "$repo/Defilade-Assist/bin/Debug/net48/Defilade-Assist.exe" "$repo/Defilade-Assist/bin/Debug/net48/Defilade-Assist.exe.config" "$client/"
        exec mono "$client/Defilade-Assist.exe" ;;
    webjoin)
        shift
        exec mono "$repo/DefiladeWebJoin/bin/Debug/net48/DefiladeWebJoin.exe" "$@" ;;
    *)
        echo "usage: bash stubs/run.sh launcher | webjoin [link]" >&2
        exit 2 ;;
esac
