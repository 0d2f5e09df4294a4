#!/usr/bin/env bash
# Starts the stand-ins under stubs/ and the program on http://localhost:5000.
set -euo pipefail
cd "$(dirname "$0")"
node stubs/api-server/server.js & STAND_INS=$!
trap 'kill $STAND_INS 2>/dev/null' EXIT
dotnet run --project src --urls "${PRIVEREX_URLS:-http://localhost:5000}"
