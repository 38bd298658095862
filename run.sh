#!/usr/bin/env bash
# Starts the service under mono-service (./run.sh) or runs the tests (./run.sh test) beside the stand-ins:
# the Kerberos KDC (stubs/kdc.sh) and the SQL Server stand-in (stubs/SqlServerStandIn.cs), whose databases
# ERP.db and MiddleWare.db are made from src/Schema when missing: in data/ on port 1433 for the service,
# in a new folder on port 14330 for the tests.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/kdc.sh
dotnet build stubs -v q -nologo > /dev/null
if [ "${1:-}" = test ]; then port=14330 data=$(mktemp -d); else port=1433 data=data; fi
mkdir -p $data
for db in ERP MiddleWare; do [ -f $data/$db.db ] || sqlite3 $data/$db.db < src/Schema/$db.sql; done
mono stubs/bin/Debug/net48/SqlServerStandIn.exe $port $data & trap "kill $!" EXIT
if [ "${1:-}" = test ]; then dotnet test tests; exit; fi
dotnet build src -v q -nologo > /dev/null
rm -f /tmp/AcademicIntegrationService.lock
mono-service --no-daemon -l:/tmp/AcademicIntegrationService.lock src/bin/Debug/net48/AcademicIntegrationService.exe
