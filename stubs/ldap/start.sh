#!/usr/bin/env bash
# Stand-in for the Active Directory that CryptoLib reads certificates from: OpenLDAP's slapd on localhost:10389,
# suffix cn=Certificates (bind as cn=admin,cn=Certificates / secret), started from nothing and loaded with
# the DER certificates given as arguments. Usage: start.sh CERT.cer ...   Stop: kill "$(cat $LDAP_DIR/slapd.pid)"
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=${LDAP_DIR:-/tmp/cryptolib-ldap}
port=${LDAP_PORT:-10389}

[ -f "$dir/slapd.pid" ] && kill "$(cat "$dir/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$dir" && mkdir -p "$dir/data"

cat > "$dir/slapd.conf" <<CONF
include $here/ad.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "cn=Certificates"
rootdn "cn=admin,cn=Certificates"
rootpw secret
directory $dir/data
CONF

{
  printf 'dn: cn=Certificates\nobjectClass: container\ncn: Certificates\n\n'
  for cer in "$@"; do
    name=$(openssl x509 -inform DER -in "$cer" -noout -subject -nameopt multiline | sed -n 's/^ *commonName *= //p')
    printf 'dn: cn=%s,cn=Certificates\nobjectClass: user\ncn: %s\n' "$name" "$name"
    printf 'userCertificate:: %s\n' "$(base64 -w0 "$cer")"
    printf 'attributeCertificateAttribute: Issuer=%s\n' \
      "$(openssl x509 -inform DER -in "$cer" -noout -issuer -nameopt sep_comma_plus_space,dn_rev | sed 's/^issuer=//')"
    printf 'attributeCertificateAttribute: serialNumber=%s\n\n' \
      "$(openssl x509 -inform DER -in "$cer" -noout -serial | sed 's/^serial=//' | tr 'A-F' 'a-f')"
  done
} > "$dir/seed.ldif"

slapadd -f "$dir/slapd.conf" -l "$dir/seed.ldif"
slapd -f "$dir/slapd.conf" -h "ldap://localhost:$port/"
for i in $(seq 50); do
  ldapsearch -x -H "ldap://localhost:$port/" -b cn=Certificates -s base dn >/dev/null 2>&1 && exit 0
  sleep 0.2
done
echo "slapd did not answer on port $port" >&2
exit 1
