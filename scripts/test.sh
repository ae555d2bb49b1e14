#!/usr/bin/env bash
# Builds the server and runs the tests against a throwaway PostgreSQL cluster.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/postgres.sh
dotnet test tests/RR3CommunityServer.Tests "$@" | tee "$PG_DIR/test.log"
# The summary again as a plain "N passed, N failed" line.
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$PG_DIR/test.log"
