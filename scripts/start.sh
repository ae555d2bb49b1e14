#!/usr/bin/env bash
# Starts the server on http://127.0.0.1:5000 (or the first argument) with a throwaway PostgreSQL
# cluster, the stand-in asset tool from stubs/ and asset folders under ./server-data.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/postgres.sh
data="$PWD/server-data"
mkdir -p "$data/data" "$data/extracted" "$data/packed"
export Config__DataFolder="$data/data" Config__ExtractedFolder="$data/extracted" Config__PackedFolder="$data/packed"
export Config__AssetUtilPath="$PWD/stubs/xapklbnkutil"
export Config__CarsFolder="$data/mods/cars" Config__TracksFolder="$data/mods/tracks" Config__ContentFolder="$data/mods/content"
cd "$data"
dotnet run --project ../src/RR3CommunityServer -- --urls "${1:-http://127.0.0.1:5000}"
