#!/usr/bin/env bash
# Start command: builds the launcher and the stand-ins, serves stubs/host/ with ContentHost on
# 127.0.0.1:8741 (the port stubs/launcher-settings.json names), runs the launcher under Mono (under
# xvfb-run where there is no display), and stops the host once the launcher, and any launcher that
# an update restarted, has exited.
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1024x768x24" bash "$0"
cd "$(dirname "$0")/.."
launcher=src/LorbeNia/bin/Debug/net48

for project in src/LorbeNia stubs/ClassicUO stubs/ContentHost; do dotnet build -v q -nologo $project; done
mkdir -p stubs/host/launcher
cp stubs/ClassicUO/bin/Debug/net48/ClassicUO.exe stubs/host/content/
cp -n $launcher/LorbeNia.exe stubs/host/launcher/
cp -n stubs/launcher-settings.json $launcher/

dotnet stubs/ContentHost/bin/Debug/net10.0/ContentHost.dll 8741 stubs/host 1 "Stand-in content from stubs/host/content." &
trap "kill $!" EXIT
until curl -s -o /dev/null http://127.0.0.1:8741/; do sleep 0.2; done

( cd $launcher && mono LorbeNia.exe )
while pgrep -f 'LorbeNia\.exe' > /dev/null; do sleep 1; done
