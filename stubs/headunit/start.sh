#!/bin/sh
# Stand-in for switching on the car head unit: builds a fresh device root (make-root.sh), puts the unit
# in its own network namespace (welt-unit, 10.213.7.2/30; host side welt-host0 10.213.7.1/30) and starts
# the adbd stand-in (HeadUnit.csproj) there on port 5555. Writes .run/address and .run/pid. Needs root.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
RUN=$here/.run
R=$RUN/root
NS=welt-unit
UNIT=10.213.7.2
sh "$here/stop.sh"
if [ ! -f "$here/make-root.sh" ]; then
    echo "start.sh: $here/make-root.sh is missing: cannot build the device root" >&2
    exit 1
fi
mkdir -p "$RUN"
ip netns add "$NS"
ip link add welt-host0 type veth peer name welt-unit0
ip link set welt-unit0 netns "$NS"
ip addr add 10.213.7.1/30 dev welt-host0
ip link set welt-host0 up
ip netns exec "$NS" ip addr add "$UNIT/30" dev welt-unit0
ip netns exec "$NS" ip link set welt-unit0 up
ip netns exec "$NS" ip link set lo up
rm -rf "$R"
sh "$here/make-root.sh" "$R"
if ! dotnet build "$here/HeadUnit.csproj" -o "$RUN/bin" -nologo >"$RUN/build.log" 2>&1; then
    cat "$RUN/build.log" >&2
    echo "start.sh: building the head unit stand-in failed" >&2
    exit 1
fi
ip netns exec "$NS" dotnet "$RUN/bin/HeadUnit.dll" "$R" 5555 >"$RUN/unit.log" 2>&1 </dev/null &
echo $! >"$RUN/pid"
i=0
until ip netns exec "$NS" ss -Hltn 'sport = :5555' | grep -q 5555; do
    i=$((i + 1))
    if [ "$i" -gt 60 ] || ! kill -0 "$(cat "$RUN/pid")" 2>/dev/null; then
        cat "$RUN/unit.log" >&2
        echo "start.sh: the head unit did not come up on $UNIT:5555" >&2
        exit 1
    fi
    sleep 1
done
echo "$UNIT" >"$RUN/address"
echo "$UNIT"
