#!/usr/bin/env bash
# Stand-ins for the outside services TORTERIX talks to (stubs/Torterix.Stubs, see stubs/README.md), on this machine.
#
#   bash scripts/stubs.sh [start]   point the services' host names at this machine (/etc/hosts), issue one certificate
#                                   for all of them from the local test CA (scripts/test-ca.sh), build the stand-in,
#                                   start it on port 443 of the loopback interface in the background and wait until it
#                                   answers (a running one is restarted)
#   bash scripts/stubs.sh stop      stop the stand-in this script started
#
# What it keeps is in /var/lib/torterix-stubs (TORTERIX_STUBS_DIR overrides it): fixture-key (the secret of the test
# routes), feed/ (the update feed files it serves; stubs/feed/ is copied there), codes/ (the last sign-in code e-mailed to each address),
# stubs.log and stubs.pid. Runs as root (it writes /etc/hosts and listens on port 443).
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
ROOT="$(cd "$HERE/.." && pwd)"
STATE="${TORTERIX_STUBS_DIR:-/var/lib/torterix-stubs}"
PID_FILE="$STATE/stubs.pid"
LOG="$STATE/stubs.log"
# The host names the program already uses for these services.
HOSTS=(updates.example gmail.googleapis.com graph.microsoft.com login.microsoftonline.com accounts.google.com
       oauth2.googleapis.com autoconfig.thunderbird.net dns.google)

log() { echo "stubs: $*"; }

# The vendor service's host names come from the program's own endpoint files (the "endpoint" of each).
vendor_hosts() {
    local file
    find "$ROOT/001_TorterixDesktop" -name 'operations-client.json' -o -name 'after-dark-client.json' | while read -r file; do
        python3 -c 'import json,sys,urllib.parse
e=json.load(open(sys.argv[1])).get("endpoint") or json.load(open(sys.argv[1])).get("Endpoint") or ""
h=urllib.parse.urlsplit(e).hostname or ""
if h and h!="localhost" and not h.replace(".","").isdigit(): print(h)' "$file"
    done | sort -u
}

add_hosts() {
    local h
    for h in "$@"; do
        if ! grep -qE "^[[:space:]]*127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${h//./\\.}([[:space:]]|$)" /etc/hosts; then
            echo "127.0.0.1 $h" >> /etc/hosts
            log "added $h to /etc/hosts"
        fi
    done
}

stop() {
    if [ -s "$PID_FILE" ]; then
        local pid
        pid=$(cat "$PID_FILE")
        if kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
            log "stopped ($pid)"
        fi
        rm -f "$PID_FILE"
    fi
}

answers() {
    python3 -c 'import sys,urllib.request
urllib.request.urlopen("https://updates.example/stubs/health", timeout=2).read()' 2>/dev/null
}

start() {
    mkdir -p "$STATE/feed" "$STATE/codes"
    chmod 700 "$STATE"
    # The project's own feed files, if it has any, are what the feed serves.
    if [ -d "$ROOT/stubs/feed" ]; then cp -f "$ROOT/stubs/feed/"* "$STATE/feed/" 2>/dev/null || true; fi
    local hosts=("${HOSTS[@]}")
    mapfile -t -O "${#hosts[@]}" hosts < <(vendor_hosts)
    add_hosts "${hosts[@]}"
    bash "$HERE/test-ca.sh" issue stubs "${hosts[@]}"
    local ca
    ca="$(bash "$HERE/test-ca.sh" path)"
    log "building"
    if ! dotnet build "$ROOT/stubs/Torterix.Stubs/Torterix.Stubs.csproj" -c Release -o "$STATE/app" -nologo -v quiet >"$STATE/build.log" 2>&1; then
        cat "$STATE/build.log" >&2
        exit 1
    fi
    stop
    local keys=()
    [ -d "$ROOT/stubs/keys" ] && keys=(--keys "$ROOT/stubs/keys")
    (cd "$STATE/app" && exec setsid dotnet Torterix.Stubs.dll --cert "$ca/stubs.crt" --key "$ca/stubs.key" --state "$STATE" \
        "${keys[@]}" --assets "$ROOT/001_TorterixDesktop/assets" </dev/null >"$LOG" 2>&1) &
    echo $! > "$PID_FILE"
    for _ in $(seq 150); do
        if answers; then
            log "running on port 443 for ${hosts[*]}"
            return 0
        fi
        kill -0 "$(cat "$PID_FILE")" 2>/dev/null || break
        sleep 0.2
    done
    log "did not start; last lines of $LOG:" >&2
    tail -n 30 "$LOG" >&2
    exit 1
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
