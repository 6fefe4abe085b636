#!/usr/bin/env bash
# Real mail servers on this machine for TORTERIX: dovecot (IMAP, POP3, LMTP) and postfix (SMTP), with TLS
# certificates from the local test CA (scripts/test-ca.sh), which is added to the system trust store.
#
#   bash scripts/mail-servers.sh [start]   install and configure (once), then start or restart both servers
#                                          and wait until every port answers
#   bash scripts/mail-servers.sh stop      stop both servers
#
# Host mail.torterix.test (127.0.0.1, added to /etc/hosts), mail domain torterix.test.
#   IMAP 143 (STARTTLS), 993 (TLS)   POP3 110 (STARTTLS), 995 (TLS)
#   SMTP 25 (STARTTLS), 587 submission (STARTTLS required, AUTH), 465 (TLS, AUTH)
# Mailboxes (login name is the full address):
#   alice@torterix.test / alice-password     bob@torterix.test / bob-password
#
# Runs as root, on Debian; starts the daemons directly where systemd is not running (containers, CI).
# `start` also starts the test CA's CRL server (scripts/test-ca.sh serve, http://ca.torterix.test:8079/ca.crl),
# which clients that check revocation need; `stop` leaves it running for the other TLS stand-ins.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
DOMAIN=torterix.test
MAIL_HOST=mail.torterix.test
USERS=("alice:alice-password" "bob:bob-password")
PORTS=(25 465 587 110 995 143 993)
VMAIL_DIR=/var/vmail
DOVECOT_USERS=/etc/dovecot/torterix-users
DOVECOT_LOG=/var/log/dovecot.log
POSTFIX_LOG=/var/log/postfix.log
PACKAGES=(dovecot-core dovecot-imapd dovecot-pop3d dovecot-lmtpd postfix openssl ca-certificates)

log() { echo "mail-servers: $*"; }

have_systemd() { [ -d /run/systemd/system ]; }

