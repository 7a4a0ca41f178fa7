#!/usr/bin/env bash
# Builds LogAccessor and the stand-ins, starts the SQL Server and pipe stand-ins, then the
# supervisor with two workers on the shipped settings. Ctrl+C (or kill of this script) ends it all.
set -euo pipefail
cd "$(dirname "$0")"
for project in src/LogAccessor stubs/SqlServer stubs/PipeServer; do
    dotnet build -nologo -v q "$project" >/dev/null
done
trap 'trap - INT TERM EXIT; kill 0' INT TERM EXIT
cd src/LogAccessor/bin/Debug/net48
port=$(sed -n 's/^Server=.*,//p' ofcserver.ini | tr -d '\r')
mono ../../../../../stubs/SqlServer/bin/Debug/net48/SqlServer.exe LogTables.sql "$port" &
mono ../../../../../stubs/PipeServer/bin/Debug/net48/PipeServer.exe &
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
mono LogAccessor.exe /mqcfg LogAccessorCfg.xml /dbcfg ofcserver.ini /numproc 2 &
wait $!
