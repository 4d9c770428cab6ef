#!/bin/bash
# Start: builds the solution, starts the stand-in servers (SQL Server on 127.0.0.1:14330, SMTP on
# 127.0.0.1:25, writing mails to run/mail) and prints what runs where. Stops them on Ctrl-C.
# With --background it returns once everything answers, leaving the process ids in run/pids.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
mkdir -p run/mail
dotnet build Enterprise.sln -nologo -v q

pids=()
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 run/ums-users.tsv ums ums > run/sqlserver.log 2>&1 &
pids+=($!)
mono stubs/Smtp/bin/Debug/net48/Smtp.exe run/mail > run/smtp.log 2>&1 &
pids+=($!)
echo "${pids[@]}" > run/pids

for port in 14330 25; do
    for i in $(seq 100); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
done
echo "SQL Server stand-in: 127.0.0.1:14330 (data in run/ums-users.tsv)"
echo "SMTP stand-in: 127.0.0.1:25 (mails in run/mail)"

if [ "${1:-}" != "--background" ]; then
    trap 'kill ${pids[*]} 2>/dev/null' EXIT
    wait
fi
