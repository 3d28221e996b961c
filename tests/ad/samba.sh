#!/bin/bash
# Test directory for AdSyncService: provisions a throw-away Samba AD domain controller (realm
# EXAMPLE.TEST) in a scratch folder, serves LDAP on 127.0.0.1:389 only, and fills it with what the
# tests read: group Staff (alice enabled, bob disabled, carol without userPrincipalName) and group
# Contractors, whose only member is a contact. Then it runs the command it is given, stops samba
# and exits with the command's code; samba is stopped on every way out.
set -e
PASS='Ex4mple.Pass'
DIR=$(mktemp -d /tmp/adsync-samba.XXXXXX)
CONF="$DIR/etc/smb.conf"

samba-tool domain provision --realm=EXAMPLE.TEST --domain=EXAMPLE --server-role=dc \
    --dns-backend=NONE --adminpass="$PASS" --targetdir="$DIR" >"$DIR/provision.log" 2>&1
# Provisioning writes its own service list; ours replaces it.
sed -i -e '/server services =/d' -e '/^\[global\]/a\
\tldap server require strong auth = no\
\tserver services = ldap\
\tinterfaces = lo\
\tbind interfaces only = yes' "$CONF"

# In interactive mode samba ends when its standard input closes, so it reads from a pipe that
# this script holds open.
mkfifo "$DIR/stdin"
exec 3<>"$DIR/stdin"
samba -s "$CONF" -i -M single <"$DIR/stdin" >"$DIR/samba.log" 2>&1 &
PID=$!
trap 'kill "$PID"; wait "$PID"; rm -rf "$DIR"' EXIT
for i in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null && break
    kill -0 "$PID" 2>/dev/null || { cat "$DIR/samba.log"; exit 1; }
    sleep 1
done

st() { samba-tool "$@" -s "$CONF" >/dev/null; }
st group add Staff
st group add Contractors
for u in alice bob carol; do st user create "$u" 'Us3r.Pass'; done
st user disable bob
st group addmembers Staff alice,bob,carol
ldapmodify -x -H ldap://127.0.0.1 -D "Administrator@EXAMPLE.TEST" -w "$PASS" >/dev/null <<LDIF
dn: CN=carol,CN=Users,DC=example,DC=test
changetype: modify
delete: userPrincipalName
LDIF
st contact create Vendor
st group addmembers Contractors Vendor --object-types=contact

set +e
"$@" 3>&-
