#!/usr/bin/env bash
# Runs a command beside the MongoDB stand-in (server.js): installs its packages, starts it on
# 127.0.0.1:${MONGO_PORT:-27017}, waits until it listens, runs the command, stops it and exits
# with the command's status.
set -u
here="$(cd "$(dirname "$0")" && pwd)"
port="${MONGO_PORT:-27017}"
(cd "$here" && npm ci --silent --no-audit --no-fund) || exit 1
node "$here/server.js" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 1 100); do
  (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  kill -0 $server 2>/dev/null || { echo "mongo stand-in did not start" >&2; exit 1; }
  sleep 0.1
done
"$@"
