#!/usr/bin/env bash
# Starts the stand-in for SQL Server: a PostgreSQL 15 cluster of this checkout's own (data folder in /tmp,
# 127.0.0.1 and a port of its own), with the role cyderex and the databases app and dw loaded from
# Database/ (again whenever Database/ changes). Writes InstanceData/ (connections.json, InstanceType.txt)
# where the programs look for it and creates the folders that the settings seed names.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state=$repo/.state
hash=$(echo "$repo $(id -u)" | md5sum | cut -c1-8)
pgdata=${TMPDIR:-/tmp}/cyderex-pg-$hash
port=${CYDEREX_PGPORT:-$((55000 + 0x${hash:0:3} % 900))}
bin=/usr/lib/postgresql/15/bin
cd /	# the postgres user may not reach the checkout: it gets the SQL on stdin

if [ ! -x $bin/postgres ]; then
	[ "$(id -u)" = 0 ] || { echo "postgresql 15 is missing: install it as root (apt-get install postgresql)" >&2; exit 1; }
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql >/dev/null
fi
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ ! -f "$pgdata/PG_VERSION" ]; then
	mkdir -p "$pgdata"
	[ "$(id -u)" = 0 ] && chown postgres "$pgdata"
	as_pg $bin/initdb -D "$pgdata" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
if ! as_pg $bin/pg_ctl -D "$pgdata" status >/dev/null; then
	as_pg $bin/pg_ctl -D "$pgdata" -l "$pgdata/server.log" -w -o "-c listen_addresses=127.0.0.1 -p $port -k $pgdata" start >/dev/null
fi

psql_pg() { PGOPTIONS="-c client_min_messages=warning" as_pg psql -h "$pgdata" -p $port -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
hostkey=$(cat "$state/ssh/fingerprint" 2>/dev/null || true)
sum=$( (echo "$state $hostkey"; cat "$repo"/Database/*.sql) | md5sum)
if [ "$(cat "$pgdata/loaded" 2>/dev/null)" != "$sum" ]; then
	psql_pg -d postgres -c "DROP DATABASE IF EXISTS app WITH (FORCE)" -c "DROP DATABASE IF EXISTS dw WITH (FORCE)" \
		-c "DROP ROLE IF EXISTS cyderex" -c "CREATE ROLE cyderex LOGIN PASSWORD 'cyderex'" \
		-c "CREATE DATABASE app OWNER cyderex" -c "CREATE DATABASE dw OWNER cyderex"
	(echo "SET ROLE cyderex;"; cat "$repo"/Database/{maint,app,seed}.sql) | psql_pg -d app -v state="$state" -v hostkey="$hostkey"
	(echo "SET ROLE cyderex;"; cat "$repo"/Database/{maint,dw}.sql) | psql_pg -d dw
	echo "$sum" | as_pg tee "$pgdata/loaded" >/dev/null
fi

mkdir -p "$state/hqimport" "$state/swat"
cs="Data Source=127.0.0.1,$port;User ID=cyderex;Password=cyderex"
for dir in "$repo/bin/InstanceData" "$repo/src/Source/Services/InstanceData"; do
	mkdir -p "$dir"
	echo "[{\"Name\":\"ServerApps\",\"AppConnectString\":\"$cs;Initial Catalog=app\",\"DwConnectString\":\"$cs;Initial Catalog=dw\"}]" > "$dir/connections.json"
	echo ChainHq > "$dir/InstanceType.txt"
done
echo "PostgreSQL stand-in on 127.0.0.1:$port (data $pgdata)"
