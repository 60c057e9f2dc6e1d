#!/usr/bin/env bash
# Builds everything and runs every test. PostgreSQL is brought up first for the SQL Server
# stand-in that the db tests start in-process.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/SqlServerStandIn/start.sh --postgres-only
dotnet build Backend.sln
out=$(mktemp)
status=0
dotnet test Backend.sln --no-build 2>&1 | tee "$out" || status=$?
passed=$(grep -oE 'Passed: +[0-9]+' "$out" | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$out" | awk '{s+=$2} END {print s+0}')
rm -f "$out"
echo "tests: $passed passed, $failed failed"
exit $status
