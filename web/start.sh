#!/usr/bin/env bash
# Serves the site with fastcgi-mono-server4 behind nginx (standing in for IIS) until stopped.
# Usage: web/start.sh [site folder, default web/] [http port, default 8080] [fastcgi port, default 9000]
set -e
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${1:-$here}" && pwd)
port=${2:-8080}
fcgi=${3:-9000}
run=$(mktemp -d)
sed -e "s|@RUN@|$run|; s|@PORT@|$port|; s|@SITE@|$site|; s|@FCGI@|$fcgi|" "$here/nginx.conf" > "$run/nginx.conf"
# MONO_IOMAP=all: the code's backslash paths land inside folders
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fcgi" &
trap 'kill $! 2>/dev/null; rm -rf "$run"' EXIT
nginx -c "$run/nginx.conf"
