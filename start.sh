#!/usr/bin/env bash
# Builds the tray client, lays the installer's setup where it is missing, starts the stand-in
# servers and starts the program under Mono beside the Windows stand-ins (see README).
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$here/src/bin/Release/net48
state=${MIMETOR_STATE:-/tmp/mimetor}
dotnet build "$here/src" -c Release -v q -nologo
dotnet build "$here/stubs/Installer" -c Release -v q -nologo
python3 "$here/stubs/setup.py"
mkdir -p "$state"
[ -f "$state/server.json" ] || cp "$here/stubs/management_data.json" "$state/server.json"
python3 "$here/stubs/management_server.py" --data "$state/server.json" --port 5938 \
    --installer "$here/stubs/Installer/bin/Release/net48/MimeTorSetup.exe" >> "$state/server.log" 2>&1 &
python3 "$here/stubs/remote_support.py" 443 8040 >> "$state/portal.log" 2>&1 &
# A proxy in the test zone mimetor.test gets its authoritative name server (stubs/dns_server.sh).
proxy_host=$(python3 -c 'import sys, configparser; sys.path.insert(0, sys.argv[1]); import winhost
c = configparser.ConfigParser(); c.read(sys.argv[2]); print(winhost.decrypt(c["Settings"]["proxy"]).split(":")[0])' \
    "$here/stubs" /usr/share/MimeTor/config.ini)
if [[ $proxy_host == *.mimetor.test ]]; then
    [ -f "$state/dns-hosts" ] || echo "127.0.0.2 $proxy_host" > "$state/dns-hosts"
    "$here/stubs/dns_server.sh" "$state/dns-hosts" >> "$state/dns.log" 2>&1 &
fi
trap 'kill $(jobs -p) 2>/dev/null' EXIT
export MONO_IOMAP=all PATH="$here/stubs/bin:$PATH" LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
sc.exe query MimeTor | grep -q RUNNING || sc.exe start MimeTor > /dev/null
# The filter executable in the launch folder, and its backup where Mono finds C:\Windows\WinHandle.exe.
mkdir -p "$out/C:/Windows"
for filter in "$out/C:/Windows/WinHandle.exe" "$out/WinHandle.exe"; do
    [ -f "$filter" ] || cp "$here/stubs/WinHandle.exe" "$filter"
done
cd "$out"
if [ -z "$DISPLAY" ]; then
    xvfb-run -a env LD_PRELOAD="$out/libwininet.so" mono MimeTor.exe
else
    LD_PRELOAD="$out/libwininet.so" mono MimeTor.exe
fi
