#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb), builds everything and runs the tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xdotool >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel xvfb xauth xdotool >/dev/null || exit 1
fi
dotnet build tests/QBAT.Tests.csproj -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
results=$(mktemp)
# MONO_IOMAP=all lets the T32 code's C:\Temp\QBAT\ paths land in the tests' working directory.
MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/QBAT.Tests.dll -xml "$results"
status=$?
count()
{
    grep -o "<assembly [^>]*" "$results" | grep -o " $1=\"[0-9]*\"" | grep -o "[0-9]*"
}
echo "$(count passed || echo 0) passed, $(count failed || echo 1) failed"
exit $status
