#!/usr/bin/env bash
# Builds CryptoLib and runs all its tests: puts the test PKI into Mono's CurrentUser store
# (the signer with its key into My, the CA into the trusted roots), starts the directory, runs xunit under Mono.
set -u
cd "$(dirname "$0")/.."
certmgr -add -c -p test My tests/pki/signer.pfx >/dev/null
certmgr -add -c Trust tests/pki/ca.cer >/dev/null
bash stubs/ldap/start.sh tests/pki/signer.cer tests/pki/ca.cer || exit 1

log=$(mktemp)
dotnet test tests/CryptoLib.Tests 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
kill "$(cat "${LDAP_DIR:-/tmp/cryptolib-ldap}/slapd.pid")"

counts=$(grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1)
rm -f "$log"
[ -n "$counts" ] || { echo "tests: no test results"; exit 1; }
failed=$(echo "$counts" | sed -E 's/Failed: +([0-9]+).*/\1/')
passed=$(echo "$counts" | sed -E 's/.*Passed: +([0-9]+)/\1/')
echo "tests: $passed passed, $failed failed"
exit "$rc"
