#!/usr/bin/env bash
# Stands in for what this machine cannot reach, for the length of one command:
#   the VELRINIX backend and the True API: stubs/JalvaRa.StandIn on https://127.0.0.1:443, reached by
#   their own names (primary.server.example, markirovka.crpt.ru, markirovka.sandbox.crptech.ru) through
#   /etc/hosts, with a certificate from a stand-in CA that the system trusts;
#   the label and A4 printers: a CUPS PDF queue (JalvaRa-PDF, the default), where cupsd is installed.
# Usage (as root): bash stubs/with-stand-ins.sh COMMAND...   It exits with COMMAND's exit code.
# Needs: dotnet, openssl, ca-certificates; for the printer: cups, printer-driver-cups-pdf.
set -euo pipefail
[ "$(id -u)" = 0 ] || { echo "with-stand-ins.sh: run as root" >&2; exit 1; }
[ $# -gt 0 ] || { echo "usage: with-stand-ins.sh COMMAND..." >&2; exit 2; }
stubs=$(cd "$(dirname "$0")" && pwd)
tmp="$stubs/.tmp"
names=(primary.server.example markirovka.crpt.ru markirovka.sandbox.crptech.ru)
mark="# JalvaRa stand-in"
mkdir -p "$tmp"

# Stand-in CA and a server certificate for the three names, made once and kept in stubs/.tmp.
if [ ! -s "$tmp/ca.crt" ] || [ ! -s "$tmp/server.crt" ] || [ ! -s "$tmp/server.key" ]; then
  openssl req -x509 -new -newkey rsa:2048 -nodes -days 3650 -subj "/CN=JalvaRa stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$tmp/ca.key" -out "$tmp/ca.crt" 2>/dev/null
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=${names[0]}" \
    -keyout "$tmp/server.key" -out "$tmp/server.csr" 2>/dev/null
  san=$(printf 'DNS:%s,' "${names[@]}")
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "${san%,}" > "$tmp/server.ext"
  openssl x509 -req -in "$tmp/server.csr" -CA "$tmp/ca.crt" -CAkey "$tmp/ca.key" -CAcreateserial \
    -days 825 -extfile "$tmp/server.ext" -out "$tmp/server.crt" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/jalvara-stand-in-ca.crt
if ! cmp -s "$tmp/ca.crt" "$trusted"; then
  mkdir -p "$(dirname "$trusted")"
  cp "$tmp/ca.crt" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi

# The names point here while the command runs. /etc/hosts is rewritten in place (it may be a mount).
unmap() { grep -vF "$mark" /etc/hosts > "$tmp/hosts" || true; cat "$tmp/hosts" > /etc/hosts; }
pid=
cleanup() {
  if [ -n "$pid" ]; then kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; fi
  unmap
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM
unmap
echo "127.0.0.1 ${names[*]} $mark" >> /etc/hosts

# The server stand-in, built to its own folder so that later builds never overwrite what runs.
dotnet build "$stubs/JalvaRa.StandIn/JalvaRa.StandIn.csproj" -nologo -v q -o "$tmp/stand-in" > "$tmp/stand-in-build.log" ||
  { cat "$tmp/stand-in-build.log" >&2; exit 1; }
Kestrel__Certificates__Default__Path="$tmp/server.crt" Kestrel__Certificates__Default__KeyPath="$tmp/server.key" \
  dotnet "$tmp/stand-in/JalvaRa.StandIn.dll" > "$tmp/stand-in.log" 2>&1 &
pid=$!
for _ in $(seq 150); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break
  kill -0 "$pid" 2>/dev/null || { cat "$tmp/stand-in.log" >&2; exit 1; }
  sleep 0.2
done
(exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null || { echo "stand-in did not start" >&2; cat "$tmp/stand-in.log" >&2; exit 1; }

# The printers: cupsd and a CUPS PDF queue, the default destination.
if command -v cupsd >/dev/null; then
  if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
    cupsd
    for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.2; done
  fi
  if ! lpstat -p JalvaRa-PDF >/dev/null 2>&1; then
    ppd=$(lpinfo -m | awk '$1 ~ /CUPS-PDF_opt\.ppd$/ { print $1; exit }')
    lpadmin -p JalvaRa-PDF -E -v cups-pdf:/ -m "${ppd:?cups-pdf PPD not found (printer-driver-cups-pdf)}" 2>/dev/null
  fi
  lpadmin -d JalvaRa-PDF
fi

status=0
"$@" || status=$?
exit "$status"
