#!/usr/bin/env bash
# Starts Debian's dovecot on 127.0.0.1 (port $1, default 10143) with the user "faktury" and password
# "tajne", installing it first where it is missing; the Maildirs live in a new temporary folder.
set -euo pipefail
port=${1:-10143}
if ! command -v dovecot >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd >/dev/null
fi
dir=$(mktemp -d /tmp/fakturator-dovecot.XXXXXX)
chmod 755 "$dir"
mkdir "$dir/mail" && chown nobody:nogroup "$dir/mail"
echo "faktury:{PLAIN}tajne" > "$dir/passwd"
sed -e "s#@DIR@#$dir#g" -e "s#@PORT@#$port#g" "$(dirname "$0")/dovecot.conf" > "$dir/dovecot.conf"
# Detached from the caller's output, so that no pipe waits on the daemon.
dovecot -c "$dir/dovecot.conf" </dev/null >/dev/null 2>&1
echo "dovecot on 127.0.0.1:$port, config and mail in $dir"
