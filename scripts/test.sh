#!/usr/bin/env bash
# Builds the whole solution and runs every test: the README's test command.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalvaRa.slnx -c Release -nologo -clp:ErrorsOnly
dotnet test tests/GalvaRa.Tests/GalvaRa.Tests.csproj -c Release --no-build -nologo
