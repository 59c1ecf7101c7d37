#!/usr/bin/env bash
# Builds the service and its tests, starts the service with start.sh on 127.0.0.1 (port $1, default 8080), runs the
# xunit tests against it under Mono, then stops it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
dotnet build "$here/tests/Design.SurveyService.Tests" -nologo -v q
rm -rf "$here/run"
bash "$here/start.sh" "$port" > /dev/null &
host=$!
trap 'kill $host; wait $host' EXIT
for i in $(seq 60); do
  curl -fs "http://127.0.0.1:$port/SurveyService.svc/web/EchoWithGet?text=up" > /dev/null && break
  sleep 1
done
export SURVEYSERVICE_URL="http://127.0.0.1:$port" SURVEYSERVICE_RUN="$here/run"
set +e
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  "$here/tests/Design.SurveyService.Tests/bin/Design.SurveyService.Tests.dll" -parallel none | tee "$here/run/xunit.log"
status=${PIPESTATUS[0]}
# xunit's summary as a plain closing line
awk '/Total: [0-9]+, Errors/ { gsub(/,/, ""); for (i = 1; i < NF; i++) n[$i] = $(i + 1)
  print "tests: " n["Total:"] - n["Errors:"] - n["Failed:"] - n["Skipped:"] " passed, " n["Errors:"] + n["Failed:"] " failed, " n["Skipped:"] " skipped" }' "$here/run/xunit.log"
exit $status
