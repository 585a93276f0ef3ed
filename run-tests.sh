#!/usr/bin/env bash
# Installs what is missing, starts a throwaway PostgreSQL on a local port, builds the solution and
# runs every test under Xvfb; the server is stopped and removed on exit.
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb)
command -v xauth >/dev/null || need+=(xauth)
command -v ffmpeg >/dev/null || need+=(ffmpeg)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${need[@]}"
fi

as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
pgdir=$(mktemp -d)
[ "$(id -u)" = 0 ] && chown postgres "$pgdir"
pgport=${PGTEST_PORT:-55432}
as_pg initdb -D "$pgdir/data" -A trust -U postgres >/dev/null
as_pg pg_ctl -D "$pgdir/data" -l "$pgdir/log" -w \
    -o "-p $pgport -k $pgdir -c listen_addresses=127.0.0.1" start >/dev/null
trap 'as_pg pg_ctl -D "$pgdir/data" -m fast stop >/dev/null; rm -rf "$pgdir"' EXIT
export BACKEND_TEST_PG="Host=127.0.0.1;Port=$pgport;Username=postgres"
export MONO_IOMAP=all

xvfb-run -a dotnet test Buffers.sln
