#!/usr/bin/env bash
# Installs what is missing (Mono from Debian's packages), builds every part and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v csharp >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi
dotnet build BackEnd.slnx -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/Tests.dll -noappdomain
