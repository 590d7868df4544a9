#!/usr/bin/env bash
# Prepares this machine's PostgreSQL for the API, as root: installs and starts it, creates the
# role and database that the connection strings in src/Controllers/Personas.cs name, loads a
# fresh schema, and points the host db.lista.example at this machine through /etc/hosts.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
# Ask the server itself. When nothing answers, lock files left by a killed server are stale, even
# when the pid they name is not yet reaped; pg_ctlcluster removes the pid file, this the socket's.
if ! pg_isready -q; then
    rm -f /var/run/postgresql/.s.PGSQL.5432.lock
    pg_ctlcluster 15 main start
fi

grep -q 'db\.lista\.example' /etc/hosts || echo '127.0.0.1 db.lista.example' >> /etc/hosts

runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q <<'SQL'
SELECT 'CREATE ROLE usuario LOGIN' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'usuario') \gexec
ALTER ROLE usuario PASSWORD '<password>';
DROP DATABASE IF EXISTS lista WITH (FORCE);
CREATE DATABASE lista OWNER usuario;
SQL

PGPASSWORD='<password>' psql -v ON_ERROR_STOP=1 -q -h db.lista.example -U usuario -d lista -f schema.sql
