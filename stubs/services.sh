#!/usr/bin/env bash
# Installs (when missing) and starts, as root, the servers the probes run against: PostgreSQL (user postgres,
# password postgres), Redis, RabbitMQ, and the stand-in SignalR hub of stubs/SignalRHub on https://localhost:5006,
# whose dev certificate it trusts. Safe to run twice; returns once every server answers.
set -euo pipefail
cd "$(dirname "$0")"
missing=$(for p in postgresql redis-server rabbitmq-server curl; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -yq $missing
fi
for s in postgresql redis-server rabbitmq-server; do service $s start; done
dotnet dev-certs https -ep /usr/local/share/ca-certificates/aspnet-dev.crt --format PEM
update-ca-certificates
if ! curl -s https://localhost:5006 >/dev/null; then
    dotnet build -v q SignalRHub
    setsid nohup dotnet SignalRHub/bin/Debug/net10.0/SignalRHub.dll >/tmp/signalr-hub.log 2>&1 </dev/null &
fi
until su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""; do sleep 1; done
until redis-cli ping; do sleep 1; done
until rabbitmq-diagnostics -q ping; do sleep 1; done
until curl -s https://localhost:5006 >/dev/null; do sleep 1; done
