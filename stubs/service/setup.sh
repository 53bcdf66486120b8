#!/usr/bin/env bash
# Setup for the stand-in HTTPS server (support service, exit-IP service and product site) used
# for development and tests; see server.py. Run as root; safe to run again (each step is done
# only when missing). With --check it changes nothing and exits 1 when a step is still missing.
#
# Everything secret is made here, at setup time, into the state directory outside the
# repository (LANVANO_STUB_STATE, default /var/lib/lanvano-stub): the local CA, the server key
# and the test signer's key. Nothing it writes belongs in version control, least of all
# test-signer-policy.json, which is for a local build only.
set -euo pipefail

HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
STATE=${LANVANO_STUB_STATE:-/var/lib/lanvano-stub}
RELEASES=${LANVANO_STUB_RELEASES:-$STATE/releases}
VERSION=${LANVANO_STUB_RELEASE_VERSION:-9.9.0}
NAMES=(support-portal.example api64.ipify.org www.product-site.example)
HOSTS_LINE="127.0.0.1 ${NAMES[*]}"
CA_INSTALLED=/usr/local/share/ca-certificates/lanvano-stub-ca.crt
SYSTEM_BUNDLE=/etc/ssl/certs/ca-certificates.crt
MONO_TRUST=/usr/share/.mono/new-certs/Trust
SIGNER_CN="LanvaNo Stub Test Signer"
SIGNER_SUBJECT="CN=$SIGNER_CN"
RELEASE_FILE="$RELEASES/$VERSION/LanvaNo-Setup-$VERSION.exe"
POLICY="$STATE/test-signer-policy.json"

say() { echo "setup: $*"; }
die() { echo "setup: $*" >&2; exit 1; }

# The server only lists release folders named like a dotted version, so refuse anything else.
[[ $VERSION =~ ^[0-9]+(\.[0-9]+){1,3}$ ]] || die "LANVANO_STUB_RELEASE_VERSION must look like 1.2.3, not '$VERSION'"

fingerprint() { openssl x509 -in "$1" -noout -fingerprint -sha256 2>/dev/null | cut -d= -f2; }
thumbprint() { openssl x509 -in "$STATE/signer.crt" -noout -fingerprint -sha1 | cut -d= -f2 | tr -d : | tr a-f A-F; }

# --- checks: each says whether its step is already done ---------------------------------------
ca_ok() { [[ -s $STATE/ca.key && -s $STATE/ca.crt ]]; }

server_cert_ok() {
    [[ -s $STATE/server.key && -s $STATE/server.crt ]] || return 1
    openssl verify -CAfile "$STATE/ca.crt" "$STATE/server.crt" >/dev/null 2>&1 || return 1
    openssl x509 -in "$STATE/server.crt" -noout -checkend $((30 * 86400)) >/dev/null || return 1
    local san name
    san=$(openssl x509 -in "$STATE/server.crt" -noout -ext subjectAltName 2>/dev/null)
    for name in "${NAMES[@]}"; do
        grep -qF "DNS:$name" <<<"$san" || return 1
    done
}

# The CA counts as trusted when it is installed, in the system bundle (curl, OpenSSL) and in
# Mono's store (cert-sync keeps one PEM file per certificate, named by subject hash).
system_trust_ok() {
    cmp -s "$STATE/ca.crt" "$CA_INSTALLED" || return 1
    local body
    body=$(sed -n '2p' "$STATE/ca.crt")
    grep -qF -- "$body" "$SYSTEM_BUNDLE"
}

mono_trust_ok() {
    local hash want f
    hash=$(openssl x509 -in "$STATE/ca.crt" -noout -subject_hash)
    want=$(fingerprint "$STATE/ca.crt")
    for f in "$MONO_TRUST/$hash".*; do
        [[ -e $f && $(fingerprint "$f") == "$want" ]] && return 0
    done
    return 1
}

hosts_ok() { grep -qxF "$HOSTS_LINE" /etc/hosts; }

signer_ok() { [[ -s $STATE/signer.key && -s $STATE/signer.crt ]]; }

policy_ok() { [[ -s $POLICY ]] && grep -qF "\"$(thumbprint)\"" "$POLICY"; }

# A release signed before the signer was (re)made is stale; a file replaced by hand afterwards
# is newer and is left alone, since replacing it is how the client's refusal is tried.
release_ok() { [[ -s $RELEASE_FILE && ! $STATE/signer.crt -nt $RELEASE_FILE ]]; }

