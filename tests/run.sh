#!/usr/bin/env bash
# Installs what is missing, starts each server the tests need on 127.0.0.1, runs dotnet test, stops them.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
[ -x /usr/sbin/mosquitto ] || need+=(mosquitto)
command -v influxd >/dev/null || need+=(influxdb)
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
{ [ -x /usr/bin/python3 ] && /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; } || need+=(python3-aiosmtpd)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

work=$(mktemp -d)
pids=()
pg_started=
cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  if [ -n "$pg_started" ]; then pg_ctlcluster "$pgver" main stop || true; fi
  rm -f "${pgconf:-/nonexistent}/conf.d/bridge-tests.conf"
  rm -rf "$work"
}
trap cleanup EXIT

wait_port() { # host port name
  for _ in $(seq 1 60); do
    (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "run.sh: $3 did not start on $1:$2" >&2
  exit 1
}

# MQTT broker
export BRIDGE_TEST_MQTT_PORT=${BRIDGE_TEST_MQTT_PORT:-18830}
printf 'listener %s 127.0.0.1\nallow_anonymous true\nmax_queued_messages 0\n' "$BRIDGE_TEST_MQTT_PORT" > "$work/mosquitto.conf"
/usr/sbin/mosquitto -c "$work/mosquitto.conf" > "$work/mosquitto.log" 2>&1 &
pids+=($!)

# InfluxDB 1.x
export BRIDGE_TEST_INFLUX_PORT=${BRIDGE_TEST_INFLUX_PORT:-18086}
cat > "$work/influxdb.conf" <<EOF
reporting-disabled = true
bind-address = "127.0.0.1:$((BRIDGE_TEST_INFLUX_PORT + 2))"
[meta]
  dir = "$work/influxdb/meta"
[data]
  dir = "$work/influxdb/data"
  wal-dir = "$work/influxdb/wal"
[http]
  bind-address = "127.0.0.1:$BRIDGE_TEST_INFLUX_PORT"
  log-enabled = false
EOF
influxd -config "$work/influxdb.conf" > "$work/influxdb.log" 2>&1 &
pids+=($!)

# SMTP: aiosmtpd with STARTTLS on a certificate of a CA made here; mail lands in a maildir
export BRIDGE_TEST_SMTPS_PORT=${BRIDGE_TEST_SMTPS_PORT:-18026}
export BRIDGE_TEST_SMTP_CA=$work/smtp-ca.crt BRIDGE_TEST_MAILDIR=$work/mail
openssl req -x509 -newkey rsa:2048 -nodes -days 7 -subj /CN=BridgeTestCA \
  -keyout "$work/smtp-ca.key" -out "$BRIDGE_TEST_SMTP_CA" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout "$work/smtp.key" -out "$work/smtp.csr" 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$work/smtp.ext"
openssl x509 -req -in "$work/smtp.csr" -CA "$BRIDGE_TEST_SMTP_CA" -CAkey "$work/smtp-ca.key" -CAcreateserial \
  -days 7 -extfile "$work/smtp.ext" -out "$work/smtp.crt" 2>/dev/null
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$BRIDGE_TEST_SMTPS_PORT" --tlscert "$work/smtp.crt" --tlskey "$work/smtp.key" \
  -c aiosmtpd.handlers.Mailbox "$BRIDGE_TEST_MAILDIR" > "$work/smtps.log" 2>&1 &
pids+=($!)

# PostgreSQL: the packaged cluster, on 127.0.0.1 with TLS on a certificate made here
pgver=$(ls /etc/postgresql 2>/dev/null | sort -n | tail -1)
if [ -z "$pgver" ]; then
  pgver=$(ls /usr/lib/postgresql | sort -n | tail -1)
  pg_createcluster "$pgver" main >/dev/null
fi
pgconf=/etc/postgresql/$pgver/main
openssl req -x509 -newkey rsa:2048 -nodes -days 7 -subj /CN=localhost \
  -keyout "$pgconf/bridge-tests.key" -out "$pgconf/bridge-tests.crt" 2>/dev/null
chown postgres: "$pgconf/bridge-tests.key" "$pgconf/bridge-tests.crt"
chmod 600 "$pgconf/bridge-tests.key"
printf "listen_addresses = '127.0.0.1'\nssl = on\nssl_cert_file = '%s'\nssl_key_file = '%s'\n" \
  "$pgconf/bridge-tests.crt" "$pgconf/bridge-tests.key" > "$pgconf/conf.d/bridge-tests.conf"
pg_ctlcluster "$pgver" main stop 2>/dev/null || true
pg_ctlcluster "$pgver" main start
pg_started=1
export BRIDGE_TEST_PG_PORT
BRIDGE_TEST_PG_PORT=$(pg_lsclusters -h | awk '$2 == "main" { print $3; exit }')
wait_port 127.0.0.1 "$BRIDGE_TEST_PG_PORT" PostgreSQL
runuser -u postgres -- psql -q -p "$BRIDGE_TEST_PG_PORT" <<'EOF'
DROP DATABASE IF EXISTS bridge_test;
DROP ROLE IF EXISTS bridge;
CREATE ROLE bridge LOGIN PASSWORD 'bridge';
CREATE DATABASE bridge_test OWNER bridge;
EOF

wait_port 127.0.0.1 "$BRIDGE_TEST_MQTT_PORT" mosquitto
wait_port 127.0.0.1 "$BRIDGE_TEST_INFLUX_PORT" InfluxDB
wait_port 127.0.0.1 "$BRIDGE_TEST_SMTPS_PORT" aiosmtpd

dotnet test tests/Bridge.Tests "$@"
