#!/bin/bash
# Starts the program against the stand-ins: the cloud print server stand-in on 127.0.0.1:8631
# (serving a temp copy of stubs/CloudPrintServer/data) and the printer stand-ins in stubs/printer.
# Builds nothing: run `dotnet build JalvaNia.sln` first. Arguments are passed on to the program.
root=$(cd "$(dirname "$0")/.." && pwd)
app=$root/src/bin/JalvaNia.app/Contents/MacOS/JalvaNia
server=$root/stubs/CloudPrintServer/bin/Debug/CloudPrintServer.exe
port=8631
if [ ! -x "$app" ] || [ ! -f "$server" ]; then
    echo "Not built yet: run \`dotnet build JalvaNia.sln\` first." >&2
    exit 1
fi
tmp=$(mktemp -d)
cp -r "$root/stubs/CloudPrintServer/data" "$tmp/data" || exit 1
mono "$server" "$tmp/data" $port > "$tmp/server.log" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null; rm -rf "$tmp"' EXIT
until grep -qs '^Listening on' "$tmp/server.log"; do
    if ! kill -0 $pid 2>/dev/null; then
        echo "The cloud print server stand-in did not start:" >&2
        cat "$tmp/server.log" >&2
        exit 1
    fi
    sleep 0.1
done
export PRINTERS_DIR=${PRINTERS_DIR:-/tmp/printers}
for list in "$tmp"/data/*/printers.txt; do
    [ -f "$list" ] || continue
    tr -d '\r' < "$list" | cut -f1 | while IFS= read -r name; do
        [ -z "$name" ] || mkdir -p "$PRINTERS_DIR/$name"
    done
done
export PATH=$root/stubs/printer:$PATH
export UPDATE_LIST_URL=http://127.0.0.1:$port/downloads/cloudprinterconnector/downloads.txt
"$app" /Patch "$root/stubs/setup.txt" "$@"
