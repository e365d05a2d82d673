#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/EPCS.Tests/EPCS.Tests.csproj -nologo -v q
dotnet build examples/EPCSExample/EPCSExample.csproj -nologo -v q
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/EPCS.Tests/bin/Debug/net48/EPCS.Tests.dll -noshadow
