#!/bin/bash
# The README's test command: builds the add-in, the stand-ins and the tests, and runs the tests under Mono.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Nordalix.AutoUpdate.Tests/Nordalix.AutoUpdate.Tests.csproj -nologo -v q -clp:ErrorsOnly
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Nordalix.AutoUpdate.Tests/bin/Debug/net48/Nordalix.AutoUpdate.Tests.dll -parallel none -noshadow
