#!/usr/bin/env bash
# Builds and runs all tests: starts the update server stand-in on a folder of its own, then runs the
# tests on a virtual display, without root's right to read folders that deny it.
set -euo pipefail
cd "$(dirname "$0")/.."
UPDATE_SITE=$(mktemp -d)
export UPDATE_SITE
bash stubs/update-server.sh "$UPDATE_SITE" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a setpriv --bounding-set=-dac_override,-dac_read_search dotnet test tests/DiskSpaceAnalyzer.Tests
