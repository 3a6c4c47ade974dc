#!/usr/bin/env bash
# Builds every part, then runs all tests with the xunit console runner under Mono inside Xvfb.
# The registry Mono keeps under HOME goes to a temporary folder, so tests never touch the user's settings.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Quarevel.sln -nologo -v quiet
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export HOME="$(mktemp -d)" MONO_IOMAP=all
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Quarevel.Tests.dll -noshadow "$@"
