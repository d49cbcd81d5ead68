#!/usr/bin/env bash
# Stand-in for the phone system's database server: a PostgreSQL 15 cluster on localhost, in a
# temporary folder, with the role, the database and the schema that PhoneSystem.ini names. When a
# server is already up on that port, it only makes sure of the role, the database and the schema.
set -e
here=$(cd "$(dirname "$0")" && pwd)
pg=/usr/lib/postgresql/15/bin
setting() { sed -n "s/^$1=//p" "$here/PhoneSystem.ini" | tr -d '\r'; }
port=$(setting DBPort) user=$(setting dbUser) password=$(setting dbPassword) db=$(setting DBName)

if ! "$pg/pg_isready" -q -h localhost -p "$port"; then
    data=$(mktemp -d /tmp/qstat-db.XXXXXX)
    chown postgres "$data"
    runuser -u postgres -- "$pg/initdb" -D "$data" --auth-local=peer --auth-host=scram-sha-256 >/dev/null
    runuser -u postgres -- "$pg/pg_ctl" -D "$data" -l "$data/server.log" -w \
        -o "-c listen_addresses=localhost -p $port -k /tmp" start
fi

runuser -u postgres -- "$pg/psql" -q -h /tmp -p "$port" -v ON_ERROR_STOP=1 \
    -v user="$user" -v password="$password" -v db="$db" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'user', :'password')
    WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'user') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'db', :'user')
    WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'db') \gexec
SQL
PGPASSWORD="$password" PGOPTIONS="-c client_min_messages=warning" "$pg/psql" -q -h localhost -p "$port" -U "$user" -d "$db" -v ON_ERROR_STOP=1 \
    -f "$here/../src/callcent_queuecalls.sql"