install_packages() {
    local missing=() p
    for p in "${PACKAGES[@]}"; do
        dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing+=("$p")
    done
    [ ${#missing[@]} -eq 0 ] && return 0
    log "installing ${missing[*]}"
    if [ -z "$(ls -A /var/lib/apt/lists 2>/dev/null | grep -v -e '^lock$' -e '^partial$' -e '^auxfiles$' || true)" ]; then
        apt-get update -q
    fi
    echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
    echo "postfix postfix/mailname string $MAIL_HOST" | debconf-set-selections
    # Without systemd the packages must not start their daemons themselves: this script starts them.
    local policy_added=""
    if ! have_systemd && [ ! -e /usr/sbin/policy-rc.d ]; then
        printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d
        chmod 755 /usr/sbin/policy-rc.d
        policy_added=1
    fi
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends "${missing[@]}"
    [ -z "$policy_added" ] || rm -f /usr/sbin/policy-rc.d
}

add_host() {
    if ! grep -qE "^[[:space:]]*127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${MAIL_HOST//./\\.}([[:space:]]|$)" /etc/hosts; then
        echo "127.0.0.1 $MAIL_HOST" >> /etc/hosts
        log "added $MAIL_HOST to /etc/hosts"
    fi
}

listen_addresses() {
    # Loopback only; IPv6 loopback where the machine has it.
    if [ -e /proc/net/if_inet6 ] && grep -q '^0\{31\}1 ' /proc/net/if_inet6; then
        echo "127.0.0.1 ::1"
    else
        echo "127.0.0.1"
    fi
}

configure_dovecot() {
    local crt key
    crt="$(bash "$HERE/test-ca.sh" path)/mail.crt"
    key="${crt%.crt}.key"
    getent group vmail >/dev/null || groupadd --system vmail
    getent passwd vmail >/dev/null || useradd --system --gid vmail --home-dir "$VMAIL_DIR" --no-create-home \
        --shell /usr/sbin/nologin vmail
    install -d -o vmail -g vmail -m 750 "$VMAIL_DIR"
    local uid gid
    uid=$(id -u vmail); gid=$(getent group vmail | cut -d: -f3)

    # Mailboxes: user:password-hash:uid:gid::home
    local tmp entry user pass
    tmp=$(mktemp)
    for entry in "${USERS[@]}"; do
        user="${entry%%:*}"; pass="${entry#*:}"
        echo "$user@$DOMAIN:$(doveadm pw -s SHA512-CRYPT -p "$pass"):$uid:$gid::$VMAIL_DIR/$DOMAIN/$user::" >> "$tmp"
    done
    install -o root -g dovecot -m 640 "$tmp" "$DOVECOT_USERS"
    : > "$tmp"
    install -o root -g dovecot -m 640 "$tmp" "$DOVECOT_USERS.refused"
    rm -f "$tmp"

    [ -e /etc/dovecot/dovecot.conf.debian ] || cp -p /etc/dovecot/dovecot.conf /etc/dovecot/dovecot.conf.debian
    local listen dh=""
    listen=$(listen_addresses | sed 's/ /, /')
    [ -s /usr/share/dovecot/dh.pem ] && dh="ssl_dh = </usr/share/dovecot/dh.pem"
    cat > /etc/dovecot/dovecot.conf <<EOF
# Written by scripts/mail-servers.sh (TORTERIX test mail server); Debian's own file: dovecot.conf.debian
protocols = imap pop3 lmtp
listen = $listen
log_path = $DOVECOT_LOG

ssl = required
ssl_cert = <$crt
ssl_key = <$key
$dh
ssl_min_protocol = TLSv1.2

disable_plaintext_auth = yes
auth_mechanisms = plain login
auth_username_format = %Lu

# Passwords only over TLS. Dovecot counts a connection from the same address (all of them, on loopback) as
# secured, so IMAP/POP3 logins without TLS look in an empty file; postfix (service smtp) offers AUTH only
# after STARTTLS or on 465 itself.
passdb {
  driver = passwd-file
  args = scheme=SHA512-CRYPT $DOVECOT_USERS%{if;%{secured};eq;TLS;;%{if;%{service};eq;smtp;;.refused}}
}
userdb {
  driver = passwd-file
  args = $DOVECOT_USERS
}

first_valid_uid = $uid
last_valid_uid = $uid
mail_location = maildir:~/Maildir

namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \\Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \\Junk
    auto = subscribe
  }
  mailbox Archive {
    special_use = \\Archive
    auto = subscribe
  }
}

service imap-login {
  inet_listener imap {
    port = 143
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 110
  }
  inet_listener pop3s {
    port = 995
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}

protocol imap {
  mail_max_userip_connections = 50
}
protocol lmtp {
  postmaster_address = postmaster@$DOMAIN
}
EOF
    doveconf -n >/dev/null
}

configure_postfix() {
    local crt key
    crt="$(bash "$HERE/test-ca.sh" path)/mail.crt"
    key="${crt%.crt}.key"
    local listen protocols=ipv4
    listen=$(listen_addresses | sed 's/ /, /')
    [[ "$listen" == *::1* ]] && protocols="ipv4, ipv6"
    echo "$MAIL_HOST" > /etc/mailname

    local tmp
    tmp=$(mktemp)
    for entry in "${USERS[@]}"; do echo "${entry%%:*}@$DOMAIN OK"; done > "$tmp"
    install -m 644 "$tmp" /etc/postfix/torterix-mailboxes
    printf 'postmaster@%s alice@%s\nabuse@%s alice@%s\n' "$DOMAIN" "$DOMAIN" "$DOMAIN" "$DOMAIN" > "$tmp"
    install -m 644 "$tmp" /etc/postfix/torterix-aliases
    rm -f "$tmp"

    cat > /etc/postfix/main.cf <<EOF
# Written by scripts/mail-servers.sh (TORTERIX test mail server)
compatibility_level = 3.6
myhostname = $MAIL_HOST
mydomain = $DOMAIN
myorigin = \$mydomain
mydestination =
local_recipient_maps =
local_transport = error:no local delivery on this test server
alias_maps =
alias_database =
inet_interfaces = $listen
inet_protocols = $protocols
mynetworks = 127.0.0.0/8
biff = no
append_dot_mydomain = no
maillog_file = $POSTFIX_LOG

# Mail for $DOMAIN goes to the dovecot mailboxes; nothing ever leaves this machine.
virtual_mailbox_domains = $DOMAIN
virtual_mailbox_maps = texthash:/etc/postfix/torterix-mailboxes
virtual_alias_maps = texthash:/etc/postfix/torterix-aliases
virtual_transport = lmtp:unix:private/dovecot-lmtp
relayhost =
relay_transport = error:no outside delivery from this test server
default_transport = error:no outside delivery from this test server

smtpd_tls_cert_file = $crt
smtpd_tls_key_file = $key
smtpd_tls_security_level = may
smtpd_tls_auth_only = yes
smtpd_tls_mandatory_protocols = >=TLSv1.2
smtpd_tls_protocols = >=TLSv1.2
smtpd_tls_loglevel = 1
smtpd_sasl_auth_enable = yes
smtpd_sasl_type = dovecot
smtpd_sasl_path = private/auth
smtpd_sasl_security_options = noanonymous
broken_sasl_auth_clients = yes
smtpd_helo_required = yes
smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination
smtpd_recipient_restrictions = permit_sasl_authenticated, reject_unauth_destination
EOF

    [ -s /etc/postfix/master.cf ] || cp /usr/share/postfix/master.cf.dist /etc/postfix/master.cf
    postconf -M "submission/inet=submission inet n - n - - smtpd"
    postconf -P "submission/inet/syslog_name=postfix/submission" \
        "submission/inet/smtpd_tls_security_level=encrypt" \
        "submission/inet/smtpd_sasl_auth_enable=yes" \
        "submission/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject"
    postconf -M "smtps/inet=smtps inet n - n - - smtpd"
    postconf -P "smtps/inet/syslog_name=postfix/smtps" \
        "smtps/inet/smtpd_tls_wrappermode=yes" \
        "smtps/inet/smtpd_sasl_auth_enable=yes" \
        "smtps/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject"
    # No chroot: the daemons are started directly, without the init script that fills the chroot.
    postconf -F '*/*/chroot=n'
    postfix check
}

postfix_running() { postfix status >/dev/null 2>&1; }

stop_servers() {
    if have_systemd; then
        systemctl stop postfix dovecot 2>/dev/null || true
    fi
    if command -v postfix >/dev/null && postfix_running; then postfix stop >/dev/null 2>&1 || true; fi
    if command -v dovecot >/dev/null && pgrep -x dovecot >/dev/null 2>&1; then
        doveadm stop >/dev/null 2>&1 || dovecot stop >/dev/null 2>&1 || true
    fi
    local i
    for i in $(seq 1 50); do
        pgrep -x dovecot >/dev/null 2>&1 || pgrep -f '^/usr/lib/postfix/sbin/master' >/dev/null 2>&1 || return 0
        sleep 0.2
    done
}

wait_ports() {
    local port i host=${1:-127.0.0.1}
    for port in "${PORTS[@]}"; do
        for i in $(seq 1 100); do
            if (exec 3<>"/dev/tcp/$host/$port") 2>/dev/null; then continue 2; fi
            sleep 0.2
        done
        log "port $port does not answer; see $DOVECOT_LOG and $POSTFIX_LOG" >&2
        exit 1
    done
}

start_servers() {
    stop_servers
    if have_systemd; then
        systemctl restart dovecot
        systemctl restart postfix
    else
        # No daemon keeps the caller's output open (CI may read it through a pipe).
        dovecot </dev/null >>"$DOVECOT_LOG" 2>&1
        postfix start </dev/null >/dev/null
    fi
    wait_ports 127.0.0.1
    local u names=""
    for u in "${USERS[@]%%:*}"; do names+="${names:+, }$u@$DOMAIN"; done
    log "running on $MAIL_HOST: IMAP 143/993, POP3 110/995, SMTP 25/587/465; mailboxes: $names"
}

case "${1:-start}" in
    start)
        install_packages
        add_host
        bash "$HERE/test-ca.sh" issue mail "$MAIL_HOST" localhost
        bash "$HERE/test-ca.sh" serve
        configure_dovecot
        configure_postfix
        start_servers
        ;;
    stop)
        stop_servers
        log "stopped"
        ;;
    *)
        echo "usage: $0 [start|stop]" >&2
        exit 2
        ;;
esac
