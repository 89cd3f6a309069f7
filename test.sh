#!/usr/bin/env bash
# Builds and starts the site as start.sh does, runs the tests against it, stops it and exits with the tests' status.
cd "$(dirname "$0")"
dotnet build tests/OpenData.Tests -nologo -v q || exit 1
./start.sh &
site=$!
for i in $(seq 180); do
    curl -sf -o /dev/null http://127.0.0.1:18080/ && break
    kill -0 $site || exit 1
    sleep 1
done
ROLE_CONFIGURATION=$PWD/src/OpenData.Front/ServiceConfiguration.cscfg dotnet test tests/OpenData.Tests --no-build
status=$?
kill $site
wait $site
exit $status
