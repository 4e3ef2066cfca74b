#!/bin/sh
# Stand-in for switching off the car head unit: ends the adbd stand-in that start.sh started (by pid),
# the processes left in its network namespace, and removes the namespace and the veth pair.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
RUN=$here/.run
NS=welt-unit
if [ -f "$RUN/pid" ]; then
    pid=$(cat "$RUN/pid")
    if grep -q HeadUnit.dll "/proc/$pid/cmdline" 2>/dev/null; then
        kill "$pid" 2>/dev/null || true
        i=0
        while kill -0 "$pid" 2>/dev/null && [ "$i" -lt 50 ]; do sleep 0.1; i=$((i + 1)); done
        kill -9 "$pid" 2>/dev/null || true
    fi
    rm -f "$RUN/pid"
fi
rm -f "$RUN/address"
if ip netns list | grep -qw "$NS"; then
    for p in $(ip netns pids "$NS"); do kill -9 "$p" 2>/dev/null || true; done
    ip netns del "$NS"
fi
ip link del welt-host0 2>/dev/null || true
