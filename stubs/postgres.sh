#!/usr/bin/env bash
# Stand-in for the SQL Server that the server uses in production: installs Debian's PostgreSQL when it is
# missing, starts it, makes database ixdetec anew (role ixdetec, password ixdetec), and loads
# stubs/sqlserver.sql, db/schema.sql and then any .sql files named on the command line.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start

PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 \
  -c "drop database if exists ixdetec with (force)" \
  -c "drop role if exists ixdetec" \
  -c "create role ixdetec login password 'ixdetec'" \
  -c "create database ixdetec owner ixdetec"

for file in "$here/sqlserver.sql" "$here/../db/schema.sql" "$@"; do
  PGPASSWORD=ixdetec psql -q -v ON_ERROR_STOP=1 -h localhost -U ixdetec -d ixdetec -f "$file"
done
