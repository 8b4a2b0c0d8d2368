#!/usr/bin/env bash
# Builds everything (the stand-ins under stubs/ included) and runs all tests.
set -uo pipefail
cd "$(dirname "$0")"
make -s -C stubs/native || exit 1
for project in stubs/server tools/TestLoggerFactory tests/CloudComputer.Tests; do
  dotnet build "$project" -nologo -v q || exit 1
done
# Tests store settings under HOME: a fresh folder keeps runs apart.
export HOME="$(mktemp -d)" PATH="$PWD/stubs/xdg-open:$PATH"
tests=tests/CloudComputer.Tests/bin/Debug/net48
xvfb-run -a mono $tests/xunit.console.exe $tests/CloudComputer.Tests.dll -parallel none -noshadow | tee "$HOME/test.log"
# xunit's summary line: Total: N, Errors: N, Failed: N, Skipped: N, Time: ...
set -- $(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$HOME/test.log" | tail -n 1 | grep -oE '[0-9]+') 0 1 0 0
total=$1 failed=$(( $2 + $3 )) skipped=$4
echo "$(( total - failed - skipped )) passed, $failed failed, $skipped skipped"
[ "$total" -gt 0 ] && [ "$failed" -eq 0 ]
