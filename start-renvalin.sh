#!/usr/bin/env bash
# Starts RenvaLin Manager under Mono with the stand-ins it needs from stubs/: the SQL Server stand-in on
# 127.0.0.1:1433 with its sample databases (PostgreSQL behind it), the licence-server stand-in on 127.0.0.1:5080 and
# the vendor-sites stand-in (myFBM on 127.0.0.1:5090, Gator Gypsum on 127.0.0.1:5091).
# Runs under Xvfb when no display is set. The stand-ins stop when the program exits.
#   ./start-renvalin.sh
set -euo pipefail
cd "$(dirname "$0")"

dotnet build RenvaLin.sln -nologo -v q
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

bash stubs/SqlServerStandIn/start.sh 1433 > sqlserver-standin.log 2>&1 & pids+=($!)
dotnet stubs/LicenseServerStandIn/bin/Debug/net10.0/LicenseServerStandIn.dll 5080 > license-standin.log 2>&1 & pids+=($!)
dotnet stubs/VendorSites/bin/Debug/net10.0/VendorSites.dll 5090 5091 > vendor-standin.log 2>&1 & pids+=($!)
for i in $(seq 1 120); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 1; done

export EVTAVAN_LICENSE_API_URL=http://127.0.0.1:5080
export EVTAVAN_MYFBM_URL=http://127.0.0.1:5090 EVTAVAN_GATORGYPSUM_URL=http://127.0.0.1:5091
exe=002_LordeNix/bin/Debug/net48/RenvaLinManager.exe
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe"
else
    mono "$exe"
fi
