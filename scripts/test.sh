#!/usr/bin/env bash
# Builds the service and runs its tests against the private MariaDB of scripts/db.sh.
set -uo pipefail
cd "$(dirname "$0")/.."
started=$(bash scripts/db.sh start) || exit 1
echo "$started"
# A server that was already running (e.g. for scripts/start.sh) is left running.
case "$started" in *already*) ;; *) trap 'bash scripts/db.sh stop' EXIT ;; esac
out=$(mktemp)
dotnet test tests/Storage.Tests/Storage.Tests.csproj "$@" 2>&1 | tee "$out"
status=${PIPESTATUS[0]}
summary=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$out" | tail -1)
if [ -n "$summary" ]; then
    failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary")
    passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")
    echo "$passed passed, $failed failed"
fi
rm -f "$out"
exit "$status"
