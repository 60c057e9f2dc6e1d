#!/usr/bin/env bash
# Stand-in for SQL Server (a replacement for a server that can't be had here):
# starts PostgreSQL (via pg-up.sh), then the TDS stand-in on 127.0.0.1.
# Usage: start.sh [--postgres-only]
# Settings: SQLSTANDIN_PORT (default 14330), SQLSTANDIN_PG (Npgsql connection string,
# default Host=/var/run/postgresql;Database=sqlstandin;Username=<current user>).
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
"$HERE/pg-up.sh"
[ "${1:-}" = "--postgres-only" ] && exit 0
export SQLSTANDIN_PORT="${SQLSTANDIN_PORT:-14330}"
export SQLSTANDIN_PG="${SQLSTANDIN_PG:-Host=/var/run/postgresql;Database=${SQLSTANDIN_DB:-sqlstandin};Username=$(id -un)}"
exec dotnet run --project "$HERE/SqlServerStandIn.csproj" -c Release
