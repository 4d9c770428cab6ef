#!/bin/bash
# Start: builds the solution, starts the stand-in servers (SQL Server on 127.0.0.1:14330, SMTP on
# 127.0.0.1:25, writing mails to run/mail) and the portal (fastcgi-mono-server4 on 127.0.0.1:9000
# behind nginx on 127.0.0.1:8080), and prints the portal's URL. Stops them all on Ctrl-C.
# With --background it returns once everything answers, leaving the process ids in run/pids.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
mkdir -p run/mail 004_Garnoto/App_Data
dotnet build Enterprise.sln -nologo -v q

pids=()
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 run/ums-users.tsv ums ums > run/sqlserver.log 2>&1 &
pids+=($!)
mono stubs/Smtp/bin/Debug/net48/Smtp.exe run/mail > run/smtp.log 2>&1 &
pids+=($!)
(cd 004_Garnoto && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$ROOT/004_Garnoto" /socket=tcp:127.0.0.1:9000) > run/fastcgi.log 2>&1 &
pids+=($!)
nginx -p "$ROOT/" -c 004_Garnoto/nginx.conf > run/nginx.log 2>&1 &
pids+=($!)
echo "${pids[@]}" > run/pids

for port in 14330 25 9000 8080; do
    for i in $(seq 100); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
done
echo "SQL Server stand-in: 127.0.0.1:14330 (data in run/ums-users.tsv)"
echo "SMTP stand-in: 127.0.0.1:25 (mails in run/mail)"
# The first request runs Application_Start.
curl -s -o /dev/null --max-time 120 http://127.0.0.1:8080/Debug || true
echo "Portal: http://127.0.0.1:8080/demo/"

if [ "${1:-}" != "--background" ]; then
    trap 'kill ${pids[*]} 2>/dev/null' EXIT
    wait
fi
