#!/usr/bin/env bash
# Builds every project of the solution (Release) and runs the xunit tests under Mono.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build FormItConversion.sln -c Release -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Release/net48/FormItConversion.Tests.dll -noshadow -parallel none -xml tests/bin/Release/net48/results.xml
