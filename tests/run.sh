#!/usr/bin/env bash
# The test command: xunit tests, then each of the game's SceneTree scripts that passes in full.
set -uo pipefail
cd "$(dirname "$0")/.."
export GODOT_USER_DIR="$(mktemp -d)" GODOT_HTTP_ORIGIN="${GODOT_HTTP_ORIGIN:-http://127.0.0.1:9}"
dotnet build Game.csproj -nologo -v q || exit 1
passed=0 failed=0
dotnet test tests/Game.Tests -nologo && passed=$((passed + 1)) || failed=$((failed + 1))
while read -r args; do
    [ -z "$args" ] && continue
    rm -rf "$GODOT_USER_DIR"/*
    if dotnet run --project Game.csproj --no-build -- $args > /tmp/script.log 2>&1; then
        passed=$((passed + 1)); echo "script ok: $args"
    else
        failed=$((failed + 1)); echo "script FAILED: $args"; tail -30 /tmp/script.log
    fi
done < tests/scripts.txt
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
