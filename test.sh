#!/bin/bash
# Builds every program and runs all tests under Mono and Xvfb; ends with "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")"
dotnet build MelmeVel.slnx -nologo -v q || exit 1
export MONO_IOMAP=all
log=$(mktemp)
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)
xvfb-run -a -s "-screen 0 1600x900x24" mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none | tee "$log"
status=$?
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1)
read -r total errors failed skipped <<< "$(echo "$summary" | grep -o '[0-9]\+' | tr '\n' ' ')"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
exit $status
