#!/usr/bin/env bash
# Builds the tray client, lays the installer's setup where it is missing, starts the stand-in
# servers and starts the program under Mono beside the Windows stand-ins (see README).
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$here/src/bin/Release/net48
state=${MIMETOR_STATE:-/tmp/mimetor}
dotnet build "$here/src" -c Release -v q -nologo
python3 "$here/stubs/setup.py"
mkdir -p "$state"
[ -f "$state/server.json" ] || cp "$here/stubs/management_data.json" "$state/server.json"
python3 "$here/stubs/management_server.py" --data "$state/server.json" >> "$state/server.log" 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
export MONO_IOMAP=all PATH="$here/stubs/bin:$PATH" LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
sc.exe query MimeTor | grep -q RUNNING || sc.exe start MimeTor > /dev/null
cd "$out"
if [ -z "$DISPLAY" ]; then
    xvfb-run -a env LD_PRELOAD="$out/libwininet.so" mono MimeTor.exe
else
    LD_PRELOAD="$out/libwininet.so" mono MimeTor.exe
fi
