#!/bin/bash
# The README's test command: builds the launcher, the stand-ins and the tests, builds the Hero.exe
# stand-in beside them, and runs the tests under Xvfb with Mono. Caches go to a fresh data folder.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/ZentaLix.Tests.csproj -nologo -v q
cc -O2 -o tests/bin/Debug/net48/Hero.exe stubs/hero.c
export XDG_DATA_HOME=$(mktemp -d)
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/ZentaLix.Tests.dll -noappdomain "$@"
