#!/usr/bin/env bash
# Starts a throwaway OpenLDAP server for the ExternalUserImport tests:
#   start-slapd.sh PORT WORKDIR
# installs Debian's slapd when missing, writes a minimal slapd.conf under WORKDIR (suffix
# dc=zaldetec,dc=test, rootdn cn=admin,dc=zaldetec,dc=test, password admin-pass), loads
# directory.ldif (beside this script) and starts slapd on ldap://127.0.0.1:PORT/. It exits 0 once
# the server answers, non-zero (with the reason on stderr) when it cannot start. The server's pid
# is in WORKDIR/slapd.pid.
set -euo pipefail
port="${1:?usage: start-slapd.sh PORT WORKDIR}"
work="${2:?usage: start-slapd.sh PORT WORKDIR}"
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

if ! command -v slapd >/dev/null 2>&1 && [ ! -x /usr/sbin/slapd ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q >&2
  apt-get install -y -q slapd ldap-utils >&2
fi
slapd=$(command -v slapd || echo /usr/sbin/slapd)
slapadd=$(command -v slapadd || echo /usr/sbin/slapadd)

rm -rf "$work"
mkdir -p "$work/data"
cat > "$work/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad-lite.schema
pidfile $work/slapd.pid
argsfile $work/slapd.args
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
maxsize 16777216
suffix "dc=zaldetec,dc=test"
rootdn "cn=admin,dc=zaldetec,dc=test"
rootpw admin-pass
directory $work/data
CONF

"$slapadd" -f "$work/slapd.conf" -l "$here/directory.ldif" >&2
"$slapd" -f "$work/slapd.conf" -h "ldap://127.0.0.1:$port/" >&2

for _ in $(seq 1 50); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then exit 0; fi
  sleep 0.2
done
echo "start-slapd.sh: slapd did not start listening on 127.0.0.1:$port" >&2
exit 1
