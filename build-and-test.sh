#!/usr/bin/env bash
# Builds the solution (with the stand-ins when not on Windows) and runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CAPView.sln
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none
