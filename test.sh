#!/usr/bin/env bash
# Builds and runs the tests. The app's data folder goes to a fresh temporary folder.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/PelleRia.Tests/PelleRia.Tests.csproj --nologo -v q
XDG_CONFIG_HOME="$(mktemp -d)" dotnet test tests/PelleRia.Tests/PelleRia.Tests.csproj --no-build --nologo
