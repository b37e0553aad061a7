#!/usr/bin/env bash
# Installs what the program needs from Debian's packages (Firebird 3, Mono, Xvfb), starts
# Firebird and (re)creates the JPK database from db/schema.sql for the user of App.config.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
db=/var/lib/firebird/3.0/data/jpk.fdb

missing=()
for p in firebird3.0-server firebird3.0-utils mono-complete xvfb xauth; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

service firebird3.0 start >/dev/null
for i in $(seq 1 30); do
  (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break
  sleep 1
done

. /etc/firebird/3.0/SYSDBA.password
sql() { isql-fb -q -b -user SYSDBA -password "$ISC_PASSWORD" "$@"; }

rm -f "$db"
echo "CREATE DATABASE 'localhost:$db' DEFAULT CHARACTER SET UTF8;" | sql
echo "CREATE OR ALTER USER JPK PASSWORD 'jpk'; COMMIT;" | sql "localhost:$db"
sql "localhost:$db" -i "$here/schema.sql"
echo "database localhost:$db ready"
