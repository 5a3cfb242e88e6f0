#!/bin/bash
# SQL Server stand-in for RenvaLin Manager: starts PostgreSQL's cluster if it is not running (password auth for
# 127.0.0.1, user postgres / postgres), (re)creates the sample databases RenvaLin and RenvaLin_Archive from sql/*.sql,
# and runs the stand-in (a TDS server handing the program's T-SQL to PostgreSQL) on 127.0.0.1:PORT (default 1433).
# On another port than 1433 the PostgreSQL databases are named p<PORT>_<name>, so test runs keep their own.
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

DLL=bin/Debug/net10.0/SqlServerStandIn.dll
if [ ! -f "$DLL" ] || [ -n "$(find . -path ./bin -prune -o -path ./obj -prune -o \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL" -print)" ]; then
    dotnet build -nologo -v q SqlServerStandIn.csproj >/dev/null
fi
PREFIX=""
[ "$PORT" != 1433 ] && PREFIX="p${PORT}_"
exec dotnet "$DLL" "$PORT" --reset RenvaLin,RenvaLin_Archive --sql "$PWD/sql" --prefix "$PREFIX"
