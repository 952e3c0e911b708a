#!/bin/bash
# Stand-in start command (Linux, Mono): builds the program, starts the local stand-in for GitHub
# (stubs/release_server.py), puts the Windows tool stand-ins (stubs/tools) on PATH and runs the
# program from a scratch working directory. Usage: bash stubs/start.sh [program args]
# Env: RELEASE_VERSION (server's release, default 1.8.0), ZAPRET_GUI_WORK (working directory).
set -e
REPO=$(cd "$(dirname "$0")/.." && pwd)
OUT=$REPO/src/bin/app
WORK=${ZAPRET_GUI_WORK:-/tmp/zapretgui-work}

dotnet build "$REPO/src" -c Release -o "$OUT" --nologo -v q
echo "program folder: $OUT"

# Windows keeps curl.exe and drivers\etc\hosts in its System folder; Mono reports that as "",
# so the program finds both relative to the working directory.
mkdir -p "$WORK"
cp "$REPO/stubs/tools/curl.exe" "$WORK/"

# Windows starts any .exe; Mono unpacks the release zip and copies files without the execute bit,
# so it is put back on a winws.exe as soon as one is written into the program's folder.
inotifywait -mqr -e close_write --format '%w%f' "$OUT" > >(while read -r f; do
    case $f in */bin/winws.exe) chmod +x "$f" ;; esac
done) &
WATCH_PID=$!

# a fixed port: the downloaded release's utils/targets.txt points at it across starts
exec 3< <(exec python3 "$REPO/stubs/release_server.py" --port 8642 --version "${RELEASE_VERSION:-1.8.0}" 2>>"$WORK/server.log")
SERVER_PID=$!
trap 'kill $SERVER_PID $WATCH_PID 2>/dev/null' EXIT
trap 'exit 1' INT TERM
read -r URL <&3 || { echo "release server failed, see $WORK/server.log" >&2; exit 1; }
echo "release server: $URL (version ${RELEASE_VERSION:-1.8.0}, log $WORK/server.log)"

export ZAPRET_GUI_SERVER=$URL PATH="$REPO/stubs/tools:$PATH"
cd "$WORK"
if [ -n "$DISPLAY" ]; then
    mono "$OUT/ZapretGUI.exe" "$@"
else
    xvfb-run -a -s "-screen 0 1280x900x24" mono "$OUT/ZapretGUI.exe" "$@"
fi
