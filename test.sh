#!/usr/bin/env bash
# Builds everything and runs every test: the controller's on .NET, then the RLP library's on Mono
# under the firmware's stand-in (stubs/bin/rlphost), the Enable gate's test first, on its own.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test home.slnx
dotnet build GHIElectronics.NETMF.Native/example
dotnet build GHIElectronics.NETMF.Native/tests
runner="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests=GHIElectronics.NETMF.Native/tests/bin/Debug/net48/RlpTests.dll
stubs/bin/rlphost "$runner" "$tests" -noappdomain -trait enable=before
stubs/bin/rlphost "$runner" "$tests" -noappdomain -notrait enable=before
