#!/usr/bin/env bash
# Starts the stand-ins of stubs/ and Torridon Terminal with them (no part of the program):
# the modules of stubs/modules.txt (the power module also on the serial line /dev/ttyUSB0), the
# web site as the program's http_proxy, and the access-control server (off until
# stubs/set-access-control.sh turns it on). Runs under xvfb-run when there is no display.
# Usage: stubs/run.sh [-a <address> -p <port> | torridon://...]
set -e
cd "$(dirname "$0")/.."
out=$PWD/stubs/bin
gcc -shared -fPIC -o stubs/libptyserial.so stubs/ptyserial.c -ldl
dotnet build -nologo -v q -clp:ErrorsOnly -o "$out" src/TorridonTerminal/TorridonTerminal.csproj
dotnet build -nologo -v q -clp:ErrorsOnly -o "$out" stubs/updater/TorridonUpdater.csproj
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/module_standin.py stubs/modules.txt &
python3 stubs/web_standin.py 5080 &
python3 stubs/access_standin.py 5090 &
# The LAN addresses the selector scans (the user setting LanAddresses) and one favourite that no
# stand-in has, written where Mono keeps this executable's user.config unless that exists already
config="${XDG_DATA_HOME:-$HOME/.local/share}/Renmeza/Torridon Terminal.exe_Url_$(printf 'file://%s/Torridon%%20Terminal.exe' "${out// /%20}" | sha1sum | cut -c1-40)"
if [ ! -f "$config/user.config" ]; then
    mkdir -p "$config"
    printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration><configSections><sectionGroup name="userSettings" type="System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089">\n<section name="Renmeza.Torridon.ModuleSelector.Properties.Settings" type="System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" />\n</sectionGroup></configSections><userSettings><Renmeza.Torridon.ModuleSelector.Properties.Settings>\n<setting name="LanAddresses" serializeAs="String"><value>%s</value></setting>\n<setting name="Favourites" serializeAs="String"><value>10009</value></setting>\n</Renmeza.Torridon.ModuleSelector.Properties.Settings></userSettings></configuration>\n' \
        "$(printf '127.0.0.1:%s\n' 5002 5003 5004 5010)" > "$config/user.config"
fi
sleep 1
socat pty,link=/dev/ttyUSB0,raw,echo=0 tcp:127.0.0.1:5001 &
sleep 1
run=(env MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/libptyserial.so http_proxy=http://127.0.0.1:5080 mono "$out/Torridon Terminal.exe" "$@")
if [ -n "$DISPLAY" ]; then "${run[@]}"; else xvfb-run -a "${run[@]}"; fi
