#!/usr/bin/env bash
# Builds everything in BackEnd.sln and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BackEnd.sln -c Release
dotnet test tests/Tests.csproj -c Release --no-build
