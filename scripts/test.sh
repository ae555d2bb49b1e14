#!/usr/bin/env bash
# Builds the server and runs the tests against a throwaway PostgreSQL cluster.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/postgres.sh
dotnet test tests/RR3CommunityServer.Tests "$@"
