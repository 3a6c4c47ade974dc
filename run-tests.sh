#!/usr/bin/env bash
# Builds every part, then runs all tests with the xunit console runner under Mono inside Xvfb.
# The registry Mono keeps under HOME goes to a temporary folder, so tests never touch the user's settings.
# One test class at a time: Mono's Windows Forms is not safe for forms on several threads at once.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Quarevel.sln -nologo -v quiet
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export HOME="$(mktemp -d)" MONO_IOMAP=all
log="$(mktemp)"
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Quarevel.Tests.dll -noshadow -parallel none "$@" | tee "$log" || status=$?
# The runner's summary as the plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  awk '{ print "tests: " ($1 - $2 - $3 - $4) " passed, " ($2 + $3) " failed, " $4 " skipped" }'
exit "$status"
