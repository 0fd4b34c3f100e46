#!/usr/bin/env bash
# Ensures a local PostgreSQL on 127.0.0.1:5432 with login role and database "gridhelper"
# (password "gridhelper"). Safe to re-run; needs root; no systemd required.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
cd /

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  apt-get install -y --no-install-recommends postgresql
fi

ver=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
[ -d "/etc/postgresql/$ver/main" ] || pg_createcluster -p 5432 "$ver" main

conf="/etc/postgresql/$ver/main/conf.d/gridhelper.conf"
want=$'listen_addresses = \'127.0.0.1\'\nport = 5432'
changed=0
if [ "$(cat "$conf" 2>/dev/null || true)" != "$want" ]; then
  printf '%s\n' "$want" > "$conf"; changed=1
fi

if ! pg_ctlcluster "$ver" main status >/dev/null 2>&1; then
  pg_ctlcluster "$ver" main start
elif [ "$changed" = 1 ]; then
  pg_ctlcluster "$ver" main restart
fi

for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
pg_isready -h 127.0.0.1 -p 5432

as_pg() { runuser -u postgres -- psql -p 5432 -v ON_ERROR_STOP=1 -qtAc "$1"; }
as_pg "DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'gridhelper') THEN CREATE ROLE gridhelper; END IF;
  ALTER ROLE gridhelper LOGIN PASSWORD 'gridhelper';
END \$\$"
[ "$(as_pg "SELECT 1 FROM pg_database WHERE datname = 'gridhelper'")" = 1 ] ||
  as_pg "CREATE DATABASE gridhelper OWNER gridhelper"
