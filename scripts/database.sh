#!/usr/bin/env bash
# Starts the local PostgreSQL cluster and creates the server's role and database; safe to run twice.
set -euo pipefail
pg_lsclusters -h | grep -q "^15 main" || pg_createcluster 15 main >/dev/null
pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -tAc \"$1\""; }
if [ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'server'")" != "1" ]; then
  psql_admin "CREATE ROLE server LOGIN CREATEDB PASSWORD 'server'"
fi
# The tests drop their databases WITH (FORCE), which must also end an autovacuum worker there.
psql_admin "GRANT pg_signal_backend TO server" >/dev/null 2>&1
if [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'server'")" != "1" ]; then
  psql_admin "CREATE DATABASE server OWNER server"
fi
