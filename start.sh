#!/usr/bin/env bash
# Starts the program on http://localhost:5000.
set -euo pipefail
cd "$(dirname "$0")"
exec dotnet run --project src --urls "${PRIVEREX_URLS:-http://localhost:5000}"
