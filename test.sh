#!/usr/bin/env bash
# Builds the program and runs every test, with the stand-ins under stubs/ running for the tests.
set -euo pipefail
cd "$(dirname "$0")"
node stubs/api-server/server.js & STAND_INS=$!
trap 'kill $STAND_INS 2>/dev/null' EXIT
dotnet test tests/PriveRex.Tests
