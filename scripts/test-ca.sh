#!/usr/bin/env bash
# Local test certificate authority for the servers and stand-ins that TORTERIX talks to on this machine.
#
#   scripts/test-ca.sh init                      create the CA once and add it to the system trust store
#   scripts/test-ca.sh issue <name> <host>...    issue (or reuse) a server certificate for the host names:
#                                                writes <name>.crt (leaf + CA) and <name>.key in the CA folder
#   scripts/test-ca.sh serve                     start (if not running) the CA's CRL server, see below
#   scripts/test-ca.sh stop                      stop the CRL server
#   scripts/test-ca.sh path                      print the CA folder
#
# The CA lives in /var/lib/torterix-test-ca (TORTERIX_TEST_CA_DIR overrides it); reruns reuse it.
# Runs as root (it writes the system trust store and /etc/hosts).
#
# Clients that check revocation (MailKit does by default, SslStream with checkCertificateRevocation) refuse a
# certificate whose revocation status they cannot learn. So every certificate names a CRL distribution point,
# http://ca.torterix.test:8079/ca.crl (ca.torterix.test is put into /etc/hosts as 127.0.0.1), and `serve`
# publishes the CA's (empty) CRL there. Whatever runs a TLS server with these certificates runs `serve` too.
set -euo pipefail

CA_DIR="${TORTERIX_TEST_CA_DIR:-/var/lib/torterix-test-ca}"
CA_KEY="$CA_DIR/ca.key"
CA_CRT="$CA_DIR/ca.crt"
PUB_DIR="$CA_DIR/public"
TRUST_CRT=/usr/local/share/ca-certificates/torterix-test-ca.crt
CRL_HOST=ca.torterix.test
CRL_PORT=8079
CRL_URL="http://$CRL_HOST:$CRL_PORT/ca.crl"
CRL_LOG=/var/log/torterix-test-ca.log

apt_install() {
    if [ -z "$(ls -A /var/lib/apt/lists 2>/dev/null | grep -v -e '^lock$' -e '^partial$' -e '^auxfiles$' || true)" ]; then
        apt-get update -q
    fi
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends "$@"
}

need_openssl() {
    if ! command -v openssl >/dev/null 2>&1 || ! command -v update-ca-certificates >/dev/null 2>&1; then
        apt_install openssl ca-certificates
    fi
}

add_host() {
    if ! grep -qE "^[[:space:]]*127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${1//./\\.}([[:space:]]|$)" /etc/hosts; then
        echo "127.0.0.1 $1" >> /etc/hosts
        echo "test-ca: added $1 to /etc/hosts"
    fi
}

# The CA's CRL (DER), renewed when it has less than 30 days left.
crl_update() {
    mkdir -p "$PUB_DIR"
    chmod 755 "$PUB_DIR"
    install -m 644 "$CA_CRT" "$PUB_DIR/ca.crt"
    local next
    if [ -s "$PUB_DIR/ca.crl" ] \
        && openssl crl -inform DER -in "$PUB_DIR/ca.crl" -noout -verify -CAfile "$CA_CRT" >/dev/null 2>&1 \
        && next=$(openssl crl -inform DER -in "$PUB_DIR/ca.crl" -noout -nextupdate | cut -d= -f2) \
        && [ "$(date -d "$next" +%s)" -gt $(($(date +%s) + 30 * 86400)) ]; then
        return 0
    fi
    [ -f "$CA_DIR/index.txt" ] || : > "$CA_DIR/index.txt"
    [ -s "$CA_DIR/crlnumber" ] || echo 1000 > "$CA_DIR/crlnumber"
    cat > "$CA_DIR/ca.cnf" <<EOF
[ ca ]
default_ca = test_ca
[ test_ca ]
database = $CA_DIR/index.txt
crlnumber = $CA_DIR/crlnumber
certificate = $CA_CRT
private_key = $CA_KEY
default_md = sha256
default_crl_days = 365
crl_extensions = crl_ext
[ crl_ext ]
authorityKeyIdentifier = keyid:always
EOF
    openssl ca -config "$CA_DIR/ca.cnf" -gencrl -out "$CA_DIR/ca.crl.pem" 2>/dev/null
    openssl crl -in "$CA_DIR/ca.crl.pem" -outform DER -out "$PUB_DIR/ca.crl.tmp"
    chmod 644 "$PUB_DIR/ca.crl.tmp"
    mv "$PUB_DIR/ca.crl.tmp" "$PUB_DIR/ca.crl"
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
        rm -f "$PUB_DIR/ca.crl"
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
    add_host "$CRL_HOST"
    crl_update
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

# True when <name>.crt exists, is signed by the current CA, is valid for 30 more days, names exactly these hosts
# and the CRL distribution point.
cert_current() {
    local crt="$1" want="$2" have
    [ -s "$crt" ] && [ -s "${crt%.crt}.key" ] || return 1
    openssl verify -CAfile "$CA_CRT" "$crt" >/dev/null 2>&1 || return 1
    openssl x509 -in "$crt" -noout -checkend $((30 * 86400)) >/dev/null 2>&1 || return 1
    openssl x509 -in "$crt" -noout -ext crlDistributionPoints 2>/dev/null | grep -qF "URI:$CRL_URL" || return 1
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
crlDistributionPoints=URI:$CRL_URL
EOF
    openssl x509 -req -in "$tmp/csr" -CA "$CA_CRT" -CAkey "$CA_KEY" -CAcreateserial \
        -CAserial "$CA_DIR/ca.srl" -sha256 -days 825 -extfile "$tmp/ext" -out "$tmp/leaf" 2>/dev/null
    cat "$tmp/leaf" "$CA_CRT" > "$tmp/crt"
    install -m 644 "$tmp/crt" "$crt"
    install -m 640 "$tmp/key" "$key"
    rm -rf "$tmp"
    echo "test-ca: issued $crt for $*"
}

crl_server_running() {
    [ -s "$CA_DIR/crl-server.pid" ] && kill -0 "$(cat "$CA_DIR/crl-server.pid")" 2>/dev/null
}

crl_serve() {
    ca_init
    if crl_server_running && (exec 3<>"/dev/tcp/127.0.0.1/$CRL_PORT") 2>/dev/null; then
        return 0
    fi
    crl_stop
    [ -x /usr/bin/python3 ] || apt_install python3
    # Only the public folder (CA certificate and CRL) is served, never the keys.
    setsid /usr/bin/python3 -m http.server "$CRL_PORT" --bind 127.0.0.1 --directory "$PUB_DIR" \
        >>"$CRL_LOG" 2>&1 < /dev/null 9>&- &
    echo $! > "$CA_DIR/crl-server.pid"
    local i
    for i in $(seq 1 50); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$CRL_PORT") 2>/dev/null; then
            echo "test-ca: CRL served at $CRL_URL"
            return 0
        fi
        sleep 0.2
    done
    echo "test-ca: the CRL server does not answer on port $CRL_PORT; see $CRL_LOG" >&2
    exit 1
}

crl_stop() {
    if crl_server_running; then
        kill "$(cat "$CA_DIR/crl-server.pid")" 2>/dev/null || true
    fi
    rm -f "$CA_DIR/crl-server.pid"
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
    serve) crl_serve ;;
    stop) crl_stop ;;
    path) echo "$CA_DIR" ;;
    *) echo "usage: $0 init | issue <name> <host>... | serve | stop | path" >&2; exit 2 ;;
esac
