#!/usr/bin/env bash
# Starts the stand-in for SQL Server (stubs/SqlServer) on a fresh PostgreSQL database, installing
# PostgreSQL where it is missing, then loads src/DalbeVel/schema.sql and each T-SQL file named on the
# command line through it. Settings: SQLSERVER_PORT (1433), SQLSERVER_PG (the PostgreSQL connection).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export SQLSERVER_PORT=${SQLSERVER_PORT:-1433}
if ! compgen -G "/usr/lib/postgresql/*/bin/postgres" >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -yq postgresql
fi
service postgresql start
cd /tmp && runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'" \
    -c "DROP DATABASE IF EXISTS dalbevel WITH (FORCE)" -c "CREATE DATABASE dalbevel" && cd - >/dev/null
pkill -f SqlServer/bin/stand-in/SqlServer.dll || true
dotnet build -v q -o "$root/stubs/SqlServer/bin/stand-in" "$root/stubs/SqlServer"
nohup dotnet "$root/stubs/SqlServer/bin/stand-in/SqlServer.dll" >/tmp/sqlserver-stand-in.log 2>&1 &
for i in $(seq 60); do
    (echo >"/dev/tcp/127.0.0.1/$SQLSERVER_PORT") 2>/dev/null && break
    sleep 1
done
dotnet "$root/stubs/SqlServer/bin/stand-in/SqlServer.dll" load "$root/src/DalbeVel/schema.sql" "$@"
