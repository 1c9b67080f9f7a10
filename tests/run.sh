#!/usr/bin/env bash
# The test command: xunit tests, then each of the game's SceneTree scripts that passes in full.
set -uo pipefail
cd "$(dirname "$0")/.."
export GODOT_USER_DIR="$(mktemp -d)" GODOT_HTTP_ORIGIN="${GODOT_HTTP_ORIGIN:-http://127.0.0.1:9}"
log="$(mktemp)"
dotnet build Game.csproj -nologo -v q || exit 1
dotnet test tests/Game.Tests -nologo | tee "$log"
xunit=$?
passed=$(grep -oP 'Passed: +\K[0-9]+' "$log" | tail -1) failed=$(grep -oP 'Failed: +\K[0-9]+' "$log" | tail -1)
passed=${passed:-0} failed=${failed:-0}
[ "$xunit" -ne 0 ] && [ "$failed" -eq 0 ] && failed=1
while read -r args; do
    [ -z "$args" ] && continue
    rm -rf "${GODOT_USER_DIR:?}"/*
    if dotnet run --project Game.csproj --no-build -- $args > "$log" 2>&1; then
        passed=$((passed + 1)); echo "script ok: $args"
    else
        failed=$((failed + 1)); echo "script FAILED: $args"; tail -30 "$log"
    fi
done < tests/scripts.txt
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
