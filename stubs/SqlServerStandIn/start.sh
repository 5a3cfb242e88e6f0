#!/bin/bash
# SQL Server stand-in for RenvaLin Manager: starts PostgreSQL's cluster if it is not running (password auth for
# 127.0.0.1, user postgres / postgres), (re)creates the sample databases RenvaLin and RenvaLin_Archive from sql/*.sql,
# and runs the stand-in (a TDS server handing the program's T-SQL to PostgreSQL) on 127.0.0.1:PORT (default 1433).
#   stubs/SqlServerStandIn/start.sh [PORT]
set -e
cd "$(dirname "$0")"
PORT="${1:-1433}"

if ! pg_lsclusters -h | awk '{print $4}' | grep -q online; then
    CLUSTER=$(pg_lsclusters -h | head -1 | awk '{print $1" "$2}')
    pg_ctlcluster $CLUSTER start
fi
for i in $(seq 1 30); do su postgres -c "psql -qAtc 'SELECT 1'" >/dev/null 2>&1 && break; sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""

dotnet build -nologo -v q SqlServerStandIn.csproj >/dev/null
exec dotnet bin/Debug/net10.0/SqlServerStandIn.dll "$PORT" --reset RenvaLin,RenvaLin_Archive
