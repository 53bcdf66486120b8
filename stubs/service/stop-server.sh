#!/usr/bin/env bash
# Stops the stand-in HTTPS server (support service, exit-IP service and product site) used for
# development and tests, by the pid that start-server.sh recorded in the state directory.
set -euo pipefail

STATE=${LANVANO_STUB_STATE:-/var/lib/lanvano-stub}
PID_FILE="$STATE/server.pid"

if [[ ! -s $PID_FILE ]]; then
    echo "stop-server: no pid file ($PID_FILE); nothing to stop"
    exit 0
fi
pid=$(cat "$PID_FILE")
# Only a process that is still this server is stopped; a stale pid may belong to something else.
if [[ $pid =~ ^[0-9]+$ ]] && grep -qF "server.py" "/proc/$pid/cmdline" 2>/dev/null; then
    kill "$pid"
    for _ in $(seq 1 50); do
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.1
    done
    if kill -0 "$pid" 2>/dev/null; then
        kill -9 "$pid"
    fi
    echo "stop-server: stopped server.py (pid $pid)"
else
    echo "stop-server: pid $pid is not a running server.py; removing the stale pid file"
fi
rm -f "$PID_FILE"