if [[ ${1:-} == --check ]]; then
    missing=()
    ca_ok || missing+=(ca)
    server_cert_ok || missing+=(server-cert)
    ca_ok && { system_trust_ok || missing+=(system-trust); mono_trust_ok || missing+=(mono-trust); }
    hosts_ok || missing+=(hosts)
    signer_ok || missing+=(signer)
    signer_ok && { policy_ok || missing+=(policy); }
    release_ok || missing+=(release)
    if ((${#missing[@]})); then
        echo "setup: missing: ${missing[*]}" >&2
        exit 1
    fi
    exit 0
fi

[[ $(id -u) -eq 0 ]] || die "run as root (it writes /etc/hosts and the system CA store)"
for tool in openssl mcs osslsigncode update-ca-certificates; do
    command -v "$tool" >/dev/null || die "missing tool: $tool"
done

mkdir -p "$STATE" "$RELEASES" "$STATE/build"
chmod 755 "$STATE"

# --- local CA, made once -------------------------------------------------------------------------
if ! ca_ok; then
    say "making the local CA"
    openssl req -x509 -new -newkey rsa:3072 -nodes -sha256 -days 3650 \
        -subj "/CN=LanvaNo Stub Local CA" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$STATE/ca.key" -out "$STATE/ca.crt" 2>/dev/null
    chmod 600 "$STATE/ca.key"
    rm -f "$STATE/server.crt"   # a new CA needs a new server certificate
fi

# --- server certificate for the three host names ---------------------------------------------
if ! server_cert_ok; then
    say "making the server certificate for ${NAMES[*]}"
    cat >"$STATE/build/server.ext" <<EOF
basicConstraints = critical, CA:FALSE
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:${NAMES[0]}, DNS:${NAMES[1]}, DNS:${NAMES[2]}
EOF
    openssl req -new -newkey rsa:2048 -nodes -subj "/CN=${NAMES[0]}" \
        -keyout "$STATE/server.key" -out "$STATE/build/server.csr" 2>/dev/null
    openssl x509 -req -sha256 -days 825 -in "$STATE/build/server.csr" \
        -CA "$STATE/ca.crt" -CAkey "$STATE/ca.key" -CAcreateserial -CAserial "$STATE/build/ca.srl" \
        -extfile "$STATE/build/server.ext" -out "$STATE/server.crt" 2>/dev/null
    chmod 600 "$STATE/server.key"
fi

# --- trust the CA system-wide (the ca-certificates-mono hook also fills Mono's store) ---------
if ! system_trust_ok; then
    say "installing the CA as $CA_INSTALLED"
    install -m 644 "$STATE/ca.crt" "$CA_INSTALLED"
    # A hook (the Java keystore's) takes the dpkg lock, which another process may hold; the
    # bundle is written before the hooks run, so retry only while the bundle lacks the CA.
    for attempt in 1 2 3 4 5; do
        update-ca-certificates >"$STATE/build/update-ca.log" 2>&1 || say "update-ca-certificates failed (attempt $attempt), see $STATE/build/update-ca.log"
        system_trust_ok && break
        sleep 3
    done
    system_trust_ok || die "the CA is still not in $SYSTEM_BUNDLE"
fi
if ! mono_trust_ok; then
    say "Mono's store lacks the CA; running cert-sync"
    cert-sync --quiet "$SYSTEM_BUNDLE" >/dev/null 2>&1 || true
    mono_trust_ok || die "the CA is still not in Mono's store ($MONO_TRUST)"
fi

# --- host names to loopback ------------------------------------------------------------------
if ! hosts_ok; then
    say "mapping ${NAMES[*]} to 127.0.0.1 in /etc/hosts"
    # Appending (not rewriting) keeps /etc/hosts usable when it is a bind mount.
    echo "$HOSTS_LINE" >>/etc/hosts
fi
for name in "${NAMES[@]}"; do
    addr=$(getent ahostsv4 "$name" | awk 'NR==1 {print $1}')
    [[ $addr == 127.0.0.1 ]] || say "warning: $name resolves to '${addr:-nothing}', not 127.0.0.1 (an earlier /etc/hosts line?)"
done

# --- the stand-in's test signer, made once ---------------------------------------------------
if ! signer_ok; then
    say "making the test code-signing certificate ($SIGNER_SUBJECT)"
    cat >"$STATE/build/signer.cnf" <<EOF
[req]
distinguished_name = dn
prompt = no
x509_extensions = ext
[dn]
CN = $SIGNER_CN
[ext]
basicConstraints = critical, CA:FALSE
keyUsage = critical, digitalSignature
extendedKeyUsage = codeSigning
subjectKeyIdentifier = hash
EOF
    openssl req -x509 -new -newkey rsa:3072 -nodes -sha256 -days 1825 \
        -config "$STATE/build/signer.cnf" \
        -keyout "$STATE/signer.key" -out "$STATE/signer.crt" 2>/dev/null
    chmod 600 "$STATE/signer.key"
fi
THUMBPRINT=$(thumbprint)

# The policy is rewritten each run from the current certificate, in the client's
# SignerPolicyDocument shape.
cat >"$POLICY" <<EOF
{"schemaVersion":1,"signers":[{"thumbprint":"$THUMBPRINT","subject":"$SIGNER_SUBJECT","minVersion":null,"maxVersion":null,"allowUntrustedSelfSignedRoot":true}]}
EOF
echo "$THUMBPRINT" >"$STATE/test-signer-thumbprint.txt"

# --- the signed test installer ----------------------------------------------------------------
if ! release_ok; then
    say "building and signing the test installer $RELEASE_FILE"
    cat >"$STATE/build/SetupVersion.cs" <<EOF
// Generated by setup.sh for the stand-in test installer.
[assembly: System.Reflection.AssemblyInformationalVersion("$VERSION")]
[assembly: System.Reflection.AssemblyTitle("LanvaNo Setup (stand-in)")]
EOF
    mcs -nologo -target:exe -out:"$STATE/build/LanvaNo-Setup.exe" \
        "$HERE/setup-payload/Setup.cs" "$STATE/build/SetupVersion.cs"
    mkdir -p "$(dirname "$RELEASE_FILE")"
    rm -f "$RELEASE_FILE.tmp"
    osslsigncode sign -certs "$STATE/signer.crt" -key "$STATE/signer.key" -h sha256 \
        -n "LanvaNo Setup" -i "https://www.product-site.example/" \
        -in "$STATE/build/LanvaNo-Setup.exe" -out "$RELEASE_FILE.tmp" >/dev/null
    mv -f "$RELEASE_FILE.tmp" "$RELEASE_FILE"
    chmod 644 "$RELEASE_FILE"
fi

say "state directory: $STATE"
say "release: $RELEASE_FILE"
say "signer policy (local builds only, never commit): $POLICY"
say "test signer thumbprint: $THUMBPRINT"
