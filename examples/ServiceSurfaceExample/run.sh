#!/usr/bin/env bash
# Runs the example end to end on this machine: makes and trusts a certificate for the authority
# stand-in, starts the stand-in (HTTPS) and the example host, runs the caller, stops what it started.
# Arguments go to the caller: ./run.sh --direct-token skips ServiceTokenProvider (see README.md).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
AUTH_PORT="${AUTH_PORT:-7443}"
HOST_PORT="${HOST_PORT:-7080}"
run="$(mktemp -d /tmp/service-surface-example.XXXXXX)"
pids=()
cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  for pid in "${pids[@]}"; do wait "$pid" 2>/dev/null || true; done
  rm -rf "$run"
}
trap cleanup EXIT

echo "== build"
dotnet build "$root/stubs/AuthorityStandIn" -nologo -v q >"$run/build.log" || { cat "$run/build.log"; exit 1; }
dotnet build "$here" -nologo -v q >>"$run/build.log" || { cat "$run/build.log"; exit 1; }

echo "== certificates"
# The stand-in's TLS certificate, self-signed for 127.0.0.1. It is trusted by these processes only:
# SSL_CERT_FILE (read by OpenSSL, and so by .NET on Linux) is the system bundle plus this certificate.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "extendedKeyUsage=serverAuth" \
  -keyout "$run/tls.key" -out "$run/tls.crt" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$run/tls.crt" >"$run/trust.pem" 2>/dev/null || cp "$run/tls.crt" "$run/trust.pem"
export SSL_CERT_FILE="$run/trust.pem"
# The caller's client certificate: the stand-in knows its public part, and the caller's
# CurrentUser\My store (a folder under HOME on Linux; HOME is a folder of this run) holds it with its key.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=example-caller" \
  -keyout "$run/client.key" -out "$run/client.crt" 2>/dev/null
thumbprint="$(openssl x509 -in "$run/client.crt" -noout -fingerprint -sha1 | cut -d= -f2 | tr -d :)"
store="$run/home/.dotnet/corefx/cryptography/x509stores/my"
mkdir -p "$store"
openssl pkcs12 -export -in "$run/client.crt" -inkey "$run/client.key" -passout pass: -out "$store/$thumbprint.pfx"

wait_for() { # url: waits until something answers over HTTP(S)
  for _ in $(seq 1 60); do
    [ "$(curl -s --cacert "$SSL_CERT_FILE" -o /dev/null -w '%{http_code}' "$1")" != "000" ] && return 0
    sleep 0.5
  done
  echo "nothing answers at $1" >&2; cat "$run"/*.log >&2; return 1
}

echo "== start the authority stand-in on https://127.0.0.1:$AUTH_PORT and the host on http://127.0.0.1:$HOST_PORT"
(cd "$root/stubs/AuthorityStandIn" && exec dotnet bin/Debug/net10.0/AuthorityStandIn.dll \
  --urls "https://127.0.0.1:$AUTH_PORT" \
  --Kestrel:Certificates:Default:Path="$run/tls.crt" --Kestrel:Certificates:Default:KeyPath="$run/tls.key" \
  --Authority:Clients:0:CertificatePath="$run/client.crt") >"$run/authority.log" 2>&1 &
pids+=($!)
(cd "$here" && exec dotnet bin/Debug/net10.0/ServiceSurfaceExample.dll serve \
  --urls "http://127.0.0.1:$HOST_PORT" --ServiceAuth:Instance="https://127.0.0.1:$AUTH_PORT") >"$run/host.log" 2>&1 &
pids+=($!)
wait_for "https://127.0.0.1:$AUTH_PORT/"
wait_for "http://127.0.0.1:$HOST_PORT/"

echo "== call"
(cd "$here" && HOME="$run/home" dotnet bin/Debug/net10.0/ServiceSurfaceExample.dll call \
  --ServiceClient:OwnerBaseUrl="http://127.0.0.1:$HOST_PORT" \
  --ServiceClient:Instance="https://127.0.0.1:$AUTH_PORT" \
  --ServiceClient:DevelopmentCertificateThumbprint="$thumbprint" "$@") || status=$?

echo "== authority stand-in log"
cat "$run/authority.log"
echo "== host log"
cat "$run/host.log"
exit "${status:-0}"
