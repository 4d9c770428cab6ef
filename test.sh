#!/bin/bash
# Build and test: builds the solution, then runs the xunit tests (under Mono) and prints the totals.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Enterprise.sln -nologo -v q
set +e
dotnet test tests/Enterprise.Tests/Enterprise.Tests.csproj --no-build -nologo 2>&1 | tee run-tests.log
status=${PIPESTATUS[0]}
set -e
totals=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' run-tests.log | tail -1)
rm -f run-tests.log
if [ -z "$totals" ]; then echo "no test totals"; exit 1; fi
passed=$(echo "$totals" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
failed=$(echo "$totals" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
echo "$passed passed, $failed failed"
exit $status
