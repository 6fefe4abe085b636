#!/usr/bin/env bash
# Local test certificate authority for the servers and stand-ins that TORTERIX talks to on this machine.
#
#   scripts/test-ca.sh init                      create the CA once and add it to the system trust store
#   scripts/test-ca.sh issue <name> <host>...    issue (or reuse) a server certificate for the host names:
#                                                writes <name>.crt (leaf + CA) and <name>.key in the CA folder
#   scripts/test-ca.sh path                      print the CA folder
#
# The CA lives in /var/lib/torterix-test-ca (TORTERIX_TEST_CA_DIR overrides it); reruns reuse it.
# Runs as root (it writes the system trust store).
set -euo pipefail

CA_DIR="${TORTERIX_TEST_CA_DIR:-/var/lib/torterix-test-ca}"
CA_KEY="$CA_DIR/ca.key"
CA_CRT="$CA_DIR/ca.crt"
TRUST_CRT=/usr/local/share/ca-certificates/torterix-test-ca.crt

need_openssl() {
    if ! command -v openssl >/dev/null 2>&1 || ! command -v update-ca-certificates >/dev/null 2>&1; then
        if [ -z "$(ls -A /var/lib/apt/lists 2>/dev/null | grep -v -e '^lock$' -e '^partial$' -e '^auxfiles$' || true)" ]; then
            apt-get update -q
        fi
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends openssl ca-certificates
    fi
}

ca_init() {
    need_openssl
    mkdir -p "$CA_DIR"
    chmod 755 "$CA_DIR"
    if [ ! -s "$CA_KEY" ] || [ ! -s "$CA_CRT" ]; then
        umask 077
        openssl genrsa -out "$CA_KEY.tmp" 2048 2>/dev/null
        mv "$CA_KEY.tmp" "$CA_KEY"
        umask 022
        openssl req -x509 -new -key "$CA_KEY" -sha256 -days 3650 \
            -subj "/O=TORTERIX test/CN=TORTERIX Test CA" \
            -addext "basicConstraints=critical,CA:TRUE" \
            -addext "keyUsage=critical,keyCertSign,cRLSign" \
            -addext "subjectKeyIdentifier=hash" \
            -out "$CA_CRT"
        echo "test-ca: created CA in $CA_DIR"
    fi
    if ! cmp -s "$CA_CRT" "$TRUST_CRT"; then
        mkdir -p "$(dirname "$TRUST_CRT")"
        cp "$CA_CRT" "$TRUST_CRT"
        chmod 644 "$TRUST_CRT"
        update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
        echo "test-ca: added $TRUST_CRT to the system trust store"
    elif ! openssl verify -CApath /etc/ssl/certs "$CA_CRT" >/dev/null 2>&1; then
        update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
    fi
}

# Prints the subjectAltName list a certificate for these hosts carries, e.g. "DNS:a.test,DNS:localhost".
san_for() {
    local san="" h
    for h in "$@"; do
        if [[ "$h" =~ ^[0-9.]+$ || "$h" == *:* ]]; then
            san+="${san:+,}IP:$h"
        else
            san+="${san:+,}DNS:$h"
        fi
    done
    printf '%s' "$san"
}

# True when <name>.crt exists, is signed by the current CA, is valid for 30 more days and names exactly these hosts.
cert_current() {
    local crt="$1" want="$2" have
    [ -s "$crt" ] && [ -s "${crt%.crt}.key" ] || return 1
    openssl verify -CAfile "$CA_CRT" "$crt" >/dev/null 2>&1 || return 1
    openssl x509 -in "$crt" -noout -checkend $((30 * 86400)) >/dev/null 2>&1 || return 1
    have=$(openssl x509 -in "$crt" -noout -ext subjectAltName 2>/dev/null | tail -n +2 | tr -d ' ' | sed 's/IPAddress:/IP:/g')
    [ "$have" = "$want" ]
}

ca_issue() {
    local name="$1"; shift
    [ $# -gt 0 ] || { echo "usage: $0 issue <name> <host>..." >&2; exit 2; }
    [[ "$name" =~ ^[A-Za-z0-9._-]+$ ]] || { echo "test-ca: bad name '$name'" >&2; exit 2; }
    ca_init
    local crt="$CA_DIR/$name.crt" key="$CA_DIR/$name.key" san
    san=$(san_for "$@")
    if cert_current "$crt" "$san"; then
        return 0
    fi
    local tmp
    tmp=$(mktemp -d)
    openssl genrsa -out "$tmp/key" 2048 2>/dev/null
    openssl req -new -key "$tmp/key" -subj "/O=TORTERIX test/CN=$1" -out "$tmp/csr"
    cat > "$tmp/ext" <<EOF
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$san
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid
EOF
    openssl x509 -req -in "$tmp/csr" -CA "$CA_CRT" -CAkey "$CA_KEY" -CAcreateserial \
        -CAserial "$CA_DIR/ca.srl" -sha256 -days 825 -extfile "$tmp/ext" -out "$tmp/leaf" 2>/dev/null
    cat "$tmp/leaf" "$CA_CRT" > "$tmp/crt"
    install -m 644 "$tmp/crt" "$crt"
    install -m 640 "$tmp/key" "$key"
    rm -rf "$tmp"
    echo "test-ca: issued $crt for $*"
}

# One run at a time: the mail servers' setup and the stand-ins may issue certificates together.
if [ "${1:-init}" != path ]; then
    mkdir -p "$CA_DIR"
    exec 9>"$CA_DIR/.lock"
    flock 9
fi

case "${1:-init}" in
    init) ca_init ;;
    issue) shift; ca_issue "$@" ;;
    path) echo "$CA_DIR" ;;
    *) echo "usage: $0 init | issue <name> <host>... | path" >&2; exit 2 ;;
esac
