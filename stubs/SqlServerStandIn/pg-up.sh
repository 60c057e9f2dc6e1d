#!/usr/bin/env bash
# Stand-in for SQL Server (a replacement for a server that can't be had here):
# brings up the local PostgreSQL 15 cluster that the stand-in hands its SQL to,
# and creates a login role for the current user and the database when missing.
# Usage: pg-up.sh   (env SQLSTANDIN_DB overrides the database name, default sqlstandin)
set -euo pipefail
DB="${SQLSTANDIN_DB:-sqlstandin}"
ME="$(id -un)"
if ! pg_lsclusters -h | awk '$1=="15" && $2=="main" {print $4}' | grep -q online; then
  pg_ctlcluster 15 main start
fi
for i in $(seq 1 30); do pg_isready -q -h /var/run/postgresql && break; sleep 1; done
asPg() { if [ "$ME" = postgres ]; then psql -v ON_ERROR_STOP=1 -qAt "$@"; else su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $(printf '%q ' "$@")"; fi; }
if [ "$ME" != postgres ]; then
  if [ "$(asPg -c "select 1 from pg_roles where rolname = '$ME'")" != 1 ]; then
    asPg -c "create role \"$ME\" login superuser"
  fi
fi
if [ "$(asPg -c "select 1 from pg_database where datname = '$DB'")" != 1 ]; then
  asPg -c "create database \"$DB\" owner \"$ME\""
fi
echo "PostgreSQL is up; database $DB for role $ME"
