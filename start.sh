#!/usr/bin/env bash
# Starts the stand-ins under stubs/ and the program on http://localhost:5000.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/stand-ins.sh
dotnet run --project src --urls "${PRIVEREX_URLS:-http://localhost:5000}"
