#!/usr/bin/env bash
# Builds the program and runs every test, with the stand-ins under stubs/ running for the tests.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/stand-ins.sh
dotnet test tests/PriveRex.Tests
