#!/bin/bash
# The README's test command: builds the solution and the tests, then runs them under Mono with
# the stand-ins' settings (a scratch registry, the sample machine file). Needs stubs/setup.sh done.
set -e
cd "$(dirname "$0")/.."
dotnet build PrisaRix.slnx -nologo -v q
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$(mktemp -d)}
export WMI_MACHINE_FILE=${WMI_MACHINE_FILE:-$PWD/stubs/machine/torritix-laptop.xml}
sh stubs/seed-registry.sh 001_PrisaRixWindowsService/bin/Debug/net48/PrisaRixWindowsService.exe
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Debug/net48/PrisaRix.Tests.dll -parallel none -noshadow "$@"
