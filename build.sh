#!/usr/bin/env bash
# Builds everything (the stand-ins under stubs/ included) and runs all tests.
set -uo pipefail
cd "$(dirname "$0")"
make -s -C stubs/native || exit 1
for project in stubs/server tools/TestLoggerFactory tests/CloudComputer.Tests; do
  dotnet build "$project" -nologo -v q || exit 1
done
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}" -path '*xunit.runner.console/2.9.3/tools/net48/xunit.console.exe' | head -n 1)"
# Tests store settings under HOME: a fresh folder keeps runs apart.
export HOME="$(mktemp -d)" PATH="$PWD/stubs/xdg-open:$PATH"
xvfb-run -a mono "$runner" tests/CloudComputer.Tests/bin/Debug/net48/CloudComputer.Tests.dll -parallel none -noshadow | tee "$HOME/test.log"
# xunit's summary line: Total: N, Errors: N, Failed: N, Skipped: N, Time: ...
set -- $(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$HOME/test.log" | tail -n 1 | grep -oE '[0-9]+') 0 1 0 0
total=$1 failed=$(( $2 + $3 )) skipped=$4
echo "$(( total - failed - skipped )) passed, $failed failed, $skipped skipped"
[ "$total" -gt 0 ] && [ "$failed" -eq 0 ]
