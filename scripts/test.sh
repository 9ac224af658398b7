#!/usr/bin/env bash
# Builds the whole solution and runs every test: the README's test command.
# The library and worker tests run natively; the shell's tests run as a win-x64 build under Wine.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalvaRa.slnx -c Release -nologo -clp:ErrorsOnly
dotnet test tests/GalvaRa.Tests/GalvaRa.Tests.csproj -c Release --no-build -nologo

rid=win-$( [ "$(uname -m)" = aarch64 ] && echo arm64 || echo x64 )
dotnet publish tests/GalvaRa.Shell.Win.Tests/GalvaRa.Shell.Win.Tests.csproj -c Release -r "$rid" --self-contained -o artifacts/shell-tests -nologo -clp:ErrorsOnly
dotnet publish stubs/UnelevatedLaunch/UnelevatedLaunch.csproj -c Release -r "$rid" --self-contained -o artifacts/launch -nologo -clp:ErrorsOnly
. scripts/wine-env.sh
# The desktop window's tests run the program's Main in the test process, which fixes process-wide
# state (the developer data root), so they get a process of their own. A hung Wine run fails the
# command instead of holding it. Wine now and then fails a process start or a thread suspension,
# and after one failed test its CLR dies, so a failed run is given once more: a real fault fails both.
# Wine at times does not end a test process after its summary; a clean summary then decides.
shell_tests() {
  local rc=0
  timeout 300 "$wine" artifacts/launch/UnelevatedLaunch.exe "$(winpath artifacts/shell-tests/GalvaRa.Shell.Win.Tests.exe)" \
    "$1" GalvaRa.Shell.Win.Tests.DesktopWindowTests > artifacts/shell-tests.log 2>&1 || rc=$?
  cat artifacts/shell-tests.log
  [ "$rc" = 124 ] && grep -q "Errors: 0, Failed: 0, Skipped: 0, Not Run: 0" artifacts/shell-tests.log && rc=0
  return "$rc"
}
for filter in -class- -class; do
  shell_tests $filter || { echo "shell tests failed; running them once more" >&2; shell_tests $filter; }
done
