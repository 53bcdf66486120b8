#!/usr/bin/env bash
# Starts the stand-in HTTPS server (support service, exit-IP service and product site) used for
# development and tests: runs setup.sh when something is missing, then starts server.py in the
# background unless something already listens on the port, and waits (at most 10 s) until the
# port accepts connections. The log goes to the state directory. Run as root.
set -euo pipefail

HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export LANVANO_STUB_STATE=${LANVANO_STUB_STATE:-/var/lib/lanvano-stub}
export LANVANO_STUB_PORT=${LANVANO_STUB_PORT:-443}
LOG_FILE="$LANVANO_STUB_STATE/server.log"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$LANVANO_STUB_PORT") 2>/dev/null; }

"$HERE/setup.sh" --check 2>/dev/null || "$HERE/setup.sh"

if listening; then
    echo "start-server: something already listens on 127.0.0.1:$LANVANO_STUB_PORT; not starting another"
    exit 0
fi

# setsid detaches the server from this shell's session so it outlives the caller.
setsid python3 "$HERE/server.py" >>"$LOG_FILE" 2>&1 </dev/null &
pid=$!

for _ in $(seq 1 50); do
    if listening; then
        echo "start-server: server.py (pid $pid) listens on 127.0.0.1:$LANVANO_STUB_PORT; log $LOG_FILE"
        exit 0
    fi
    if ! kill -0 "$pid" 2>/dev/null; then
        echo "start-server: server.py exited; last lines of $LOG_FILE:" >&2
        tail -n 20 "$LOG_FILE" >&2
        exit 1
    fi
    sleep 0.2
done
echo "start-server: server.py (pid $pid) did not accept connections within 10 s; see $LOG_FILE" >&2
exit 1
