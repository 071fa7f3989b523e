#!/usr/bin/env bash
# Builds the program and its tests and runs every test under Mono, in Xvfb, with the Windows API
# stand-in preloaded and the registry kept apart from the program's own.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/tests/MimeTor.Tests" -v q -nologo
out=$here/src/bin/Debug/net48
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-/tmp/mimetor-test-registry} MONO_IOMAP=all PATH="$here/stubs/bin:$PATH"
LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" LD_PRELOAD="$out/libwininet.so" \
    xvfb-run -a dotnet test "$here/tests/MimeTor.Tests" --no-build "$@"
