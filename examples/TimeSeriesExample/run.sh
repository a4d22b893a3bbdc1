#!/usr/bin/env bash
# Starts PostgreSQL, makes a fresh database, starts the SQL Server stand-in on a loopback port,
# runs the example against it and stops the stand-in afterwards.
set -euo pipefail
cd "$(dirname "$0")/../.."

POSTGRES="${EM2S_POSTGRES:-Host=127.0.0.1;Username=postgres;Password=postgres}"
PORT="${EM2S_EXAMPLE_PORT:-14330}"
DATABASE="em2s_example_$(date +%s)"

pg_ctlcluster 15 main start >/dev/null 2>&1 || true
until pg_isready -h 127.0.0.1 -q; do sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres';\" -c 'CREATE DATABASE $DATABASE;'"

dotnet build -v q stubs/SqlServer >/dev/null
dotnet build -v q examples/TimeSeriesExample >/dev/null
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$PORT" "$POSTGRES;Database=$DATABASE" >/dev/null &
STANDIN=$!
trap 'kill $STANDIN' EXIT
until (echo >/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; do sleep 0.2; done

dotnet examples/TimeSeriesExample/bin/Debug/net10.0/TimeSeriesExample.dll \
    "Data Source=127.0.0.1,$PORT;Initial Catalog=Em2s;User ID=em2s;Password=em2s;Encrypt=False" \
    src/Sql/SqlTimeSeriesDatabase.sql
