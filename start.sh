#!/usr/bin/env bash
# Starts the survey service on 127.0.0.1, port $1 (default 8080): Mono's FastCGI ASP.NET host serves src/ (the web
# root) on the next port, behind nginx with host/nginx.conf. Builds first if src/bin is empty. Ctrl-C stops both.
# The host runs in run/, which holds the logs, FaceInterviews/ and what Upload writes.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
run="$here/run"
mkdir -p "$run/FaceInterviews" "$run/nginx"
[ -f "$here/src/bin/Design.SurveyService.dll" ] || dotnet build "$here/src" -nologo -v q
sed -e "s|@PORT@|$port|g; s|@FCGI_PORT@|$((port + 1))|g; s|@ROOT@|$here/src|g; s|@RUN@|$run|g" "$here/host/nginx.conf" > "$run/nginx.conf"
cd "$run"
fastcgi-mono-server4 /applications=/:"$here/src" /socket=tcp:127.0.0.1:$((port + 1)) > "$run/fastcgi.log" 2>&1 &
host=$!
nginx -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $host $web 2>/dev/null; wait' INT TERM EXIT
echo "Survey service: http://127.0.0.1:$port/SurveyService.svc"
wait
