#!/usr/bin/env bash
# Builds the program and the tests, then runs every test under Mono inside a virtual X display.
# Prints the runner's summary and, last, one line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build tests/Nice3DMaker.Tests.csproj -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net48/xunit.console.exe | tail -n 1)
out=tests/bin/Release/net48
export MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" "$out/Nice3DMaker.Tests.dll" -noshadow -parallel none -xml "$out/results.xml" "$@"
rc=$?
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" 2>/dev/null | head -n 1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" 2>/dev/null | head -n 1 | grep -o '[0-9]*')
errors=$(grep -o 'errors="[0-9]*"' "$out/results.xml" 2>/dev/null | head -n 1 | grep -o '[0-9]*')
skipped=$(grep -o 'skipped="[0-9]*"' "$out/results.xml" 2>/dev/null | head -n 1 | grep -o '[0-9]*')
total=${total:-0}; failed=$(( ${failed:-0} + ${errors:-0} )); skipped=${skipped:-0}
[ "$total" -gt 0 ] || failed=$((failed + 1))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
