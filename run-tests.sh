#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in and runs the tests under Mono; prints "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all TEMP=/tmp temp=/tmp
dotnet build Backend.sln -v q -nologo || exit 1
# the SQL Server stand-in for the database tests (exports BACKEND_TEST_DB; stopped on exit)
if [ -z "${BACKEND_TEST_DB:-}" ]; then
  . stubs/SqlServer/start.sh
  trap sqlstandin_stop EXIT
fi
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none "$@" | tee "$out"
rc=${PIPESTATUS[0]}
total=$(grep -oP 'Total: \K[0-9]+' "$out" | tail -1); failed=$(grep -oP 'Failed: \K[0-9]+' "$out" | tail -1)
errors=$(grep -oP 'Errors: \K[0-9]+' "$out" | tail -1); skipped=$(grep -oP 'Skipped: \K[0-9]+' "$out" | tail -1)
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
exit $rc
