#!/usr/bin/env bash
# Installs what is missing, starts moto_server as the S3 service, builds everything and runs all tests.
set -u
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete libgdiplus || exit 1
fi
moto=$(command -v moto_server) || { echo "moto_server not found: install moto (pip install 'moto[server]')" >&2; exit 1; }
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
"$moto" -H 127.0.0.1 -p "$port" >/tmp/melradex-moto.log 2>&1 &
moto_pid=$!
trap 'kill $moto_pid 2>/dev/null' EXIT
for _ in $(seq 50); do
  curl -s "http://127.0.0.1:$port/" >/dev/null && break
  sleep 0.2
done
export AWS_ENDPOINT_URL_S3="http://127.0.0.1:$port"
dotnet build MelraDex.Media.slnx && dotnet test MelraDex.Media.slnx --no-build
