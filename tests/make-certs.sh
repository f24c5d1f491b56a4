#!/usr/bin/env bash
# Test data: a CA with its CRL, and a user certificate and key (PFX, password "test") for signing and
# encryption whose subject SERIALNUMBER is the SHA-256 hex of the PAN ABCDE1234F and whose O holds a comma;
# a certificate that the CRL revokes (revoked.cer), and a CA that nothing trusts (other-ca.pem). Writes into folder $1.
set -e
mkdir -p "$1" && cd "$1"
cat > ca.cnf <<'CNF'
[ca]
default_ca = test_ca
[test_ca]
database = index.txt
crlnumber = crlnumber
default_md = sha256
default_crl_days = 3650
crl_extensions = crl_ext
[crl_ext]
authorityKeyIdentifier = keyid
[ca_ext]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[user_ext]
keyUsage = critical, digitalSignature, nonRepudiation, keyEncipherment
authorityKeyIdentifier = keyid
subjectAltName = email:user@test.example
CNF
: > index.txt; echo 01 > crlnumber
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=Test CA/O=Test Org" \
  -config ca.cnf -extensions ca_ext 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout revoked.key -out revoked.csr -subj "/CN=Revoked User/O=Test Org" 2>/dev/null
openssl x509 -req -in revoked.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -out revoked.pem -extfile ca.cnf -extensions user_ext 2>/dev/null
openssl x509 -in revoked.pem -outform DER -out revoked.cer
openssl ca -revoke revoked.pem -config ca.cnf -keyfile ca.key -cert ca.pem 2>/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -keyout other-ca.key -out other-ca.pem -days 3650 -subj "/CN=Other CA" 2>/dev/null
openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.pem -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out ca.crl
pan=$(printf ABCDE1234F | sha256sum | cut -d' ' -f1)
openssl req -newkey rsa:2048 -nodes -keyout user.key -out user.csr -subj "/CN=Test User/O=Test Org\, Ltd/serialNumber=$pan" 2>/dev/null
openssl x509 -req -in user.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -out user.pem \
  -extfile ca.cnf -extensions user_ext 2>/dev/null
openssl pkcs12 -export -legacy -in user.pem -inkey user.key -out user.pfx -passout pass:test
