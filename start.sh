#!/usr/bin/env bash
# Builds the tray client, lays the installer's setup where it is missing and starts the program
# under Mono beside this machine's stand-ins (see README).
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$here/src/bin/Release/net48
dotnet build "$here/src" -c Release -v q -nologo
python3 "$here/stubs/setup.py"
export MONO_IOMAP=all PATH="$here/stubs/bin:$PATH" LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
cd "$out"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a env LD_PRELOAD="$out/libwininet.so" mono MimeTor.exe
fi
LD_PRELOAD="$out/libwininet.so" exec mono MimeTor.exe
