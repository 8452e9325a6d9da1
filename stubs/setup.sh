#!/bin/sh
# Stand-in for the vendor's public servers' TLS identity and DNS names (shared/NOTES.md item 5):
# makes a test CA and one server certificate carrying every host name the code requests,
# trusts the CA system-wide and in Mono's store, and maps those names to 127.0.0.1 in /etc/hosts.
# Run as root; safe to run again. Output: $CERT_DIR/{ca.crt,ca.key,server.crt,server.key}.
set -e

CERT_DIR=${1:-/var/lib/prisarix-stub}

# Hosts named in AppConfigUtil.cs, RenvovikLogger.cs and k.cs (production and Debug_UseTestServer* variants).
HOSTS="service.appconfig.example staging.appconfig.example
events.example events-test.example
updater.example staging.example downloads.example"

mkdir -p "$CERT_DIR"
cd "$CERT_DIR"

if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout ca.key -out ca.crt -subj "/CN=PrisaRix Test CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
fi

SAN=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)
openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=PrisaRix test server"
printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
    "${SAN%,}" > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
    -extfile server.ext -out server.crt
rm -f server.csr server.ext

# update-ca-certificates runs ca-certificates-mono's hook, which cert-syncs the bundle into Mono's store.
cp ca.crt /usr/local/share/ca-certificates/prisarix-test-ca.crt
update-ca-certificates

for h in $HOSTS; do
    grep -q "^127\.0\.0\.1[[:space:]]\+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
