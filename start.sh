#!/usr/bin/env bash
# Starts Data Repair Pro under Mono with the stand-ins it needs (each one only if it is not running).
set -eu
cd "$(dirname "$0")"
for p in src stubs/Cashfree stubs/SqlServer stubs/Downloads; do dotnet build -v q -nologo "$p" >/dev/null; done
BIN=src/bin/Debug/net48
CASHFREE_PORT=${CASHFREE_PORT:-8089}
DOWNLOAD_PORT=${DOWNLOAD_PORT:-8090}
export PATH="$PWD/stubs/Printers/commands:$PATH"
pgrep -x cupsd >/dev/null || cupsd || echo "CUPS could not be started (run as root); the printer resolver needs it" >&2
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
listening 1433 || { mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe & sleep 2; }
listening "$CASHFREE_PORT" || { mono stubs/Cashfree/bin/Debug/net48/CashfreeStandIn.exe "$CASHFREE_PORT" & sleep 1; }
listening "$DOWNLOAD_PORT" || { mono stubs/Downloads/bin/Debug/net48/DownloadHost.exe "$DOWNLOAD_PORT" & sleep 1; }
cat > "$BIN/DataRepairPro.local.config" <<CFG
<appSettings>
  <add key="CashfreeApiBase" value="http://127.0.0.1:$CASHFREE_PORT/pg" />
  <add key="SqlServerDownloadUrl" value="http://127.0.0.1:$DOWNLOAD_PORT/SetupStandIn.exe" />
  <add key="SsmsDownloadUrl" value="http://127.0.0.1:$DOWNLOAD_PORT/SetupStandIn.exe" />
</appSettings>
CFG
exec mono "$BIN/DataRepairPro.exe"
