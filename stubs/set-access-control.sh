#!/bin/sh
# Stands in for the lab's registry set-up: writes the access-control values of
# HKLM\SOFTWARE\Renmeza\TestMonkey2\AccessControl into Mono's registry (no Wow6432Node:
# the program reads the 64-bit view, which Mono does not separate). Run it before the program
# starts: a running Mono process keeps the values it has read.
# Usage: set-access-control.sh MODE [SERVER_URL [POLL_RATE_S [TIMEOUT_S [RETRIES]]]]
#   MODE 1 = port checks, 0x11 = also server checks, off (or 0) = no access control
#   SERVER_URL ends with / (e.g. http://127.0.0.1:6350/); defaults 30 s, 10 s, 3 retries
set -e
[ -n "$1" ] || { sed -n 6,8p "$0"; exit 1; }
KEY=/etc/mono/registry/LocalMachine/software/renmeza/testmonkey2/accesscontrol
MODE=$1
[ "$MODE" = off ] && MODE=0
mkdir -p "$KEY"
{
    echo "<values>"
    echo "<value name=\"AccessControl\" type=\"int\">$(($MODE))</value>"
    if [ $(($MODE)) -ne 0 ]; then
        echo "<value name=\"AccessControlServer\" type=\"string\">$2</value>"
        echo "<value name=\"ServerPollRate\" type=\"int\">${3:-30}</value>"
        echo "<value name=\"ServerTimeout\" type=\"int\">${4:-10}</value>"
        echo "<value name=\"ServerRetries\" type=\"int\">${5:-3}</value>"
    fi
    echo "</values>"
} > "$KEY/values.xml"
