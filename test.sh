#!/bin/bash
# Build and test: start.sh in the background (build and servers), then the xunit tests (under Mono)
# with their totals, then stops only the processes start.sh started.
set -euo pipefail
cd "$(dirname "$0")"
bash start.sh --background
stop() { kill $(cat run/pids) 2>/dev/null || true; }
trap stop EXIT
set +e
dotnet test tests/Enterprise.Tests/Enterprise.Tests.csproj --no-build -nologo 2>&1 | tee run/tests.log
status=${PIPESTATUS[0]}
set -e
totals=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' run/tests.log | tail -1)
if [ -z "$totals" ]; then echo "no test totals"; exit 1; fi
passed=$(echo "$totals" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
failed=$(echo "$totals" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
echo "$passed passed, $failed failed"
exit $status
