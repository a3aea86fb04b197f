#!/usr/bin/env bash
# Builds everything and runs all tests: the .NET tests under Mono and Xvfb, then the page rules with node.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ScreenConsole.sln
xvfb-run -a dotnet test ScreenConsole.sln --no-build
node --test tests/web/
