#!/bin/sh
# Stand-in for the product's certificate setup: makes a self-signed RSA certificate for subject
# CN=$1 (default EverywhereTest), puts it and its key into Mono's CurrentUser store "My" and binds
# it to Mono's HttpListener on ports 8443 and 9443-9446. Safe to run again.
set -e
CN="${1:-EverywhereTest}"
DIR="$(mktemp -d)"
trap 'rm -rf "$DIR"' EXIT
# Mono does not always tie the imported key to the certificate at once: check, and try again.
for TRY in 1 2 3; do
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$CN" \
        -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
    openssl x509 -in "$DIR/cert.pem" -outform DER -out "$DIR/cert.cer"
    openssl pkcs12 -export -in "$DIR/cert.pem" -inkey "$DIR/key.pem" -out "$DIR/cert.pfx" -passout pass: \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    # Remove earlier certificates of this subject, by their hash.
    for H in $(certmgr -list -c My 2>/dev/null | awk -v s="CN=$CN" \
            '/Subject Name:/ { m = ($3 == s) } /Unique Hash:/ && m { print $3 }'); do
        yes | certmgr -del -c My "$H" >/dev/null 2>&1 || true
    done
    yes | certmgr -add -c My "$DIR/cert.cer" >/dev/null
    yes | certmgr -importKey -c -p "" My "$DIR/cert.pfx" >/dev/null
    X=System.Security.Cryptography.X509Certificates
    csharp -e "new System.Func<bool>(() => { var s = new $X.X509Store(\"My\"); s.Open($X.OpenFlags.ReadOnly);
        foreach (var c in s.Certificates.Find($X.X509FindType.FindBySubjectName, \"$CN\", false))
            if (!c.HasPrivateKey) return false; return true; })()" | grep -q true && break
    echo "key not tied to the certificate; trying again" >&2
done
# Mono's HttpListener looks for PORT.cer (DER) and PORT.pvk next to each other.
HL="$HOME/.config/.mono/httplistener"
mkdir -p "$HL"
openssl rsa -in "$DIR/key.pem" -outform PVK -pvk-none -out "$DIR/key.pvk" 2>/dev/null
for PORT in 8443 9443 9444 9445 9446; do
    cp "$DIR/cert.cer" "$HL/$PORT.cer"
    cp "$DIR/key.pvk" "$HL/$PORT.pvk"
done
echo "certificate CN=$CN installed"
